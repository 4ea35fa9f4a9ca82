// Stand-in for the platform framework's database classes (DbFactory, DbBase, DbLabel, DbLog,
// SqlBuilderEntity) on SQL Server: they run the project's SQL as written on SQLite
// (Microsoft.Data.Sqlite), through the translation in TSql.cs. A new database file is created
// from schema.sql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Cloud.Public
{
    public class DbFactory : IDisposable
    {
        internal readonly SqliteConnection Connection;
        private SqliteTransaction transaction;
        /// <summary>The open transaction of this thread on the same database that this connection
        /// takes part in. SQL Server lets a second connection write beside an open transaction;
        /// SQLite would wait for it, on the thread that holds it.</summary>
        private readonly DbFactory outer;
        [ThreadStatic] private static List<DbFactory> open;
        private readonly string connectionString;

        internal SqliteTransaction Transaction
        {
            get { return outer != null ? outer.Transaction : transaction; }
            set
            {
                transaction = value;
                open = open ?? new List<DbFactory>();
                if (value != null) open.Add(this); else open.Remove(this);
            }
        }

        public DbFactory(string connectionString)
        {
            this.connectionString = connectionString;
            outer = open?.LastOrDefault(f => f.connectionString == connectionString);
            if (outer != null) { Connection = outer.Connection; return; }
            Connection = new SqliteConnection(connectionString);
            Connection.Open();
            Connection.CreateFunction("func_newid", () => BaseBusiness.NextId());
            // a new file gets its schema once: the connection that first holds the write lock creates it
            new SqliteCommand("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000; BEGIN IMMEDIATE;", Connection).ExecuteNonQuery();
            if (Convert.ToInt64(new SqliteCommand("SELECT COUNT(*) FROM sqlite_master", Connection).ExecuteScalar()) == 0)
                CreateSchema();
            new SqliteCommand("COMMIT", Connection).ExecuteNonQuery();
        }

        private void CreateSchema()
        {
            string file = ConfigHelper.GetValue("Schema") ?? "schema.sql";
            if (!Path.IsPathRooted(file)) file = Path.Combine(AppContext.BaseDirectory, file);
            foreach (string batch in System.Text.RegularExpressions.Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline))
                if (batch.Trim().Length > 0) Run(batch, null);
            // updatetime is SQL Server's rowversion: a number that grows with every insert and update
            var tables = Run("SELECT m.name FROM sqlite_master m, pragma_table_info(m.name) c WHERE m.type = 'table' AND c.name = 'updatetime' COLLATE NOCASE", null).Rows;
            var sql = new StringBuilder("CREATE TABLE stub_rowversion (v BIGINT); INSERT INTO stub_rowversion VALUES (0);");
            // Each table with an updatetime column gets one trigger per INSERT and one per UPDATE,
            // both fed from a single shared counter. The UPDATE trigger fires only when the
            // statement left updatetime unchanged, so an UPDATE that writes updatetime itself
            // keeps the written value. SQL Server instead rejects any update of a rowversion
            // column.
            foreach (DbObject t in tables)
                foreach (string ev in new[] { "INSERT", "UPDATE" })
                    sql.AppendFormat("CREATE TRIGGER stub_rv_{1}_{0} AFTER {1} ON {0} {2} BEGIN UPDATE stub_rowversion SET v = v + 1; UPDATE {0} SET updatetime = (SELECT v FROM stub_rowversion) WHERE rowid = NEW.rowid; END;", t.GetString("name"), ev,
                        ev == "UPDATE" ? "WHEN NEW.updatetime IS OLD.updatetime" : "");
            // an IDENTITY column takes the row's number when a row is inserted without it
            foreach (DbObject c in Run("SELECT m.name AS t, c.name AS c FROM sqlite_master m, pragma_table_info(m.name) c WHERE m.type = 'table' AND c.type LIKE '%IDENTITY%'", null).Rows)
                sql.AppendFormat("CREATE TRIGGER stub_id_{0}_{1} AFTER INSERT ON {0} WHEN NEW.{1} IS NULL BEGIN UPDATE {0} SET {1} = NEW.rowid WHERE rowid = NEW.rowid; END;", c.GetString("t"), c.GetString("c"));
            // The IDENTITY triggers copy the rowid and ignore the column's seed and increment. A
            // row inserted with its own value keeps that value. SQL Server instead rejects an
            // explicit IDENTITY value unless IDENTITY_INSERT is on, and numbers rows from the
            // declared seed by the declared increment.
            new SqliteCommand(sql.ToString(), Connection).ExecuteNonQuery();
        }

        public DbArray Query(string sql, object args = null) { return Run(sql, args).Rows ?? new DbArray(); }

        public DbObject QueryItem(string sql, object args = null) { return Single(sql, args) ?? new DbObject(); }

        public DbObject Single(string sql, object args)
        {
            var rows = Run(sql, args).Rows;
            return rows != null && rows.Count > 0 ? rows[0] : null;
        }

        public DataTable QueryTable(string sql, object args)
        {
            var table = new DataTable();
            foreach (DbObject row in Query(sql, args))
            {
                foreach (var kv in row.Where(kv => !table.Columns.Contains(kv.Key))) table.Columns.Add(kv.Key);
                var r = table.NewRow();
                foreach (var kv in row) r[kv.Key] = kv.Value ?? DBNull.Value;
                table.Rows.Add(r);
            }
            return table;
        }

        public bool ExistsSql(string sql, object args) { return Query(sql, args).Count > 0; }

        public int Execute(string sql, object args) { return Run(sql, args).Affected; }

        /// <summary>Pages the SELECT in pt.Sql, ordered by pt.PrimaryKey.</summary>
        public DbPageTable PageQuery(DbPageTable pt, object args)
        {
            pt.RecordCount = Convert.ToInt32(Single("SELECT COUNT(*) AS n FROM (" + pt.Sql + ") stub_page", args).GetValue("n"));
            pt.Data = Query("SELECT * FROM (" + pt.Sql + ") stub_page ORDER BY " + pt.PrimaryKey
                + " LIMIT " + pt.PageSize + " OFFSET " + (pt.PageIndex - 1) * pt.PageSize, args);
            return pt;
        }

        public int Insert(string table, object row)
        {
            var values = Members(row);
            return Execute("INSERT INTO " + table + " (" + string.Join(", ", values.Keys.Select(Quote)) + ") VALUES ("
                + string.Join(", ", values.Keys.Select(k => "@" + k)) + ")", values);
        }

        public int Update(string table, object set, object where)
        {
            var s = Members(set);
            var w = Members(where).ToDictionary(kv => "w_" + kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in s) w[kv.Key] = kv.Value;
            return Execute("UPDATE " + table + " SET " + string.Join(", ", s.Keys.Select(k => Quote(k) + " = @" + k))
                + Where(Members(where).Keys, "w_"), w);
        }

        public int Delete(string table, object where)
        {
            var w = Members(where);
            return Execute("DELETE FROM " + table + Where(w.Keys, ""), w);
        }

        private static string Where(IEnumerable<string> keys, string prefix)
        {
            return keys.Any() ? " WHERE " + string.Join(" AND ", keys.Select(k => Quote(k) + " = @" + prefix + k)) : "";
        }

        private static string Quote(string column) { return "[" + column + "]"; }

        /// <summary>Parameter values by name from an anonymous object, a DbObject or other
        /// dictionary, or an array of those.</summary>
        internal static Dictionary<string, object> Members(object args)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (args == null) return values;
            if (args is IDictionary dict)
                foreach (DictionaryEntry kv in dict) values[kv.Key.ToString()] = kv.Value;
            else if (args is object[] list)
                foreach (var item in list) foreach (var kv in Members(item)) values[kv.Key] = kv.Value;
            else
                foreach (PropertyInfo p in args.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.GetIndexParameters().Length == 0) values[p.Name] = p.GetValue(args);
            return values;
        }

        internal SqlScript Run(string sql, object args)
        {
            var script = new SqlScript(this, Members(args));
            script.Run(sql);
            return script;
        }

        public void Dispose()
        {
            // A factory that shares an outer one's connection leaves both the connection and the
            // transaction to that outer factory. Its writes therefore commit or roll back with the
            // outer transaction. On SQL Server, a second connection's writes outside that
            // transaction stand on their own.
            if (outer != null) return;
            if (Transaction != null) { Transaction.Rollback(); Transaction = null; }
            Connection.Dispose();
        }
    }

    public class DbBase : DbFactory
    {
        public DbBase(string connectionString) : base(connectionString) { }

        public void BeginTransaction() { Transaction = Connection.BeginTransaction(); }

        public void Commit() { Transaction.Commit(); Transaction = null; }

        public void Rollback()
        {
            if (Transaction == null) return;
            Transaction.Rollback();
            Transaction = null;
        }
    }

    /// <summary>The connection to the label ("ucode") database.</summary>
    public class DbLabel : DbFactory
    {
        public DbLabel(string connectionString) : base(connectionString) { }
    }

    /// <summary>The connection to the log database.</summary>
    public class DbLog : DbFactory
    {
        public DbLog(CloudParamEntity p) : base(ConfigHelper.GetValue("DbLog")) { }
    }

    /// <summary>Runs a script whose @@temptable stands for a new table of its own.</summary>
    public class SqlBuilderEntity
    {
        private readonly DbFactory db;
        public StringBuilder Sql { get; } = new StringBuilder();
        public string TableName { get; } = "tmp_" + BaseBusiness.NextId();

        public SqlBuilderEntity(DbFactory db) { this.db = db; }

        public int Execute(object args) { return db.Execute(Sql.ToString().Replace("@@temptable", TableName), args); }
    }

    /// <summary>Carries out one T-SQL batch: its variables, IF blocks and EXECs here, each other
    /// statement on SQLite.</summary>
    internal class SqlScript
    {
        private readonly DbFactory db;
        private readonly Dictionary<string, object> args;
        private readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The rows of the last statement that returned rows.</summary>
        public DbArray Rows;
        public int Affected;

        public SqlScript(DbFactory db, Dictionary<string, object> args) { this.db = db; this.args = args; }

        public void Run(string sql)
        {
            var t = TSql.Lex(sql);
            int i = 0;
            while (i < t.Count) Statement(t, ref i);
        }

        /// <summary>Carries out (or, when <paramref name="skip"/>, steps over) the statement at i.</summary>
        private void Statement(List<Tok> t, ref int i, bool skip = false)
        {
            while (i < t.Count && (t[i].Kind == TokKind.Space || t[i].IsSym(";"))) i++;
            if (i >= t.Count) return;
            Tok k = t[i];
            if (k.Is("BEGIN") && !(TSql.Next(t, i) is int tr && (t[tr].Is("TRAN") || t[tr].Is("TRANSACTION"))))
            {
                i++;
                while (true)
                {
                    while (i < t.Count && (t[i].Kind == TokKind.Space || t[i].IsSym(";"))) i++;
                    if (i >= t.Count) return;
                    if (t[i].Is("END")) { i++; return; }
                    Statement(t, ref i, skip);
                }
            }
            if (k.Is("IF"))
            {
                int c = i + 1;
                for (int depth = 0; c < t.Count; c++)
                {
                    if (t[c].IsSym("(")) depth++;
                    else if (t[c].IsSym(")")) depth--;
                    else if (depth == 0 && t[c].Kind == TokKind.Word && c > i + 1 && StartsStatement(t[c].Up)) break;
                }
                bool yes = !skip && Convert.ToInt64(Scalar(t.GetRange(i + 1, c - i - 1), "CASE WHEN ", " THEN 1 ELSE 0 END")) == 1;
                i = c;
                Statement(t, ref i, skip || !yes);
                int e = TSql.Next(t, i - 1) ?? t.Count;
                if (e < t.Count && t[e].Is("ELSE")) { i = e + 1; Statement(t, ref i, skip || yes); }
                return;
            }
            int end = Math.Max(TSql.StatementEnd(t, i), i + 1);
            var s = t.GetRange(i, end - i);
            i = end;
            if (skip) return;
            int second = TSql.Next(s, 0) ?? s.Count;
            switch (k.Up)
            {
                case "DECLARE":
                    foreach (var d in TSql.SplitArgs(s, 1, s.Count))
                    {
                        int v = d.FindIndex(x => x.Kind == TokKind.Var), eq = d.FindIndex(x => x.IsSym("="));
                        vars[d[v].Text] = eq < 0 ? null : Scalar(d.Skip(eq + 1).ToList(), "", "");
                    }
                    return;
                case "SET":
                    if (second < s.Count && s[second].Kind == TokKind.Var)
                        vars[s[second].Text] = Scalar(s.Skip(s.FindIndex(x => x.IsSym("=")) + 1).ToList(), "", "");
                    return;
                case "EXEC":
                case "EXECUTE":
                    {
                        // The procedure is the public static method of ErpProcedures with the same
                        // name, in any case. Each argument is evaluated in order and any "@name ="
                        // part is dropped, so arguments bind by position only. SQL Server instead
                        // binds named arguments by name, in any order.
                        MethodInfo proc = typeof(ErpProcedures).GetMethod(s[second].Up, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                        if (proc == null) throw new SqliteException("Could not find stored procedure '" + s[second].Text + "'.", 2812);
                        var values = TSql.SplitArgs(s, second + 1, s.Count).Where(a => a.Any(x => x.Kind != TokKind.Space)).Select(a =>
                        {
                            int eq = a.FindIndex(x => x.IsSym("="));
                            return Scalar(a.Skip(eq + 1).ToList(), "", "");
                        }).ToArray();
                        proc.Invoke(null, new object[] { db, values });
                        return;
                    }
                case "SELECT":
                    {
                        // SELECT [TOP n] @v = expr, … FROM …: the variables take the last row's values
                        int first = second;
                        if (first < s.Count && s[first].Is("TOP")) first = TSql.Next(s, TSql.Next(s, first).Value).Value;
                        if (first < s.Count && s[first].Kind == TokKind.Var && TSql.Next(s, first) is int eq && s[eq].IsSym("="))
                        {
                            int from = s.FindIndex(x => x.Is("FROM"));
                            if (from < 0) from = s.Count;
                            var items = TSql.SplitArgs(s, first, from);
                            var names = items.Select(a => a.First(x => x.Kind == TokKind.Var).Text).ToList();
                            var sel = s.Take(first).Concat(items.SelectMany((a, n) =>
                                (n > 0 ? new[] { new Tok(TokKind.Sym, ",") } : new Tok[0]).Concat(a.Skip(a.FindIndex(x => x.IsSym("=")) + 1)))).Concat(s.Skip(from)).ToList();
                            var rows = Exec(TSql.Translate(sel));
                            if (rows != null && rows.Count > 0)
                                for (int n = 0; n < names.Count; n++) vars[names[n]] = rows[rows.Count - 1].Values.ElementAt(n);
                            return;
                        }
                        break;
                    }
            }
            var r = Exec(TSql.Translate(s));
            if (r != null) Rows = r;
        }

        private static bool StartsStatement(string up)
        {
            switch (up)
            {
                case "BEGIN": case "SELECT": case "INSERT": case "UPDATE": case "DELETE": case "DROP": case "EXEC": case "EXECUTE":
                case "SET": case "DECLARE": case "RETURN": case "PRINT": case "CREATE": case "TRUNCATE": case "MERGE": case "IF":
                    return true;
            }
            return false;
        }

        private object Scalar(List<Tok> expr, string before, string after)
        {
            var rows = Exec(new List<string> { "SELECT " + before + TSql.Emit(expr, 0, expr.Count) + after });
            return rows[0].Values.First();
        }

        private DbArray Exec(List<string> statements)
        {
            DbArray rows = null;
            foreach (string sql in statements)
            {
                using (var cmd = new SqliteCommand(sql, db.Connection, db.Transaction))
                {
                    foreach (var name in TSql.Lex(sql).Where(x => x.Kind == TokKind.Var && !x.Text.StartsWith("@@")).Select(x => x.Text).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        object v;
                        if (!vars.TryGetValue(name, out v) && !args.TryGetValue(name.Substring(1), out v))
                            throw new SqliteException("Must declare the scalar variable \"" + name + "\".", 137);
                        cmd.Parameters.AddWithValue(name, ToDb(v));
                    }
                    using (var reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                rows = new DbArray();
                                while (reader.Read())
                                {
                                    var row = new DbObject();
                                    for (int c = 0; c < reader.FieldCount; c++)
                                        if (!row.ContainsKey(reader.GetName(c))) row[reader.GetName(c)] = FromDb(reader.GetValue(c), reader.GetDataTypeName(c));
                                    rows.Add(row);
                                }
                            }
                        } while (reader.NextResult());
                        if (reader.RecordsAffected > 0) Affected += reader.RecordsAffected;
                    }
                }
            }
            return rows;
        }

        private static object ToDb(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is Enum) return Convert.ToInt64(v);
            if (v is bool) return (bool)v ? 1L : 0L;
            // A DateTime is passed as text cut at the second, so its milliseconds are lost. SQL
            // Server's datetime keeps them to about a three-hundredth of a second.
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss");
            // A decimal is passed as a double, which holds about 15 to 17 significant digits. SQL
            // Server keeps a decimal parameter exact to its declared precision.
            if (v is decimal) return (double)(decimal)v;
            if (v is DbArray || v is DbObject) return JsonHelper.ModelToJson(v);
            return v;
        }

        /// <summary>A stored value as SQL Server returns it for the column's declared type.</summary>
        private static object FromDb(object v, string type)
        {
            if (v is DBNull) return null;
            type = (type ?? "").ToUpperInvariant();
            try
            {
                if (type.StartsWith("DECIMAL") || type.StartsWith("NUMERIC") || type.Contains("MONEY") || type == "REAL")
                    return v is string && (string)v == "" ? v : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                if (type.StartsWith("DATE") || type == "SMALLDATETIME")
                {
                    DateTime d;
                    return v is string && DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (object)d : v;
                }
                if (type == "BIT") return Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0;
                if (type == "INT" || type == "SMALLINT" || type == "TINYINT") return v is string ? v : (object)Convert.ToInt32(v);
            }
            catch (FormatException) { }
            return v;
        }
    }
}
