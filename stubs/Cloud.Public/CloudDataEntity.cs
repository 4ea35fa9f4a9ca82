// Stand-in for the platform framework's result entity, returned by every job.
namespace Cloud.Public.Entity
{
    public class CloudDataEntity
    {
        public int Tag { get; set; }
        public bool Success { get; set; }
        public string MessageInfo { get; set; }
        public int RecordCount { get; set; }
        public string Value { get; set; }
        public string Data { get; set; }
    }
}
