// Stand-in for the platform framework's data containers: a row or parameter bag (DbObject), a list
// of rows (DbArray) and a paging request with its result (DbPageTable).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cloud.Public
{
    /// <summary>A row or a parameter bag; keys are case-insensitive, as SQL Server's names are.</summary>
    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase) { }

        public object GetValue(string key)
        {
            object v;
            return TryGetValue(key, out v) && !(v is DBNull) ? v : null;
        }

        public string GetString(string key)
        {
            object v = GetValue(key);
            if (v == null) return null;
            if (v is DbArray || v is DbObject) return JsonHelper.ModelToJson(v);
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss");
            if (v is bool) return (bool)v ? "1" : "0";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public int GetInt32(string key) { return (int)GetDecimal(key); }

        public long GetInt64(string key) { return (long)GetDecimal(key); }

        public decimal GetDecimal(string key)
        {
            object v = GetValue(key);
            if (v == null || v is string && string.IsNullOrWhiteSpace((string)v)) return 0;
            if (v is bool) return (bool)v ? 1 : 0;
            return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(string key)
        {
            object v = GetValue(key);
            return v == null ? DateTime.MinValue : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(string key)
        {
            object v = GetValue(key);
            if (v == null) return false;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            bool b;
            return bool.TryParse(s, out b) ? b : s != "" && s != "0";
        }

        public DbArray GetArray(string key)
        {
            object v = GetValue(key);
            return v as DbArray ?? (v is string ? JsonHelper.JsonToDbArray((string)v) : null);
        }

        public void Set(string key, object value) { this[key] = value; }

        public bool IsEmpty() { return Count == 0; }
    }

    public class DbArray : List<DbObject>
    {
    }

    public class DbPageTable
    {
        public int PageIndex { get; set; } = 1;
        public int PageSize { get; set; } = 20;
        /// <summary>The un-paged SELECT.</summary>
        public string Sql { get; set; }
        /// <summary>The ORDER BY list of the paging, over the SELECT's output names.</summary>
        public string PrimaryKey { get; set; }
        /// <summary>Rows over all pages.</summary>
        public int RecordCount { get; set; }
        /// <summary>The rows of the current page.</summary>
        public DbArray Data { get; set; } = new DbArray();
    }
}
