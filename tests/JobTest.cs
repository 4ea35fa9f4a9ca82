using System;
using System.IO;
using Cloud.Public;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test gets a fresh stand-in database and calls jobs through the host's dispatch.</summary>
public abstract class JobTest : IDisposable
{
    private readonly string file = Path.Combine(Path.GetTempPath(), "erp_test_" + Guid.NewGuid().ToString("N") + ".db");

    protected JobTest()
    {
        foreach (var key in new[] { "DbBase", "DbLog", "DbLabel", "DbTemp" }) ConfigHelper.Values[key] = "Data Source=" + file;
    }

    /// <summary>Runs SQL on the test's database.</summary>
    protected DbArray Sql(string sql, object args = null)
    {
        using (var db = new DbBase(ConfigHelper.GetValue("DbBase"))) return db.Query(sql, args);
    }

    protected CloudDataEntity Call(string api, object request)
    {
        return Host.Call(api, JObject.FromObject(request).ToString());
    }

    /// <summary>Calls a job with one system parameter set otherwise than in settings.json.</summary>
    protected CloudDataEntity CallWith(string param, string value, string api, object request)
    {
        object old = Host.SystemParams.GetValue(param);
        Host.SystemParams[param] = value;
        try { return Call(api, request); }
        finally { Host.SystemParams[param] = old; }
    }

    protected static JToken Data(CloudDataEntity r) { return JToken.Parse(r.Data); }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var f in new[] { file, file + "-wal", file + "-shm" }) File.Delete(f);
    }
}
