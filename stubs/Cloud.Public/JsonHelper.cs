// Stand-in for the platform framework's JSON helper, on Newtonsoft.Json, and its application
// config reader (ConfigHelper), which reads the "config" section of settings.json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    public static class JsonHelper
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DateFormatString = "yyyy-MM-dd HH:mm:ss" };

        public static string ModelToJson<T>(this T model) { return JsonConvert.SerializeObject(model, settings); }

        public static T JsonToModel<T>(string json) { return JsonConvert.DeserializeObject<T>(json, settings); }

        public static string AsJson(object o) { return ModelToJson(o); }

        public static DbArray JsonToDbArray(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new DbArray();
            return (DbArray)ToValue(JToken.Parse(json));
        }

        /// <summary>A JSON value as the platform's containers hold it.</summary>
        public static object ToValue(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    var o = new DbObject();
                    foreach (var p in ((JObject)t).Properties()) o[p.Name] = ToValue(p.Value);
                    return o;
                case JTokenType.Array:
                    var a = new DbArray();
                    foreach (var e in t) a.Add(e is JObject ? (DbObject)ToValue(e) : new DbObject { ["value"] = ToValue(e) });
                    return a;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Integer:
                    return t.Value<long>();
                case JTokenType.Float:
                    return t.Value<decimal>();
                case JTokenType.Boolean:
                    return t.Value<bool>();
                default:
                    return t.ToString();
            }
        }
    }

    public static class ConfigHelper
    {
        /// <summary>The application's settings; read from settings.json beside the program unless set.</summary>
        public static Dictionary<string, string> Values = Load(Path.Combine(AppContext.BaseDirectory, "settings.json"));

        public static Dictionary<string, string> Load(string file)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(file))
                foreach (var p in ((JObject)JObject.Parse(File.ReadAllText(file))["config"] ?? new JObject()).Properties())
                    values[p.Name] = (string)p.Value;
            return values;
        }

        public static string GetValue(string key)
        {
            string v;
            return Values.TryGetValue(key, out v) ? v : null;
        }
    }
}
