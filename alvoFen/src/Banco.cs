/*
 * Reads the Chave=valor settings file in the working directory into the static Ini fields, writes
 * them back, and supplies the database helpers the forms use. AbrirConexao must run first: it
 * reloads the settings, keeps the first connection string that opens in strConexao and probes the
 * schema into Banco309. CriarConn and every query helper then open a fresh connection from that
 * string. The select helpers copy reader rows into MyDataTable, and throwErros turns a failure
 * into null or false. The tbSisExec helpers record this process by machine and process id,
 * refreshing its timestamp at most every SISEXEC_ATUALIZAR seconds, so other copies with the same
 * instance name can see it running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;

namespace alvoFen
{
    /// <summary>
    /// Settings from alvoFen.ini in the working directory, and the database access shared by the
    /// forms and the pollings. Every call opens its own connection, because the pollings run at
    /// once.
    /// </summary>
    static class Banco
    {
        /// <summary>
        /// These hold the values last read by GetArquivoIni, or set by a form before a save. A
        /// missing key reads as "" for strings and false for bools.
        /// </summary>
        public static string IniServidor = "";
        public static string IniNomeBanco = "";
        public static bool IniTemUsuario;
        public static string IniUsuarioSQL = "";
        public static string IniSenhaSQL = "";
        public static string IniInstancia = "";
        public static bool IniFusoLocal;
        public static bool IniCrachaEBio;
        public static bool IniManterBioREP;
        public static string IniEmailTo = "";
        public static string IniEmailCc = "";
        /// <summary>
        /// IniVerLogs is the one bool that defaults to true, both here and when the key is absent
        /// from the file.
        /// </summary>
        public static bool IniVerLogs = true;
        public static string IniComunicaBloqs = "";
        public static string IniAutoUID = "";
        public static string IniAutoPWD = "";

        /// <summary>
        /// True when the database has the old schema (tbBloq without host).
        /// </summary>
        public static bool Banco309;

        /// <summary>
        /// strConexao is empty until AbrirConexao finds a working string. CriarConn uses it
        /// unchanged, so AbrirConexao has to run before any query.
        /// </summary>
        static string strConexao = "";
        /// <summary>
        /// sisExecUlt holds the time of this process's last tbSisExec write. It starts at MinValue
        /// so the first refresh is never throttled.
        /// </summary>
        static DateTime sisExecUlt = DateTime.MinValue;

        static string ArquivoIni()
        {
            return Directory.GetCurrentDirectory() + @"\alvoFen.ini";
        }

        // ##################### alvoFen.ini: one Chave=valor a line

        static Dictionary<string, string> LerIni()
        {
            // Keys are case-insensitive, so "servidor=x" fills Servidor.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(ArquivoIni()))
            {
                foreach (string l in File.ReadAllLines(ArquivoIni()))
                {
                    int p = l.IndexOf('=');
                    // A line is split only at its first '=', so "Senha=a=b" gives "a=b". Lines
                    // without '=' or starting with it are skipped, both sides are trimmed, and a
                    // repeated key keeps its last value.
                    if (p > 0) d[l.Substring(0, p).Trim()] = l.Substring(p + 1).Trim();
                }
            }
            return d;
        }

        static string Str(Dictionary<string, string> d, string chave)
        {
            string s;
            return d.TryGetValue(chave, out s) ? s : "";
        }

        static bool Bool(Dictionary<string, string> d, string chave, bool padrao = false)
        {
            string s;
            // Only the exact text "1" is true; "true" or "yes" read as false. A missing key gives
            // padrao.
            return d.TryGetValue(chave, out s) ? s == "1" : padrao;
        }

        public static void GetArquivoIni()
        {
            // Every field is overwritten, so a key removed from the file resets its field to "" or
            // false (VerLogs to true).
            var d = LerIni();
            IniServidor = Str(d, "Servidor");
            IniNomeBanco = Str(d, "Banco");
            IniTemUsuario = Bool(d, "TemUsuario");
            IniUsuarioSQL = Str(d, "Usuario");
            IniSenhaSQL = Str(d, "Senha");
            IniInstancia = Str(d, "Instancia");
            IniFusoLocal = Bool(d, "FusoLocal");
            IniCrachaEBio = Bool(d, "CrachaEBio");
            IniManterBioREP = Bool(d, "ManterBioREP");
            IniEmailTo = Str(d, "EmailTo");
            IniEmailCc = Str(d, "EmailCc");
            IniVerLogs = Bool(d, "VerLogs", true);
            IniComunicaBloqs = Str(d, "ComunicaBloqs");
            IniAutoUID = Str(d, "AutoUID");
            IniAutoPWD = Str(d, "AutoPWD");
        }

        /// <summary>
        /// Writes the given keys over the file's, keeping every other line as it is.
        /// </summary>
        static void GravarIni(Dictionary<string, string> valores)
        {
            var linhas = new List<string>();
            if (File.Exists(ArquivoIni())) linhas.AddRange(File.ReadAllLines(ArquivoIni()));
            // faltam is a case-insensitive copy of the values still to write. Each key is written
            // into the first line that carries it and then dropped from faltam.
            var faltam = new Dictionary<string, string>(valores, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < linhas.Count; i++)
            {
                int p = linhas[i].IndexOf('=');
                if (p <= 0) continue;
                string chave = linhas[i].Substring(0, p).Trim();
                if (faltam.ContainsKey(chave))
                {
                    // The line is rewritten as chave=valor with no spaces, keeping the key's
                    // spelling from the file.
                    linhas[i] = chave + "=" + faltam[chave];
                    faltam.Remove(chave);
                }
            }
            // Keys that no line carried are appended at the end of the file.
            foreach (var kv in faltam) linhas.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(ArquivoIni(), linhas);
        }

        static string B(bool b) { return b ? "1" : "0"; }

        /// <summary>
        /// Only the connection and option keys are written here. VerLogs and ComunicaBloqs have
        /// their own savers, and AutoUID and AutoPWD are never written by this class, so those
        /// lines stay as they are in the file.
        /// </summary>
        public static void SalvarArquivoIni()
        {
            GravarIni(new Dictionary<string, string> {
                { "Servidor", IniServidor }, { "Banco", IniNomeBanco }, { "TemUsuario", B(IniTemUsuario) },
                { "Usuario", IniUsuarioSQL }, { "Senha", IniSenhaSQL }, { "Instancia", IniInstancia },
                { "FusoLocal", B(IniFusoLocal) }, { "CrachaEBio", B(IniCrachaEBio) }, { "ManterBioREP", B(IniManterBioREP) },
                { "EmailTo", IniEmailTo }, { "EmailCc", IniEmailCc } });
        }

        public static void SalvarVisualizacao()
        {
            GravarIni(new Dictionary<string, string> { { "VerLogs", B(IniVerLogs) } });
        }

        public static void SalvarComunicaBloqs()
        {
            GravarIni(new Dictionary<string, string> { { "ComunicaBloqs", IniComunicaBloqs } });
        }

        // ##################### conexão

        /// <summary>
        /// Reads the ini and checks the connection the way FrmCFGIni's Testar does, retrying with
        /// the default port; throws a readable message when both fail.
        /// </summary>
        public static void AbrirConexao()
        {
            GetArquivoIni();
            // Two strings are built: first the server exactly as given, then the same server with
            // ",1433", the SQL Server default TCP port. They are tried in that order, so
            // Servidor=SRV\SQL tries "SRV\SQL" and then "SRV\SQL,1433".
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = IniServidor;
            csb.InitialCatalog = IniNomeBanco;
            // Unless TemUsuario=1, Windows authentication is used and Usuario and Senha are
            // ignored.
            if (!IniTemUsuario)
                csb.IntegratedSecurity = true;
            else
            {
                csb.UserID = IniUsuarioSQL;
                csb.Password = IniSenhaSQL;
            }
            string str = csb.ConnectionString;
            csb.DataSource = IniServidor + ",1433";
            string erro = "";
            foreach (string s in new[] { str, csb.ConnectionString })
            {
                try
                {
                    using (SqlConnection c = new SqlConnection(s))
                    {
                        c.Open();
                        // strConexao and Banco309 are set only from the first string that opens.
                        // If both fail, strConexao keeps its earlier value.
                        strConexao = s;
                        // ExisteColuna returns false when the query raises a SqlException, for
                        // example when tbBloq has no host column, and Banco309 then becomes true.
                        Banco309 = !ExisteColuna(c, "SELECT TOP 1 host FROM tbBloq");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Only the first failure's message is kept, so the final error reports the
                    // attempt without the port.
                    if (erro.Length == 0) erro = ex.Message;
                }
            }
            throw new Exception("Falha ao conectar ao banco de dados " + IniNomeBanco + " em " + IniServidor + ": " + erro);
        }

        static bool ExisteColuna(SqlConnection c, string sql)
        {
            try
            {
                // The scalar result is discarded; only whether the query runs matters. Exceptions
                // other than SqlException propagate.
                using (SqlCommand cmd = new SqlCommand(sql, c)) cmd.ExecuteScalar();
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
        }

        /// <summary>
        /// The connection is returned already open, and the caller must dispose it.
        /// </summary>
        public static SqlConnection CriarConn()
        {
            SqlConnection c = new SqlConnection(strConexao);
            c.Open();
            return c;
        }

        // ##################### consultas

        static MyDataTable NovaTabela(SqlDataReader tb)
        {
            MyDataTable data = new MyDataTable();
            for (int i = 0; i < tb.FieldCount; i++)
            {
                string nome = tb.GetName(i);
                while (nome.Length > 0 && data.Columns.Contains(nome)) nome += "_";
                data.Columns.Add(nome, tb.GetFieldType(i));
            }
            return data;
        }

        public static MyDataTable ObterDataTable(SqlDataReader tb)
        {
            MyDataTable data = NovaTabela(tb);
            object[] v = new object[tb.FieldCount];
            while (tb.Read())
            {
                tb.GetValues(v);
                data.Rows.Add(v);
            }
            return data;
        }

        /// <summary>
        /// This works like ObterDataTable, but awaits ReadAsync between rows.
        /// </summary>
        public static async Task<MyDataTable> ObterDataTableAsync(SqlDataReader tb)
        {
            MyDataTable data = NovaTabela(tb);
            object[] v = new object[tb.FieldCount];
            while (await tb.ReadAsync())
            {
                tb.GetValues(v);
                data.Rows.Add(v);
            }
            return data;
        }

        /// <summary>
        /// With throwErros false a failure returns null.
        /// </summary>
        public static async Task<MyDataTable> SQLSelectAsync(string sql, bool throwErros = true)
        {
            try
            {
                // The connection, command and reader are disposed on both return and failure. The
                // bare catch handles any exception type.
                using (SqlConnection c = CriarConn())
                using (SqlCommand cmd = new SqlCommand(sql, c))
                using (SqlDataReader tb = await cmd.ExecuteReaderAsync())
                {
                    return await ObterDataTableAsync(tb);
                }
            }
            catch
            {
                if (throwErros) throw;
            }
            return null;
        }

        /// <summary>
        /// With throwErros false a failure returns false.
        /// </summary>
        public static async Task<bool> SQLExecuteAsync(string sql, bool throwErros = true)
        {
            try
            {
                using (SqlConnection c = CriarConn())
                using (SqlCommand cmd = new SqlCommand(sql, c))
                {
                    await cmd.ExecuteNonQueryAsync();
                    return true;
                }
            }
            catch
            {
                if (throwErros) throw;
            }
            return false;
        }

        /// <summary>
        /// The first column of the first row as text; null when there is no row.
        /// </summary>
        public static async Task<string> SQLGetStrAsync(string sql, bool throwErros = true)
        {
            // Null comes back both when the select failed with throwErros false and when tb.Read
            // finds no row. Otherwise the first cell's ToString is returned, which is "" for
            // DBNull.
            MyDataTable tb = await SQLSelectAsync(sql, throwErros);
            if (tb == null || !tb.Read()) return null;
            return tb.Rows[0][0].ToString();
        }

        /// <summary>
        /// The first column of the first row as a long; 0 when there is none.
        /// </summary>
        public static long SQLGet64Int(string sql)
        {
            try
            {
                using (SqlConnection c = CriarConn())
                using (SqlCommand cmd = new SqlCommand(sql, c))
                {
                    object o = cmd.ExecuteScalar();
                    // ExecuteScalar gives null for no row and DBNull for a NULL cell, and both
                    // fall through to 0. So does any exception, including a value Convert cannot
                    // turn into a long, so 0 cannot be told apart from a stored zero.
                    if (o != null && o != DBNull.Value) return Convert.ToInt64(o);
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// The server clock, unless IniFusoLocal; the local clock when the query fails.
        /// </summary>
        public static async Task<DateTime> DataHoraAtualAsync()
        {
            try
            {
                using (MyConnection conn = new MyConnection())
                    return await conn.DataHoraAtualAsync();
            }
            catch
            {
                // Any failure, including one while creating MyConnection, falls back to the local
                // clock.
                return DateTime.Now;
            }
        }

        // ##################### cópias em execução (tbSisExec)

        static string Maquina() { return Environment.MachineName; }
        static int Pid() { return System.Diagnostics.Process.GetCurrentProcess().Id; }
        /// <summary>
        /// Spaces are removed and letters uppercased, so "Loja 2" and "loja2" both become "LOJA2"
        /// and count as the same instance.
        /// </summary>
        static string Instancia() { return IniInstancia.Replace(" ", "").ToUpper(); }

        /// <summary>
        /// A copy counts as running while its row was refreshed in the last SISEXEC_VALIDADE
        /// seconds; it refreshes every SISEXEC_ATUALIZAR seconds.
        /// </summary>
        const int SISEXEC_ATUALIZAR = 10;
        /// <summary>
        /// A copy that stops refreshing stops counting as running 30 seconds after its last write,
        /// which is three refresh periods.
        /// </summary>
        const int SISEXEC_VALIDADE = 30;

        /// <summary>
        /// Every tbSisExec command gets all three parameters, even when its SQL uses only some of
        /// them.
        /// </summary>
        static SqlCommand CmdSisExec(SqlConnection c, string sql)
        {
            SqlCommand cmd = new SqlCommand(sql, c);
            cmd.Parameters.AddWithValue("@instancia", Instancia());
            cmd.Parameters.AddWithValue("@maquina", Maquina());
            cmd.Parameters.AddWithValue("@pid", Pid());
            return cmd;
        }

        /// <summary>
        /// False when another copy with the same instance name is recorded as running.
        /// </summary>
        public static bool SisExecLivre()
        {
            try
            {
                using (SqlConnection c = CriarConn())
                using (SqlCommand cmd = CmdSisExec(c, "SELECT count(0) FROM tbSisExec WHERE instancia = @instancia " +
                    "AND NOT (maquina = @maquina AND pid = @pid) AND dt_atualiz > DATEADD(S, -" + SISEXEC_VALIDADE + ", getdate())"))
                {
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 0;
                }
            }
            catch
            {
                // Any failure, including no connection, reports the instance as free.
                return true;
            }
        }

        public static async Task<bool> SisExecAbrirAsync()
        {
            try
            {
                using (SqlConnection c = CriarConn())
                {
                    // Any earlier row for this machine and pid is deleted before the insert, so
                    // calling this again leaves one row for the process.
                    using (SqlCommand cmd = CmdSisExec(c, "DELETE FROM tbSisExec WHERE maquina = @maquina AND pid = @pid"))
                        await cmd.ExecuteNonQueryAsync();
                    using (SqlCommand cmd = CmdSisExec(c, "INSERT INTO tbSisExec (instancia, maquina, pid, dt_inicio, dt_atualiz) " +
                        "VALUES (@instancia, @maquina, @pid, getdate(), getdate())"))
                        await cmd.ExecuteNonQueryAsync();
                }
                // sisExecUlt is set only on success, so after a failed open the next refresh is
                // not throttled.
                sisExecUlt = DateTime.Now;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<bool> SisExecAtualizarAsync()
        {
            // Calls within SISEXEC_ATUALIZAR seconds of the last write return true without
            // touching the database. After an open at second 0, a call at second 5 returns at once
            // and a call at second 11 runs the update.
            if ((DateTime.Now - sisExecUlt).TotalSeconds < SISEXEC_ATUALIZAR) return true;
            // The time is stamped before the update runs, so a failed update returns false and is
            // not tried again until the interval passes.
            sisExecUlt = DateTime.Now;
            try
            {
                using (SqlConnection c = CriarConn())
                using (SqlCommand cmd = CmdSisExec(c, "UPDATE tbSisExec SET dt_atualiz = getdate() WHERE maquina = @maquina AND pid = @pid"))
                    await cmd.ExecuteNonQueryAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void SisExecFechar()
        {
            try
            {
                // Errors are swallowed. A row left behind stops counting in SisExecLivre once it
                // is SISEXEC_VALIDADE seconds old.
                using (SqlConnection c = CriarConn())
                using (SqlCommand cmd = CmdSisExec(c, "DELETE FROM tbSisExec WHERE maquina = @maquina AND pid = @pid"))
                    cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }
    }
}
