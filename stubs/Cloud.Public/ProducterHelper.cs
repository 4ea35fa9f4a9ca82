// Stand-in for the platform's RabbitMQ publisher: there is no broker here, so each message is kept
// in the log database's stub_rabbitmq table (as JSON) and in Messages, where a test can read it.
// The platform's stock-share service, which consumes the StockOnlineShareF100 messages, is stood in
// for by recording each one's occupation or deduction in b_stock_share_records.
using System.Collections.Generic;

namespace Cloud.Public.BusinessLogic.RabbitMQ
{
    public static class ProducterHelper
    {
        public class Message
        {
            public EnumProducterType Type;
            public CloudParamEntity Params;
            public DbArray Rows;
            public string KeyField;
        }

        public static readonly List<Message> Messages = new List<Message>();

        public static void SendRabbitMQ(CloudParamEntity p, EnumProducterType type, string s, DbArray rows = null, string keyField = null)
        {
            var message = new Message { Type = type, Params = p, Rows = rows, KeyField = keyField };
            using (var db = new DbLog(new CloudParamEntity()))
                db.Execute(@"IF OBJECT_ID('stub_rabbitmq') IS NULL CREATE TABLE stub_rabbitmq (type NVARCHAR(50), date DATETIME, json NVARCHAR(4000))
                             INSERT INTO stub_rabbitmq VALUES (@type, GETDATE(), @json)", new { type = type.ToString(), json = JsonHelper.ModelToJson(message) });
            if (type == EnumProducterType.StockOnlineShareF100)
                using (var db = new DbBase(ConfigHelper.GetValue("DbBase")))
                    db.Insert("b_stock_share_records", new { bill_code = p.Find("bill_code")?.Value, itemname = p.Find("itemname")?.Value, clothing_id = p.Find("clothing_id")?.Value });
            lock (Messages) Messages.Add(message);
        }
    }
}
