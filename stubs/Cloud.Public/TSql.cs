// Stand-in for SQL Server: runs the project's T-SQL as written on SQLite. The text is split into
// statements, each T-SQL construct is turned into SQLite by one general rule, and what SQLite has
// no form for (variables, IF, EXEC of the ERP's procedures) is carried out here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cloud.Public
{
    internal enum TokKind { Space, Word, Var, Temp, Str, Num, Sym }

    internal class Tok
    {
        public TokKind Kind;
        public string Text;
        /// <summary>Upper-case name of a word without its brackets.</summary>
        public string Up;
        public Tok(TokKind kind, string text, string up = null) { Kind = kind; Text = text; Up = up; }
        public bool Is(string up) { return Kind == TokKind.Word && Up == up; }
        public bool IsSym(string s) { return Kind == TokKind.Sym && Text == s; }
        public override string ToString() { return Text; }
    }

    internal static class TSql
    {
        public static List<Tok> Lex(string sql)
        {
            var toks = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int s = i;
                if (char.IsWhiteSpace(c)) { while (i < n && char.IsWhiteSpace(sql[i])) i++; toks.Add(new Tok(TokKind.Space, " ")); }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; toks.Add(new Tok(TokKind.Space, " ")); }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; toks.Add(new Tok(TokKind.Space, " ")); }
                else if (c == '\'' || (c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'')
                {
                    if (c != '\'') i++;
                    int b = i++;
                    while (i < n) { if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') i += 2; else break; } else i++; }
                    i++;
                    toks.Add(new Tok(TokKind.Str, sql.Substring(b, Math.Min(i, n) - b)));
                }
                else if (c == '[') { int e = sql.IndexOf(']', i); i = e < 0 ? n : e + 1; toks.Add(new Tok(TokKind.Word, sql.Substring(s, i - s), sql.Substring(s + 1, i - s - 2).ToUpperInvariant())); }
                else if (c == '"') { int e = sql.IndexOf('"', i + 1); i = e < 0 ? n : e + 1; toks.Add(new Tok(TokKind.Word, sql.Substring(s, i - s), sql.Substring(s + 1, i - s - 2).ToUpperInvariant())); }
                else if (c == '@' || c == '#')
                {
                    i++;
                    while (i < n && (sql[i] == '@' || sql[i] == '#')) i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                    string t = sql.Substring(s, i - s);
                    toks.Add(c == '@' ? new Tok(TokKind.Var, t) : new Tok(TokKind.Temp, "\"" + t + "\"", t.ToUpperInvariant()));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$')) i++;
                    string t = sql.Substring(s, i - s);
                    toks.Add(new Tok(TokKind.Word, t, t.ToUpperInvariant()));
                }
                else if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(sql[i + 1]))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    // Only digits and dots make a number: 1E5, one float literal in SQL Server,
                    // becomes the number 1 and the word E5.
                    toks.Add(new Tok(TokKind.Num, sql.Substring(s, i - s)));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : "";
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||") { toks.Add(new Tok(TokKind.Sym, two)); i += 2; }
                    else { toks.Add(new Tok(TokKind.Sym, c.ToString())); i++; }
                }
            }
            return Clean(toks);
        }

        /// <summary>Drops the dbo schema prefix and the (NOLOCK) hint, which SQLite has no use for.</summary>
        private static List<Tok> Clean(List<Tok> t)
        {
            var r = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                if ((t[i].Is("DBO") || t[i].Is("TEMPDB")) && Next(t, i) is int d && t[d].IsSym(".")) { i = d; if (Next(t, i) is int d2 && t[d2].IsSym(".")) i = d2; continue; }
                if (t[i].IsSym("(") && Next(t, i) is int w && t[w].Is("NOLOCK") && Next(t, w) is int c && t[c].IsSym(")"))
                {
                    if (Prev(r, r.Count) is int p && r[p].Is("WITH")) r.RemoveRange(p, r.Count - p);
                    i = c;
                    continue;
                }
                r.Add(t[i]);
            }
            return r;
        }

        public static int? Next(List<Tok> t, int i)
        {
            for (int j = i + 1; j < t.Count; j++) if (t[j].Kind != TokKind.Space) return j;
            return null;
        }

        public static int? Prev(List<Tok> t, int i)
        {
            for (int j = i - 1; j >= 0; j--) if (t[j].Kind != TokKind.Space) return j;
            return null;
        }

        /// <summary>Index of the parenthesis that closes the one at <paramref name="open"/>.</summary>
        public static int Close(List<Tok> t, int open)
        {
            int depth = 0;
            for (int j = open; j < t.Count; j++)
            {
                if (t[j].IsSym("(")) depth++;
                else if (t[j].IsSym(")") && --depth == 0) return j;
            }
            return t.Count;
        }

        /// <summary>Splits [from, to) at the commas outside parentheses.</summary>
        public static List<List<Tok>> SplitArgs(List<Tok> t, int from, int to)
        {
            var args = new List<List<Tok>> { new List<Tok>() };
            int depth = 0, caseDepth = 0;
            for (int j = from; j < to; j++)
            {
                if (t[j].IsSym("(")) depth++;
                else if (t[j].IsSym(")")) depth--;
                else if (t[j].Is("CASE")) caseDepth++;
                else if (t[j].Is("END") && caseDepth > 0) caseDepth--;
                if (depth == 0 && caseDepth == 0 && t[j].IsSym(",")) { args.Add(new List<Tok>()); continue; }
                args[args.Count - 1].Add(t[j]);
            }
            return args;
        }

        private static readonly HashSet<string> StatementWords = new HashSet<string>
        {
            "BEGIN", "IF", "ELSE", "DECLARE", "EXEC", "EXECUTE", "DROP", "CREATE", "TRUNCATE", "MERGE", "RETURN", "PRINT",
        };

        /// <summary>Index just past the statement that starts at <paramref name="start"/>: T-SQL
        /// needs no semicolons, so a statement also ends where the next one's first word stands.</summary>
        public static int StatementEnd(List<Tok> t, int start)
        {
            int depth = 0, caseDepth = 0;
            string first = t[start].Up;
            bool selectSeen = false, setSeen = false;
            Tok prev = null;
            for (int j = start; j < t.Count; j++)
            {
                Tok k = t[j];
                if (k.Kind == TokKind.Space) continue;
                if (k.IsSym("(")) depth++;
                else if (k.IsSym(")")) { if (depth == 0) return j; depth--; }
                else if (k.IsSym(";") && depth == 0) return j;
                else if (k.Kind == TokKind.Word && j > start)
                {
                    if (k.Up == "CASE") caseDepth++;
                    else if (k.Up == "END") { if (caseDepth > 0) caseDepth--; else if (depth == 0) return j; }
                    else if (depth == 0 && caseDepth == 0)
                    {
                        string p = prev == null ? "" : prev.Up;
                        bool ends;
                        switch (k.Up)
                        {
                            case "INSERT": case "UPDATE": case "DELETE": ends = p != "THEN"; break;
                            case "SELECT":
                                ends = !(p == "UNION" || p == "ALL" || p == "EXCEPT" || p == "INTERSECT" || p == "AS"
                                         || first == "INSERT" && !selectSeen || first == "WITH");
                                selectSeen = true;
                                break;
                            case "VALUES": selectSeen = true; ends = false; break;
                            case "SET": ends = !((first == "UPDATE" || first == "MERGE") && !setSeen); setSeen = true; break;
                            case "WITH": ends = !(Next(t, j) is int w && t[w].IsSym("(")); break;
                            default: ends = StatementWords.Contains(k.Up); break;
                        }
                        if (ends) return j;
                    }
                }
                prev = k;
            }
            return t.Count;
        }

        // ---- translation of one statement's tokens into SQLite ----

        /// <summary>The SQLite text of one T-SQL statement (a MERGE gives two).</summary>
        public static List<string> Translate(List<Tok> t)
        {
            int f = Next(t, -1) ?? 0;
            if (t.Count > 0 && t[f].Is("MERGE")) return Merge(t, f);
            if (t.Count > 0 && t[f].Is("CREATE") && Next(t, f) is int tb && t[tb].Is("TABLE")) return new List<string> { CreateTable(t, tb) };
            if (t.Count > 0 && t[f].Is("SELECT")) { string into = SelectInto(t); if (into != null) return new List<string> { into }; }
            return new List<string> { Emit(t, 0, t.Count) };
        }

        private static string CreateTable(List<Tok> t, int tb)
        {
            int name = Next(t, tb).Value;
            int open = Next(t, name).Value;
            int close = Close(t, open);
            // a column list may end with a comma
            if (Prev(t, close) is int p && t[p].IsSym(",")) t = t.Take(p).Concat(t.Skip(p + 1)).ToList();
            // a DECIMAL, NUMERIC or MONEY column keeps a whole value as a real number, so that it
            // divides as a decimal (SQLite's NUMERIC affinity stores 12.00 as the integer 12)
            t = t.Select((k, j) => k.Kind == TokKind.Word && j > open && j < close && new[] { "DECIMAL", "NUMERIC", "MONEY", "SMALLMONEY" }.Contains(k.Up)
                && Prev(t, j) is int c && t[c].Kind == TokKind.Word ? new Tok(TokKind.Word, k.Text + " REAL", k.Up) : k).ToList();
            // Such columns hold doubles and are not rounded to their scale as in SQL Server: 1.005
            // put into DECIMAL(18,2) stays 1.005 here, but becomes 1.01 there.
            string table = t[name].Kind == TokKind.Temp ? "CREATE TEMP TABLE " : "CREATE TABLE ";
            return table + t[name].Text + " " + Emit(t, Next(t, name).Value, t.Count);
        }

        /// <summary>SELECT … INTO x FROM … creates x from the query.</summary>
        private static string SelectInto(List<Tok> t)
        {
            int depth = 0;
            for (int j = 0; j < t.Count; j++)
            {
                if (t[j].IsSym("(")) depth++;
                else if (t[j].IsSym(")")) depth--;
                else if (depth == 0 && t[j].Is("INTO") && Next(t, j) is int n)
                {
                    var rest = t.Take(j).Concat(t.Skip(n + 1)).ToList();
                    string table = t[n].Kind == TokKind.Temp ? "CREATE TEMP TABLE " : "CREATE TABLE ";
                    return table + t[n].Text + " AS " + Emit(rest, 0, rest.Count);
                }
            }
            return null;
        }

        /// <summary>MERGE target USING source ON cond WHEN MATCHED THEN UPDATE … WHEN NOT MATCHED
        /// THEN INSERT …: the update of the matched rows, then the insert of the unmatched ones.</summary>
        private static List<string> Merge(List<Tok> t, int f)
        {
            int i = Next(t, f).Value;
            if (t[i].Is("INTO")) i = Next(t, i).Value;
            string target = t[i].Text, alias = target;
            int j = Next(t, i).Value;
            if (t[j].Is("AS")) j = Next(t, j).Value;
            if (!t[j].Is("USING")) { alias = t[j].Text; j = Next(t, j).Value; }
            int srcStart = Next(t, j).Value, srcEnd = t[srcStart].IsSym("(") ? Close(t, srcStart) + 1 : srcStart + 1;
            int on = srcEnd;
            while (!t[on].Is("ON")) on++;
            string source = Emit(t, srcStart, on);
            var whens = new List<int>();
            for (int k = on, depth = 0; k < t.Count; k++)
            {
                if (t[k].IsSym("(")) depth++;
                else if (t[k].IsSym(")")) depth--;
                else if (depth == 0 && t[k].Is("WHEN") && Next(t, k) is int m && (t[m].Is("MATCHED") || t[m].Is("NOT"))) whens.Add(k);
            }
            string cond = Emit(t, on + 1, whens[0]);
            var result = new List<string>();
            string insert = null;
            for (int w = 0; w < whens.Count; w++)
            {
                int end = w + 1 < whens.Count ? whens[w + 1] : t.Count;
                while (end > 0 && (t[end - 1].IsSym(";") || t[end - 1].Kind == TokKind.Space)) end--;
                int then = whens[w];
                while (!t[then].Is("THEN")) then++;
                bool matched = t[Next(t, whens[w]).Value].Is("MATCHED");
                int by = Next(t, whens[w]).Value;
                while (by < then && !t[by].Is("AND")) by++;
                string extra = by < then ? " AND (" + Emit(t, by + 1, then) + ")" : "";
                int act = Next(t, then).Value;
                if (matched && t[act].Is("UPDATE"))
                {
                    int set = Next(t, act).Value;
                    var parts = SplitArgs(t, set + 1, end).Select(a =>
                    {
                        int eq = a.FindIndex(x => x.IsSym("="));
                        var col = a.Take(eq).Where(x => x.Kind != TokKind.Space).ToList();
                        return col[col.Count - 1].Text + " = " + Emit(a, eq + 1, a.Count);
                    });
                    // Where a target row matches several source rows, SQL Server's MERGE raises an
                    // error, while this UPDATE … FROM uses one of them.
                    result.Add("UPDATE " + target + " AS " + alias + " SET " + string.Join(", ", parts) + " FROM " + source + " WHERE " + cond + extra);
                }
                else if (matched && t[act].Is("DELETE"))
                    result.Add("DELETE FROM " + target + " WHERE rowid IN (SELECT " + alias + ".rowid FROM " + target + " AS " + alias + ", " + source + " WHERE " + cond + extra + ")");
                else
                {
                    int values = act;
                    while (!t[values].Is("VALUES")) values++;
                    int open = Next(t, values).Value;
                    insert = "INSERT INTO " + target + " " + Emit(t, Next(t, act).Value, values) + " SELECT " + Emit(t, open + 1, Close(t, open))
                        + " FROM " + source + " WHERE NOT EXISTS (SELECT 1 FROM " + target + " AS " + alias + " WHERE " + cond + ")" + extra;
                }
            }
            // The insert runs after the update or delete, so its NOT EXISTS sees their changes,
            // whereas SQL Server's MERGE judges every row from the state before it.
            if (insert != null) result.Add(insert);
            return result;
        }

        /// <summary>SQLite text of tokens [from, to), each T-SQL construct turned by its rule.</summary>
        public static string Emit(List<Tok> t, int from, int to)
        {
            var sb = new StringBuilder();
            for (int i = from; i < to; i++)
            {
                Tok k = t[i];
                int? nx = Next(t, i);
                bool call = k.Kind == TokKind.Word && nx.HasValue && nx.Value < to && t[nx.Value].IsSym("(");
                if (k.Is("SELECT") && nx.HasValue && nx.Value < to)
                {
                    // SELECT [DISTINCT] TOP n … → SELECT … LIMIT n, at the end of the SELECT's scope
                    int j = nx.Value;
                    string distinct = "";
                    if (t[j].Is("DISTINCT")) { distinct = " DISTINCT"; j = Next(t, j).Value; }
                    if (t[j].Is("TOP"))
                    {
                        int c = Next(t, j).Value, after;
                        string n;
                        if (t[c].IsSym("(")) { int cl = Close(t, c); n = Emit(t, c + 1, cl); after = cl + 1; }
                        else { n = t[c].Text; after = c + 1; }
                        int end = ScopeEnd(t, after, to);
                        // Only a SELECT's TOP becomes LIMIT; PERCENT or WITH TIES after the count
                        // is not read.
                        sb.Append("SELECT").Append(distinct).Append(' ').Append(Emit(t, after, end)).Append(" LIMIT ").Append(n).Append(' ');
                        i = end - 1;
                        continue;
                    }
                }
                if (call)
                {
                    int open = nx.Value, close = Close(t, open);
                    var args = SplitArgs(t, open + 1, close);
                    string r = Function(k.Up, args);
                    if (r != null) { sb.Append(r); i = close; continue; }
                }
                // Two text columns joined by + stay +, which SQLite adds as numbers where SQL
                // Server joins them; only a literal, a conversion to a CHAR type or an ISNULL with
                // one makes ||.
                if (k.IsSym("+") && (StringOperand(t, Prev(t, i), -1) || StringOperand(t, Next(t, i), 1))) { sb.Append("||"); continue; }
                if (k.Kind == TokKind.Str && decimal.TryParse(k.Text.Trim('\''), out _) && CaseResult(t, i) is int c0 && NumberCase(t, c0)) { sb.Append(k.Text.Trim('\'')); continue; }
                sb.Append(k.Text);
            }
            return sb.ToString();
        }

        private static string E(List<Tok> a) { return Emit(a, 0, a.Count).Trim(); }

        /// <summary>The rules for T-SQL functions; null keeps the call as it is.</summary>
        private static string Function(string name, List<List<Tok>> a)
        {
            switch (name)
            {
                // SQL Server's ISNULL takes the first argument's type, cutting ISNULL(c, 'abc') to
                // 'ab' for a VARCHAR(2) c; IFNULL keeps 'abc'.
                case "ISNULL": return "IFNULL(" + E(a[0]) + ", " + E(a[1]) + ")";
                // This text has whole seconds; SQL Server's GETDATE keeps fractions of a second.
                case "GETDATE": return "datetime('now','localtime')";
                // LEN('ab  ') is 2 in SQL Server, which drops trailing spaces, but length gives 4.
                case "LEN": return "length(" + E(a[0]) + ")";
                // A negative start differs: SUBSTRING('abc', -1, 3) is 'a' in SQL Server, but
                // substr counts from the end and gives 'c'.
                case "SUBSTRING": return "substr(" + string.Join(", ", a.Select(E)) + ")";
                // RIGHT(x, 0) is empty in SQL Server, but substr(x, -(0)) returns all of x.
                case "RIGHT": return "substr(" + E(a[0]) + ", -(" + E(a[1]) + "))";
                // an empty string is found nowhere (SQLite's instr finds it at 1)
                case "CHARINDEX": return "(CASE WHEN " + E(a[0]) + " = '' THEN 0 ELSE instr(" + E(a[1]) + ", " + E(a[0]) + ") END)";
                case "OBJECT_ID":
                    {
                        // Gives 1, not SQL Server's object id, for any SQLite schema entry of that
                        // name; a second argument, the object type, is not read.
                        string n = E(a[0]).Trim('\'');
                        bool temp = n.Contains('#');
                        n = n.Substring(n.LastIndexOf('.') + 1);
                        return "(SELECT 1 FROM " + (temp ? "sqlite_temp_master" : "sqlite_master") + " WHERE name = '" + n + "' COLLATE NOCASE)";
                    }
                case "CAST":
                    {
                        int asAt = a[0].FindLastIndex(x => x.Is("AS"));
                        string type = string.Concat(a[0].Skip(asAt + 1).Select(x => x.Text)).Trim();
                        return Cast(Emit(a[0], 0, asAt).Trim(), type, a[0].Take(asAt).ToList());
                    }
                case "CONVERT":
                    {
                        string type = E(a[0]), x = E(a[1]);
                        if (a.Count < 3) return Cast(x, type, a[1]);
                        string fmt;
                        switch (E(a[2]))
                        {
                            // SQL Server's styles 121 and 21 also show milliseconds, which this
                            // drops.
                            case "120": case "20": case "121": case "21": fmt = "%Y-%m-%d %H:%M:%S"; break;
                            // SQL Server's style 102 is yyyy.mm.dd with dots; here it has dashes.
                            case "23": case "102": fmt = "%Y-%m-%d"; break;
                            case "112": fmt = "%Y%m%d"; break;
                            case "108": case "8": fmt = "%H:%M:%S"; break;
                            default: return Cast(x, type);
                        }
                        string s = "strftime('" + fmt + "', " + x + ")";
                        int open = type.IndexOf('(');
                        return open > 0 ? "substr(" + s + ", 1, " + type.Substring(open + 1).TrimEnd(')') + ")" : s;
                    }
            }
            return null;
        }

        private static string Cast(string x, string type, List<Tok> operand = null)
        {
            string up = type.ToUpperInvariant();
            if (up == "DATE") return "date(" + x + ")";
            if (up == "DATETIME" || up == "SMALLDATETIME") return "datetime(" + x + ")";
            // a DECIMAL(p,s) value turned into text shows its s places
            if (up.Contains("CHAR") || up.Contains("TEXT")) return Scale(operand) is int s ? "printf('%." + s + "f', " + x + ")" : "CAST(" + x + " AS TEXT)";
            // No rounding to the scale: CAST(2.345 AS DECIMAL(10,2)) is 2.35 in SQL Server and
            // 2.345 here.
            if (up.StartsWith("DECIMAL") || up.StartsWith("NUMERIC") || up == "MONEY" || up == "FLOAT") return "CAST(" + x + " AS REAL)";
            return "CAST(" + x + " AS " + type + ")";
        }

        /// <summary>The scale s of an operand that is a conversion to DECIMAL(p,s), else null.</summary>
        private static int? Scale(List<Tok> t)
        {
            if (t == null || !(Next(t, -1) is int f) || !(t[f].Is("CAST") || t[f].Is("CONVERT")) || !(Next(t, f) is int open)
                || !t[open].IsSym("(") || Close(t, open) != Prev(t, t.Count)) return null;
            var a = SplitArgs(t, open + 1, Close(t, open))[0];
            var m = System.Text.RegularExpressions.Regex.Match(E(t[f].Is("CAST") ? a.Skip(a.FindLastIndex(x => x.Is("AS")) + 1).ToList() : a).Replace(" ", ""),
                @"^(?i:DECIMAL|NUMERIC)\(\d+,(\d+)\)$");
            return m.Success ? int.Parse(m.Groups[1].Value) : (int?)null;
        }

        /// <summary>Is the operand next to a + a string (a literal or a conversion to text)?</summary>
        private static bool StringOperand(List<Tok> t, int? at, int dir)
        {
            if (!at.HasValue) return false;
            Tok k = t[at.Value];
            if (k.Kind == TokKind.Str) return true;
            int open;
            if (dir < 0 && k.IsSym(")"))
            {
                int depth = 0;
                for (open = at.Value; open >= 0; open--)
                {
                    if (t[open].IsSym(")")) depth++;
                    else if (t[open].IsSym("(") && --depth == 0) break;
                }
                if (open < 0 || !(Prev(t, open) is int f)) return false;
                k = t[f];
            }
            else if (dir > 0 && k.Kind == TokKind.Word && Next(t, at.Value) is int o && t[o].IsSym("(")) open = o;
            else return false;
            var args = SplitArgs(t, open + 1, Close(t, open));
            if (k.Is("CONVERT")) return E(args[0]).ToUpperInvariant().Contains("CHAR");
            if (k.Is("CAST")) return E(args[0]).ToUpperInvariant().Contains("CHAR");
            if (k.Is("ISNULL")) return args.Any(a => a.Any(x => x.Kind == TokKind.Str) || a.Count > 0 && StringOperand(a, Next(a, -1), 1));
            return false;
        }

        /// <summary>The CASE whose whole THEN/ELSE result is the token at i, or null.</summary>
        private static int? CaseResult(List<Tok> t, int i)
        {
            if (!(Prev(t, i) is int p && (t[p].Is("THEN") || t[p].Is("ELSE")) && Next(t, i) is int n && (t[n].Is("WHEN") || t[n].Is("ELSE") || t[n].Is("END")))) return null;
            for (int j = p - 1, depth = 0; j >= 0; j--)
            {
                if (t[j].Is("END") || t[j].IsSym(")")) depth++;
                else if (t[j].IsSym("(") && depth-- == 0) return null;
                else if (t[j].Is("CASE") && depth-- == 0) return j;
            }
            return null;
        }

        /// <summary>Does a result of the CASE at c stand as a number? SQL Server then gives every
        /// result that type, so a quoted number among them is a number too.</summary>
        private static bool NumberCase(List<Tok> t, int c)
        {
            for (int j = c + 1, depth = 0; j < t.Count; j++)
            {
                if (t[j].Is("CASE") || t[j].IsSym("(")) depth++;
                else if (t[j].Is("END") || t[j].IsSym(")")) { if (depth-- == 0) return false; }
                else if (depth == 0 && t[j].Kind == TokKind.Num && CaseResult(t, j) == c) return true;
            }
            return false;
        }

        /// <summary>The end of a SELECT that starts at <paramref name="from"/>: the parenthesis that
        /// closes its subquery, or the end of the statement.</summary>
        private static int ScopeEnd(List<Tok> t, int from, int to)
        {
            int depth = 0;
            for (int j = from; j < to; j++)
            {
                if (t[j].IsSym("(")) depth++;
                else if (t[j].IsSym(")")) { if (depth == 0) return j; depth--; }
                else if (depth == 0 && (t[j].Is("UNION") || t[j].IsSym(";"))) return j;
            }
            return to;
        }
    }
}
