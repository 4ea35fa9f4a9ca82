// Stand-in for the platform's system-parameter reader: the P-codes the host hands to every job.
namespace Cloud.Public.BusinessLogic.system
{
    public static class SystemParamsHelper
    {
        /// <summary>Set by the host from the "system" section of its settings.</summary>
        public static DbObject Params = new DbObject();

        public static DbObject GetParams() { return Params; }
    }
}
