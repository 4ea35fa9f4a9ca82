// The start: finds a job by its ApiAttr name (or Class.Method) in the BL assemblies, fills its
// `self` context as the platform does (request parameters from the JSON; system parameters, user
// and connection strings from settings.json), calls it and prints what it returns.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Cloud.Public;
using Cloud.Public.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class Host
{
    private static readonly JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));

    /// <summary>The system parameters (P-codes) handed to every job.</summary>
    public static DbObject SystemParams = Cloud.Public.BusinessLogic.system.SystemParamsHelper.Params = (DbObject)JsonHelper.ToValue(settings["system"]);

    public static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: host <api name | Class.Method> ['<request JSON>']"); return 2; }
        try
        {
            CloudDataEntity result = Call(args[0], args.Length > 1 ? args[1] : "{}");
            Console.WriteLine(result == null ? args[0] + " finished" : JsonConvert.SerializeObject(result, Formatting.Indented));
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>Calls one job; null for a void job. A job's exception is thrown as it is.</summary>
    public static CloudDataEntity Call(string api, string json)
    {
        MethodInfo job = Jobs().FirstOrDefault(m => m.GetCustomAttribute<ApiAttr>()?.ApiCode == api || m.DeclaringType.Name + "." + m.Name == api);
        if (job == null) throw new ArgumentException("no job named " + api);
        var bl = (BaseBusiness)Activator.CreateInstance(job.DeclaringType);
        var request = JObject.Parse(json);
        bl.GetDbObject = (DbObject)JsonHelper.ToValue(request);
        bl.SystemParams = SystemParams;
        bl.Params = new CloudParamEntity { UserId = (string)settings["user"]["UserId"], UserName = (string)settings["user"]["UserName"] };
        foreach (var p in request.Properties())
            bl.Params.Set(p.Name, p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.Type == JTokenType.Null ? null : p.Value.ToString(Formatting.None));
        try
        {
            // the job runs as a task of a scheduler that runs each task at once, so the tasks the job
            // starts (Task.Factory.StartNew takes the running task's scheduler) are done when it returns
            return (CloudDataEntity)Task.Factory.StartNew(() => job.Invoke(bl, null), CancellationToken.None, TaskCreationOptions.None, new InlineScheduler()).GetAwaiter().GetResult();
        }
        catch (TargetInvocationException e)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    private static MethodInfo[] Jobs()
    {
        return AppDomain.CurrentDomain.GetAssemblies().Concat(new[] { "CALDEREN.NextInterface.BusinessLogic", "CALDEREN.JSTInterface.BusinessLogic" }.Select(Assembly.Load)).Distinct()
            .SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseBusiness)))
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)).ToArray();
    }

    /// <summary>Runs every task on the thread that starts it, when it is started.</summary>
    private class InlineScheduler : TaskScheduler
    {
        protected override void QueueTask(Task task) { TryExecuteTask(task); }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) { return TryExecuteTask(task); }

        protected override System.Collections.Generic.IEnumerable<Task> GetScheduledTasks() { return new Task[0]; }
    }
}
