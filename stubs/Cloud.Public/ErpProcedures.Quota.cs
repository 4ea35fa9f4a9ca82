// The ERP's stored procedure that closes an allocation (see ErpProcedures.cs).
namespace Cloud.Public
{
    public static partial class ErpProcedures
    {
        /// <summary>exec proc_ovsure_quota @id: the allocation is closed.</summary>
        public static void proc_ovsure_quota(DbFactory db, object[] args)
        {
            db.Execute("UPDATE u_quota SET ov_sure = 1 WHERE id = @id", new { id = args[0] });
        }
    }
}
