// Stand-in for the platform's operation log (LogHelper2): each entry is a row in the log
// database's stub_log2 table.
using System;
using Cloud.Public.Entity.system;

namespace Cloud.Public
{
    public static class LogHelper2
    {
        public static void Add(string userName, string menuId, EnumLogType2 type, string billId, string billCode, DateTime date, string json, string extra)
        {
            using (var db = new DbLog(new CloudParamEntity()))
                db.Execute(@"IF OBJECT_ID('stub_log2') IS NULL CREATE TABLE stub_log2 (user_name NVARCHAR(50), menu_id VARCHAR(50), type INT, bill_id VARCHAR(50), bill_code VARCHAR(50), date DATETIME, json NVARCHAR(4000), extra NVARCHAR(500))
                             INSERT INTO stub_log2 VALUES (@userName, @menuId, @type, @billId, @billCode, @date, @json, @extra)",
                    new { userName, menuId, type, billId, billCode, date, json, extra });
        }
    }
}
