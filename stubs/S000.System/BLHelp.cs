// Stand-in for the platform's system module (S000.System.DataAccess): the log of the calls made to
// outside web APIs (one row per call in log_api_invoke_system, on the log database) and the
// cleaning of free text before it is sent.
using System.Text.RegularExpressions;
using Cloud.Public;

namespace S000.System.DataAccess
{
    /// <summary>One call to an outside API: what was sent, what came back and its status (1 done, 0 skipped, -1 failed).</summary>
    public class API_LogMsg
    {
        public string ApiName { get; set; }
        public int status { get; set; }
        public string ApiID { get; set; }
        public string ApiCode { get; set; }
        public string ApiParam { get; set; }
        public string ApiResult { get; set; }

        public API_LogMsg(string apiName, int status, string apiParam, string apiResult)
        {
            ApiName = apiName; this.status = status; ApiParam = apiParam; ApiResult = apiResult;
        }
    }

    public class BLHelp
    {
        /// <summary>The text without line breaks, tabs, quotes and backslashes, which the receiving API refuses.</summary>
        public static string ReplaceStr(string s)
        {
            return s == null ? null : Regex.Replace(s, "[\\r\\n\\t]+", " ").Replace("'", "").Replace("\"", "").Replace("\\", "").Trim();
        }

        /// <summary>Writes the call's log row.</summary>
        public void AddLog(BaseBusiness self, API_LogMsg msg)
        {
            using (DbLog db = self.GetDbLog())
            {
                db.Insert("log_api_invoke_system", new
                {
                    type = msg.ApiName,
                    start_date = self.GetDate,
                    end_date = self.GetDate,
                    global_id = string.IsNullOrEmpty(msg.ApiID) ? "0" : msg.ApiID,
                    remark = msg.ApiResult,
                    api_code = msg.ApiCode,
                    status = msg.status,
                    api_param = msg.ApiParam
                });
            }
        }
    }
}
