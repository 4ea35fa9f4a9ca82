// Stand-in for the platform's RabbitMQ publisher: there is no broker here, so each message is kept
// in Messages, where a test can read it.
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
            lock (Messages) Messages.Add(new Message { Type = type, Params = p, Rows = rows, KeyField = keyField });
        }
    }
}
