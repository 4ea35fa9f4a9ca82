// Stand-in for the platform framework's business base class (Cloud.Public.BaseBusiness) and the
// request context (`self`) that the platform fills before it calls a job. The host fills it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Cloud.Public
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiAttr : Attribute
    {
        public string ApiCode { get; }
        public string Name { get; }
        public ApiAttr(string name) { Name = name; }
        public ApiAttr(string apiCode, string name) { ApiCode = apiCode; Name = name; }
    }

    /// <summary>A business-rule error shown to the caller.</summary>
    public class ResultException : Exception
    {
        public ResultException(string message) : base(message) { }
    }

    public class BaseBusiness
    {
        private static long lastId = DateTime.UtcNow.Ticks;

        public BaseBusiness self { get { return this; } }

        /// <summary>The request parameters.</summary>
        public DbObject GetDbObject { get; set; } = new DbObject();
        /// <summary>The system parameters (P-codes).</summary>
        public DbObject SystemParams { get; set; } = new DbObject();
        /// <summary>The user and the request parameters as the platform hands them on.</summary>
        public CloudParamEntity Params { get; set; } = new CloudParamEntity();

        public string UserId { get { return Params.UserId; } }
        public string UserName { get { return Params.UserName; } }

        /// <summary>A new 64-bit row id, as a string.</summary>
        public string NewId { get { return NextId(); } }

        internal static string NextId()
        {
            long now = DateTime.UtcNow.Ticks, last, next;
            do
            {
                last = Interlocked.Read(ref lastId);
                next = Math.Max(last + 1, now);
            } while (Interlocked.CompareExchange(ref lastId, next, last) != last);
            return next.ToString();
        }

        public DateTime GetDate { get { return DateTime.Now; } }

        public CloudParameter Get(string key)
        {
            return Params.Find(key) ?? new CloudParameter { Key = key };
        }

        /// <summary>The user's own parameters.</summary>
        public object UserParams { get { return Params; } }
        /// <summary>The menu the call comes from.</summary>
        public string MenuId { get; set; }

        public DbBase GetDbBase() { return new DbBase(ConfigHelper.GetValue("DbBase")); }
        public DbLog GetDbLog() { return new DbLog(Params); }
        public DbLabel GetDbLabel() { return new DbLabel(ConfigHelper.GetValue("DbLabel")); }
        public DbFactory GetDbTemp() { return new DbFactory(ConfigHelper.GetValue("DbTemp")); }

        public void TableInsert(DbBase db, string table, object row) { db.Insert(table, row); }
        public void TableUpdate(DbBase db, string table, object set, object where) { db.Update(table, set, where); }

        /// <summary>Stops the job with the message.</summary>
        public void ShowRaiseMessage(string msg) { throw new ResultException(msg); }

        public void CheckIntParams(string name, int value, bool required = false, int code = 0)
        {
            if (required && value < 0) throw new ResultException(name + "不能小于0");
        }

        public void CheckStringParams(string name, string value, bool required = true, int code = 0)
        {
            if (required && string.IsNullOrWhiteSpace(value)) throw new ResultException(name + "不能为空");
        }
    }

    public class CloudParameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public CloudDataType Type { get; set; }
    }

    /// <summary>The user and the parameters of a call; JSON round-trippable.</summary>
    public class CloudParamEntity
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public List<CloudParameter> Parameters { get; set; } = new List<CloudParameter>();

        public void Set(string key, string value, CloudDataType type = CloudDataType.String)
        {
            Parameters.RemoveAll(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            Parameters.Add(new CloudParameter { Key = key, Value = value, Type = type });
        }

        internal CloudParameter Find(string key)
        {
            return Parameters.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
