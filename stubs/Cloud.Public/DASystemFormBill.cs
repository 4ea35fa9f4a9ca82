// Stand-in for the platform's document numbering (Cloud.Public.DataAccess.system.DASystemFormBill):
// each form type has its own running number, kept in the database beside the documents.
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public class DASystemFormBill
    {
        /// <summary>The next document code of the form type: its number, the date and a running number.</summary>
        public string GetID(DbFactory db, EnumFormType formType, string userId, string newId)
        {
            string prefix = (int)formType + System.DateTime.Now.ToString("yyMMdd");
            db.Execute(@"IF OBJECT_ID('stub_formbill') IS NULL CREATE TABLE stub_formbill (prefix VARCHAR(50) PRIMARY KEY, num INT)
                         IF NOT EXISTS (SELECT 1 FROM stub_formbill WHERE prefix = @prefix) INSERT INTO stub_formbill VALUES (@prefix, 0)
                         UPDATE stub_formbill SET num = num + 1 WHERE prefix = @prefix", new { prefix });
            return prefix + db.QueryItem("SELECT num FROM stub_formbill WHERE prefix = @prefix", new { prefix }).GetInt32("num").ToString("0000");
        }
    }
}
