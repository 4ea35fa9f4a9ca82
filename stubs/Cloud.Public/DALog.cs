// Stand-in for the platform's job log (DALog, en_LogMessage, en_Progress): a batch job's log
// messages and its progress steps, each written as a row on the log database (log_task,
// log_progress), where the platform's progress view reads them by ProgressID.
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public class DALog
    {
        public void SetLogMessage(DbLog db, en_LogMessage msg)
        {
            db.Insert("log_task", new { logid = msg.LogId, progressid = msg.ProgressId, taskname = msg.TaskName, state = msg.State, message = msg.Message, workstate = msg.workState, workmessage = msg.workMessage });
        }

        public void SetProgressState(DbLog db, en_Progress p)
        {
            db.Insert("log_progress", new { progressid = p.ProgressId, taskname = p.TaskName, stepname = p.StepName, total = p.Total, nowindex = p.Index, state = p.State, workinfo = p.WorkInfo, zhxorder = p.ZhxOrder, jstorder = p.JstOrder, nowstatus = p.NowStatus });
        }
    }
}

namespace Cloud.Public.Entity
{
    public class en_LogMessage
    {
        public string LogId, ProgressId, TaskName, Message;
        public int State;
        public int workState;
        public string workMessage;

        public en_LogMessage(string logId, string progressId, string taskName, int state, string message)
        {
            LogId = logId; ProgressId = progressId; TaskName = taskName; State = state; Message = message;
        }
    }

    /// <summary>One step of a job: WorkInfo says what happened, ZhxOrder is the ERP document made, JstOrder the JST record.</summary>
    public class en_Progress
    {
        public string ProgressId, TaskName, StepName, JstOrder;
        public int Total, Index, State;
        public string WorkInfo { get; set; }
        public string ZhxOrder { get; set; }
        public int NowStatus { get; set; }
        /// <summary>The state written back to the JST record.</summary>
        public int UpStatus { get; set; }

        public en_Progress(string progressId, string taskName, string stepName, int total, int index, int state, string workInfo)
            : this(progressId, taskName, stepName, total, index, state, workInfo, "", "", "") { }

        public en_Progress(string progressId, string taskName, string stepName, int total, int index, int state, string workInfo, string zhxOrder, string jstOrder, string remark)
        {
            ProgressId = progressId; TaskName = taskName; StepName = stepName; Total = total; Index = index; State = state;
            WorkInfo = workInfo; ZhxOrder = zhxOrder; JstOrder = jstOrder;
        }
    }
}
