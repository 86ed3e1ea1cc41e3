// Stands in for Microsoft SQL Server's query processor: turns the T-SQL the programs send into SQLite
// statements, runs them on the database file and writes typed results or SQL errors as TDS tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public SqlError(int number, byte cls, string message) : base(message) { Number = number; Class = cls; }
    }

    enum K { Ws, Word, Str, Num, Sym }

    class Tok
    {
        public K K;
        public string S;
        public Tok(K k, string s) { K = k; S = s; }
        public bool Is(string w) { return K == K.Word && string.Equals(S, w, StringComparison.OrdinalIgnoreCase); }
        public bool IsSym(string w) { return K == K.Sym && S == w; }
        public override string ToString() { return S; }
    }

    class Engine
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        const string Now = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
        static readonly string[] DateForms = {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd",
            "M/d/yyyy H:mm:ss.FFF", "M/d/yyyy H:mm:ss", "M/d/yyyy H:mm", "M/d/yyyy", "H:mm:ss", "H:mm" };
        static readonly Regex DateLiteral = new Regex(@"^(\d{1,2}/\d{1,2}/\d{4}( \d{1,2}:\d{2}(:\d{2}(\.\d{1,3})?)?)?|\d{4}-\d{2}-\d{2}( \d{2}:\d{2}(:\d{2}(\.\d{1,7})?)?)?|\d{2}:\d{2}:\d{2})$");
        static readonly Regex Canonical = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$");

        readonly SqliteConnection db;
        readonly object gate = new object();

        public Engine(string file)
        {
            bool create = !File.Exists(file) || new FileInfo(file).Length == 0;
            SqliteFunction.RegisterFunction(typeof(FnLeft));
            SqliteFunction.RegisterFunction(typeof(FnRight));
            SqliteFunction.RegisterFunction(typeof(FnLen));
            SqliteFunction.RegisterFunction(typeof(FnDateAdd));
            SqliteFunction.RegisterFunction(typeof(FnConvert));
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            if (create)
            {
                Sqlite("CREATE TABLE ts_procs (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)");
                string schema;
                using (Stream s = typeof(Engine).Assembly.GetManifestResourceStream("schema.sql"))
                using (StreamReader r = new StreamReader(s)) schema = r.ReadToEnd();
                try
                {
                    foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        Execute(batch, new Dictionary<string, object>(), new TokenWriter(), 0xFD);
                }
                catch
                {
                    // no half-made database is left behind
                    db.Close();
                    File.Delete(file);
                    throw;
                }
            }
        }

        void Sqlite(string sql)
        {
            using (SqliteCommand c = new SqliteCommand(sql, db)) c.ExecuteNonQuery();
        }

        /// <summary>Runs a batch (or the text of sp_executesql) and ends the answer.</summary>
        public void Run(string sql, Dictionary<string, object> args, TokenWriter w, bool rpc)
        {
            lock (gate)
            {
                try
                {
                    Execute(sql, args, w, rpc ? (byte)0xFF : (byte)0xFD);
                    if (rpc) { w.ReturnStatus(0); w.Done(0xFE, 0, 0, 0); }
                    else w.Done(0xFD, 0, 0, 0);
                }
                catch (Exception ex)
                {
                    SqlError e = Error(ex);
                    w.Error(e.Number, e.Class, e.Message);
                    w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
                }
            }
        }

        /// <summary>An RPC naming a stored procedure, with named (or positional) parameters.</summary>
        public void RunProcedureRpc(string name, List<KeyValuePair<string, object>> ps, TokenWriter w)
        {
            lock (gate)
            {
                try
                {
                    List<object> pos = new List<object>();
                    Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in ps)
                        if (p.Key.Length > 0) named[p.Key]= p.Value; else pos.Add(p.Value);
                    Procedure(name, pos, named, w);
                    // The return status is always 0 here, whereas SQL Server sends the value given
                    // by the procedure's RETURN statement.
                    w.ReturnStatus(0);
                    w.Done(0xFE, 0, 0, 0);
                }
                catch (Exception ex)
                {
                    SqlError e = Error(ex);
                    w.Error(e.Number, e.Class, e.Message);
                    w.Done(0xFE, 0x02, 0, 0);
                }
            }
        }

        void Execute(string sql, Dictionary<string, object> args, TokenWriter w, byte doneToken)
        {
            List<Tok> toks = Lex(sql);
            List<Tok> ws = Words(toks);
            if (ws.Count > 1 && ws[0].Is("CREATE") && (ws[1].Is("PROCEDURE") || ws[1].Is("PROC")))
            {
                // the whole batch is the procedure
                CreateProcedure(toks);
                w.Done(doneToken, 0x01, 0, 0);
                return;
            }
            foreach (List<Tok> st in Statements(toks))
                Statement(st, args, w, doneToken);
        }

        // ------------------------------------------------------------------ statements

        static List<List<Tok>> Statements(List<Tok> toks)
        {
            List<List<Tok>> list = new List<List<Tok>>();
            List<Tok> cur = new List<Tok>();
            int depth = 0;
            foreach (Tok t in toks)
            {
                if (t.IsSym("(")) depth++;
                if (t.IsSym(")")) depth--;
                // Statements are split only at semicolons outside parentheses, so two statements
                // on separate lines without a semicolon are handled here as one, whereas SQL
                // Server needs no semicolon to end a statement.
                if (depth == 0 && t.IsSym(";"))
                {
                    list.Add(cur);
                    cur = new List<Tok>();
                    continue;
                }
                cur.Add(t);
            }
            list.Add(cur);
            list.RemoveAll(s => s.TrueForAll(t => t.K == K.Ws));
            return list;
        }

        static List<Tok> Words(List<Tok> st) { return st.FindAll(t => t.K != K.Ws); }

        void Statement(List<Tok> st, Dictionary<string, object> args, TokenWriter w, byte doneToken)
        {
            List<Tok> ws = Words(st);
            // SET statements are dropped without running, so SET @x = ... assigns nothing and
            // options such as SET NOCOUNT ON change nothing, whereas SQL Server applies them.
            if (ws[0].Is("SET")) return;
            if (ws[0].Is("EXEC") || ws[0].Is("EXECUTE"))
            {
                Exec(ws, args, w);
                w.Done(doneToken, 0x01, 0xE0, 0);
                return;
            }
            List<string> used;
            string sql = Translate(st, out used);
            using (SqliteCommand cmd = new SqliteCommand(sql, db))
            {
                foreach (string p in used)
                {
                    object v;
                    if (!args.TryGetValue(p, out v))
                        throw new SqlError(137, 15, "Must declare the scalar variable \"" + p + "\".");
                    cmd.Parameters.Add(new SqliteParameter(p, ToSqlite(v)));
                }
                try
                {
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.FieldCount == 0)
                        {
                            w.Done(doneToken, 0x11, 0xC3, Math.Max(0, r.RecordsAffected));
                            return;
                        }
                        int n = r.FieldCount;
                        string[] names = new string[n];
                        string[] decl = new string[n];
                        for (int i = 0; i < n; i++)
                        {
                            names[i] = r.GetName(i);
                            // An alias holding a space, such as [First Name], also leaves its
                            // column unnamed here, whereas SQL Server sends the alias as the
                            // column name.
                            if (names[i].IndexOfAny(new[] { '(', ' ', '\'' }) >= 0) names[i] = "";
                            decl[i] = (r.GetDataTypeName(i) ?? "").ToLowerInvariant();
                        }
                        List<object[]> rows = new List<object[]>();
                        while (r.Read())
                        {
                            object[] row = new object[n];
                            for (int i = 0; i < n; i++)
                            {
                                try { row[i] = r.GetValue(i); }
                                catch { row[i] = DBNull.Value; }
                            }
                            rows.Add(row);
                        }
                        char[] kinds = new char[n];
                        for (int i = 0; i < n; i++) kinds[i] = Kind(decl[i], rows, i);
                        w.ColMetadata(names, kinds);
                        foreach (object[] row in rows) w.Row(row, kinds);
                        w.Done(doneToken, 0x11, 0xC1, rows.Count);
                    }
                }
                catch (SqliteException e)
                {
                    throw Map(e);
                }
            }
        }

        static SqlError Error(Exception ex)
        {
            if (ex is SqlError) return (SqlError)ex;
            if (ex is SqliteException) return Map((SqliteException)ex);
            return new SqlError(50000, 16, ex.Message);
        }

        static SqlError Map(SqliteException e)
        {
            string m = e.Message.Replace("\r", " ").Replace("\n", " ");
            Match x;
            if ((x = Regex.Match(m, @"UNIQUE constraint failed: (\w+)")).Success)
                return new SqlError(2627, 14, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object 'dbo." + x.Groups[1].Value + "'. (" + m + ")");
            if ((x = Regex.Match(m, @"no such column: (\S+)")).Success)
                return new SqlError(207, 16, "Invalid column name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, @"no such table: (\S+)")).Success)
                return new SqlError(208, 16, "Invalid object name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, @"NOT NULL constraint failed: (\S+)")).Success)
                return new SqlError(515, 16, "Cannot insert the value NULL into column '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, "near \"([^\"]*)\": syntax error")).Success)
                return new SqlError(102, 15, "Incorrect syntax near '" + x.Groups[1].Value + "'.");
            return new SqlError(50000, 16, m);
        }

        static object ToSqlite(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is byte || v is short || v is int || v is long) return Convert.ToInt64(v);
            if (v is float || v is decimal) return Convert.ToDouble(v);
            return v;
        }

        /// <summary>i int, l bigint, b bit, f float, d datetime, x varbinary, s nvarchar.</summary>
        static char Kind(string decl, List<object[]> rows, int col)
        {
            bool any = false, date = true, boolean = true, integer = true, fits = true, number = true, bytes = true, dateText = true;
            foreach (object[] row in rows)
            {
                object v = row[col];
                if (v == null || v is DBNull) continue;
                any = true;
                date &= v is DateTime;
                boolean &= v is bool;
                bool isInt = v is long || v is int || v is short || v is byte;
                integer &= isInt;
                if (isInt) fits &= Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue;
                number &= isInt || v is double || v is float || v is decimal;
                bytes &= v is byte[];
                dateText &= v is string && Canonical.IsMatch((string)v);
            }
            if (decl.StartsWith("date") || decl.StartsWith("smalldate")) return 'd';
            if (!any)
            {
                if (decl.StartsWith("bigint")) return 'l';
                if (decl.StartsWith("int") || decl.StartsWith("smallint") || decl.StartsWith("tinyint")) return 'i';
                if (decl.StartsWith("bit")) return 'b';
                if (decl.StartsWith("float") || decl.StartsWith("real") || decl.StartsWith("decimal") || decl.StartsWith("numeric")) return 'f';
                if (decl.Contains("binary") || decl.StartsWith("image")) return 'x';
                return 's';
            }
            if (date) return 'd';
            if (boolean) return 'b';
            if (integer) return decl.StartsWith("bigint") || (!fits && decl.Length == 0) ? 'l' : 'i';
            if (number) return 'f';
            if (bytes) return 'x';
            if (dateText && decl.Length == 0)
            {
                foreach (object[] row in rows)
                    if (row[col] is string) row[col] = ParseDate(row[col]);
                return 'd';
            }
            return 's';
        }

        // ------------------------------------------------------------------ procedures

        void CreateProcedure(List<Tok> st)
        {
            int i = 0;
            while (!st[i].Is("PROCEDURE") && !st[i].Is("PROC")) i++;
            i++;
            while (st[i].K == K.Ws) i++;
            string name = st[i].S;
            if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase)) { i += 2; name = st[i].S; }
            List<string> ps = new List<string>();
            int depth = 0;
            for (i++; !(depth == 0 && st[i].Is("AS")); i++)
            {
                if (st[i].IsSym("(")) depth++;
                if (st[i].IsSym(")")) depth--;
                if (st[i].K == K.Word && st[i].S.StartsWith("@")) ps.Add(st[i].S.ToLowerInvariant());
            }
            List<Tok> body = st.GetRange(i + 1, st.Count - i - 1);
            List<Tok> bw = Words(body);
            if (bw.Count > 1 && bw[0].Is("BEGIN") && bw[bw.Count - 1].Is("END"))
            {
                body.Remove(bw[0]);
                body.Remove(bw[bw.Count - 1]);
            }
            StringBuilder sb = new StringBuilder();
            foreach (Tok t in body) sb.Append(t.S);
            using (SqliteCommand c = new SqliteCommand("INSERT OR REPLACE INTO ts_procs (name, params, body) VALUES (@n, @p, @b)", db))
            {
                c.Parameters.Add(new SqliteParameter("@n", name));
                c.Parameters.Add(new SqliteParameter("@p", string.Join(",", ps)));
                c.Parameters.Add(new SqliteParameter("@b", sb.ToString().Trim()));
                c.ExecuteNonQuery();
            }
        }

        /// <summary>EXEC name arg, arg... (positional) or @param = arg (named).</summary>
        void Exec(List<Tok> ws, Dictionary<string, object> args, TokenWriter w)
        {
            int i = 1;
            string name = ws[i].S;
            if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 2 < ws.Count) { i += 2; name = ws[i].S; }
            List<object> pos = new List<object>();
            Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            i++;
            while (i < ws.Count)
            {
                string key = null;
                if (i + 1 < ws.Count && ws[i].K == K.Word && ws[i].S.StartsWith("@") && ws[i + 1].IsSym("="))
                {
                    key = ws[i].S;
                    i += 2;
                }
                object v;
                Tok t = ws[i];
                if (t.IsSym("-")) { i++; v = Negate(Number(ws[i].S)); }
                else if (t.K == K.Num) v = Number(t.S);
                else if (t.K == K.Str) v = Canon(Unquote(t.S));
                else if (t.Is("NULL")) v = null;
                else if (t.K == K.Word && t.S.StartsWith("@") && args.ContainsKey(t.S)) v = args[t.S];
                else throw new SqlError(102, 15, "Incorrect syntax near '" + t.S + "'.");
                if (key != null) named[key] = v; else pos.Add(v);
                i++;
                if (i < ws.Count && ws[i].IsSym(",")) i++;
            }
            Procedure(name, pos, named, w);
        }

        void Procedure(string name, List<object> pos, Dictionary<string, object> named, TokenWriter w)
        {
            string ps = null, body = null;
            using (SqliteCommand c = new SqliteCommand("SELECT params, body FROM ts_procs WHERE name = @n", db))
            {
                c.Parameters.Add(new SqliteParameter("@n", name));
                using (SqliteDataReader r = c.ExecuteReader())
                    if (r.Read()) { ps = r.GetString(0); body = r.GetString(1); }
            }
            if (body == null) throw new SqlError(2812, 16, "Could not find stored procedure '" + name + "'.");
            string[] names = ps.Length == 0 ? new string[0] : ps.Split(',');
            if (pos.Count > names.Length) throw new SqlError(8144, 16, "Procedure or function " + name + " has too many arguments specified.");
            Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Only the declared names are looked up. A named argument that matches no parameter is
            // ignored, where SQL Server raises error 8145. A default written in the declaration,
            // such as @p int = 0, is never used, so leaving that argument out still raises 201
            // here.
            for (int i = 0; i < names.Length; i++)
            {
                object v = null;
                if (i < pos.Count) v = pos[i];
                else if (!named.TryGetValue(names[i], out v))
                    throw new SqlError(201, 16, "Procedure or function '" + name + "' expects parameter '" + names[i] + "', which was not supplied.");
                args[names[i]] = v;
            }
            Execute(body, args, w, 0xFF);
        }

        static object Number(string s)
        {
            long l;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        static object Negate(object v) { return v is long ? (object)(-(long)v) : -(double)v; }

        static string Unquote(string s) { return s.Substring(1, s.Length - 2).Replace("''", "'"); }

        /// <summary>Date literals in the forms the programs write become the stored form.</summary>
        static string Canon(string s)
        {
            if (!DateLiteral.IsMatch(s)) return s;
            object d = ParseDate(s);
            return d is DateTime ? ((DateTime)d).ToString(DateFormat, CultureInfo.InvariantCulture) : s;
        }

        public static object ParseDate(object v)
        {
            if (v is DateTime) return v;
            if (v == null || v is DBNull) return null;
            DateTime d;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            if (DateTime.TryParseExact(s, DateForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                if (s.IndexOf('-') < 0 && s.IndexOf('/') < 0 && s.Length <= 8 && s.Contains(":"))
                    d = new DateTime(1900, 1, 1).Add(d.TimeOfDay);
                return d;
            }
            return null;
        }

        // ------------------------------------------------------------------ T-SQL to SQLite

        static List<Tok> Lex(string sql)
        {
            List<Tok> toks = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < n && char.IsWhiteSpace(sql[i])) i++;
                    toks.Add(new Tok(K.Ws, sql.Substring(start, i - start)));
                }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    toks.Add(new Tok(K.Ws, " "));
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int e = sql.IndexOf("*/", i + 2);
                    i = e < 0 ? n : e + 2;
                    toks.Add(new Tok(K.Ws, " "));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    if (c != '\'') { i++; start = i; }
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < n && sql[i + 1] == '\'') { i += 2; continue; }
                            break;
                        }
                        i++;
                    }
                    if (i >= n) throw new SqlError(105, 15, "Unclosed quotation mark after the character string '" + sql.Substring(start + 1) + "'.");
                    i++;
                    toks.Add(new Tok(K.Str, sql.Substring(start, i - start)));
                }
                else if (c == '[')
                {
                    int e = sql.IndexOf(']', i);
                    i = e < 0 ? n : e + 1;
                    toks.Add(new Tok(K.Word, "\"" + sql.Substring(start + 1, i - start - 2) + "\""));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    toks.Add(new Tok(K.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    toks.Add(new Tok(K.Num, sql.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : "";
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||") i += 2; else i++;
                    toks.Add(new Tok(K.Sym, sql.Substring(start, i - start)));
                }
            }
            return toks;
        }

        static int Next(List<Tok> st, int i)
        {
            for (i++; i < st.Count && st[i].K == K.Ws; i++) { }
            return i;
        }

        static int Prev(List<Tok> st, int i)
        {
            for (i--; i >= 0 && st[i].K == K.Ws; i--) { }
            return i;
        }

        static bool At(List<Tok> st, int i, string sym) { return i < st.Count && st[i].IsSym(sym); }

        static readonly string[] CharTypes = { "varchar", "nvarchar", "char", "nchar", "text", "ntext" };

        /// <summary>
        /// Rewrites one statement: date literals, isnull, getdate(), LEFT/RIGHT/LEN, DATEADD, CONVERT,
        /// TOP n, '+' next to a string, @@ROWCOUNT, dbo., and the column types of CREATE TABLE.
        /// </summary>
        static string Translate(List<Tok> st, out List<string> used)
        {
            used = new List<string>();
            bool createTable = Words(st).Count > 1 && Words(st)[0].Is("CREATE") && Words(st)[1].Is("TABLE");
            StringBuilder sb = new StringBuilder();
            List<KeyValuePair<int, string>> limits = new List<KeyValuePair<int, string>>();
            int depth = 0;
            for (int i = 0; i < st.Count; i++)
            {
                Tok t = st[i];
                int nx = Next(st, i);
                if (t.K == K.Str)
                {
                    // Every string literal that matches a date form is rewritten to the stored
                    // form, even when it is plain text. Inserting '1/2/2020' into a varchar column
                    // stores '2020-01-02 00:00:00.000', whereas SQL Server stores the text as
                    // written.
                    sb.Append("'").Append(Canon(Unquote(t.S)).Replace("'", "''")).Append("'");
                    continue;
                }
                if (t.K == K.Sym)
                {
                    if (t.S == "(") depth++;
                    if (t.S == ")")
                    {
                        for (int k = limits.Count - 1; k >= 0; k--)
                            if (limits[k].Key == depth) { sb.Append(" LIMIT ").Append(limits[k].Value).Append(" "); limits.RemoveAt(k); }
                        depth--;
                    }
                    if (t.S == "+")
                    {
                        int pv = Prev(st, i);
                        // Only a '+' with a string literal on one side becomes ||. Two character
                        // columns or variables joined with '+' stay numeric addition in SQLite,
                        // which gives 0 for 'ab' + 'cd', whereas SQL Server concatenates them.
                        if ((pv >= 0 && st[pv].K == K.Str) || (nx < st.Count && st[nx].K == K.Str)) { sb.Append("||"); continue; }
                    }
                    sb.Append(t.S);
                    continue;
                }
                if (t.K != K.Word) { sb.Append(t.S); continue; }
                string w = t.S.ToLowerInvariant();
                bool call = At(st, nx, "(");
                if (w.StartsWith("@@"))
                {
                    // SQLite's changes() counts only the rows changed by the last INSERT, UPDATE
                    // or DELETE, whereas @@ROWCOUNT in SQL Server also counts the rows a SELECT
                    // returned.
                    if (w == "@@rowcount") sb.Append("changes()");
                    else if (w == "@@identity") sb.Append("last_insert_rowid()");
                    else sb.Append(t.S);
                    continue;
                }
                if (w.StartsWith("@"))
                {
                    if (!used.Contains(w)) used.Add(w);
                    sb.Append(w);
                    continue;
                }
                if (w == "dbo" && At(st, nx, ".")) { i = nx; continue; }
                if (w == "isnull" && call) { sb.Append("ifnull"); continue; }
                if ((w == "getdate" || w == "scope_identity") && call && At(st, Next(st, nx), ")"))
                {
                    sb.Append(w == "getdate" ? Now : "last_insert_rowid()");
                    i = Next(st, nx);
                    continue;
                }
                if ((w == "left" || w == "right" || w == "len") && call) { sb.Append("ts_" + w); continue; }
                if ((w == "dateadd" || w == "convert") && call)
                {
                    // the first argument (a date part or a type name) becomes a string
                    int a = Next(st, nx);
                    int e = Next(st, a);
                    if (At(st, e, "(")) e = Next(st, Next(st, Next(st, e)));
                    sb.Append("ts_" + w + "('" + st[a].S.ToLowerInvariant() + "'");
                    depth++;
                    i = e - 1;
                    continue;
                }
                if (w == "top" && nx < st.Count)
                {
                    int pv = Prev(st, i);
                    if (pv >= 0 && (st[pv].Is("SELECT") || st[pv].Is("DISTINCT")))
                    {
                        int num = nx;
                        bool paren = At(st, nx, "(");
                        if (paren) num = Next(st, nx);
                        limits.Add(new KeyValuePair<int, string>(depth, st[num].S));
                        i = paren ? Next(st, num) : num;
                        continue;
                    }
                }
                if (createTable && depth == 1 && Array.IndexOf(CharTypes, w) >= 0)
                {
                    sb.Append(t.S);
                    if (call)
                    {
                        int e = Next(st, nx);
                        while (!st[e].IsSym(")")) e++;
                        string size = st[Next(st, nx)].S;
                        if (!size.Equals("max", StringComparison.OrdinalIgnoreCase)) sb.Append("(" + size + ")");
                        i = e;
                    }
                    sb.Append(" COLLATE NOCASE");
                    continue;
                }
                if (createTable && call && st[Next(st, nx)].Is("max"))
                {
                    sb.Append(t.S);
                    i = Next(st, Next(st, nx));
                    continue;
                }
                sb.Append(t.S);
            }
            foreach (var l in limits) sb.Append(" LIMIT ").Append(l.Value);
            return sb.ToString();
        }
    }

    // ---------------------------------------------------------------------- T-SQL functions

    /// <summary>A T-SQL function; a failure gives NULL instead of leaving SQLite's callback.</summary>
    abstract class TsFunction : SqliteFunction
    {
        protected abstract object Calc(object[] a);
        public override object Invoke(object[] a)
        {
            try { return Calc(a); }
            catch { return null; }
        }
    }

    static class Fn
    {
        public static bool Null(object v) { return v == null || v is DBNull; }
        public static string Str(object v) { return Convert.ToString(v, CultureInfo.InvariantCulture); }
        public static string Date(DateTime d) { return d.ToString(Engine.DateFormat, CultureInfo.InvariantCulture); }
    }

    [SqliteFunction(Name = "ts_left", Arguments = 2, FuncType = FunctionType.Scalar)]
    class FnLeft : TsFunction
    {
        protected override object Calc(object[] a)
        {
            if (Fn.Null(a[0]) || Fn.Null(a[1])) return null;
            string s = Fn.Str(a[0]);
            return s.Substring(0, Math.Max(0, Math.Min(Convert.ToInt32(a[1]), s.Length)));
        }
    }

    [SqliteFunction(Name = "ts_right", Arguments = 2, FuncType = FunctionType.Scalar)]
    class FnRight : TsFunction
    {
        protected override object Calc(object[] a)
        {
            if (Fn.Null(a[0]) || Fn.Null(a[1])) return null;
            string s = Fn.Str(a[0]);
            int n = Math.Max(0, Math.Min(Convert.ToInt32(a[1]), s.Length));
            return s.Substring(s.Length - n);
        }
    }

    [SqliteFunction(Name = "ts_len", Arguments = 1, FuncType = FunctionType.Scalar)]
    class FnLen : TsFunction
    {
        protected override object Calc(object[] a)
        {
            if (Fn.Null(a[0])) return null;
            return (long)Fn.Str(a[0]).TrimEnd(' ').Length;
        }
    }

    [SqliteFunction(Name = "ts_dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
    class FnDateAdd : TsFunction
    {
        protected override object Calc(object[] a)
        {
            object o = Engine.ParseDate(a[2]);
            if (Fn.Null(a[1]) || o == null) return null;
            DateTime d = (DateTime)o;
            int n = Convert.ToInt32(a[1]);
            switch (Fn.Str(a[0]))
            {
                case "ms": case "millisecond": d = d.AddMilliseconds(n); break;
                case "s": case "ss": case "second": d = d.AddSeconds(n); break;
                case "mi": case "n": case "minute": d = d.AddMinutes(n); break;
                case "hh": case "hour": d = d.AddHours(n); break;
                case "d": case "dd": case "day": d = d.AddDays(n); break;
                case "m": case "mm": case "month": d = d.AddMonths(n); break;
                case "yy": case "yyyy": case "year": d = d.AddYears(n); break;
                // Date parts such as week, quarter, dayofyear or hour written as hh only pass, and
                // others SQL Server accepts (wk, qq, dy) end here, so TsFunction turns them into
                // NULL rather than a moved date.
                default: throw new ArgumentException("dateadd " + a[0]);
            }
            return Fn.Date(d);
        }
    }

    /// <summary>CONVERT(type, value [, style]) for datetime, the char types (styles 101, 103, 112) and numbers.</summary>
    [SqliteFunction(Name = "ts_convert", Arguments = -1, FuncType = FunctionType.Scalar)]
    class FnConvert : TsFunction
    {
        protected override object Calc(object[] a)
        {
            if (Fn.Null(a[1])) return null;
            string type = Fn.Str(a[0]);
            if (type.Contains("date"))
            {
                object d = Engine.ParseDate(a[1]);
                // This message never reaches the client, because TsFunction turns the exception
                // into NULL, whereas SQL Server stops the statement with this conversion error.
                if (d == null) throw new ArgumentException("Conversion failed when converting date and/or time from character string.");
                return Fn.Date((DateTime)d);
            }
            if (type.Contains("char"))
            {
                object d = a.Length > 2 ? Engine.ParseDate(a[1]) : null;
                if (d == null) return Fn.Str(a[1]);
                int style = Convert.ToInt32(a[2]);
                // Any style other than 101, 103 and 112, such as 120, falls back to one month-name
                // layout here, whereas SQL Server gives each style its own layout.
                string f = style == 101 ? "MM/dd/yyyy" : style == 103 ? "dd/MM/yyyy" : style == 112 ? "yyyyMMdd" : "MMM d yyyy h:mmtt";
                return ((DateTime)d).ToString(f, CultureInfo.InvariantCulture);
            }
            // Convert.ToInt64 rounds a fractional double to the nearest integer, so 3.7 gives 4,
            // whereas SQL Server's CONVERT to int truncates it to 3.
            if (type.Contains("int")) return Convert.ToInt64(a[1], CultureInfo.InvariantCulture);
            if (type == "bit") return Convert.ToDouble(a[1], CultureInfo.InvariantCulture) != 0 ? 1L : 0L;
            return Convert.ToDouble(a[1], CultureInfo.InvariantCulture);
        }
    }
}
