/*
 * Holds one SQL Server connection and the latest query result as static state that the whole
 * program shares. AbrirConexao must run first. It takes a person id from the first command-line
 * argument, loads the settings file and opens the connection that every later query and command
 * uses. SelectSQL fills an in-memory table, and getInt and getString read from its first row, so
 * each SELECT replaces what the previous one left. FecharConexao releases the connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace evdeTix
{
    static class Banco
    {
        /// <summary>
        /// Settings from the ini file keep their values between calls, so a key missing from the
        /// file leaves the previous value.
        /// </summary>
        public static string IniServidor = "";
        public static string IniNomeBanco = "";
        /// <summary>
        /// This is true only when the TEMUSUARIO value is exactly "1". Then UserID and Password are
        /// used in place of Windows authentication.
        /// </summary>
        public static bool IniTemUsuario = false;
        public static string IniUsuarioSQL = "";
        public static string IniSenhaSQL = "";
        public static string IniCaminhoFoto = "";

        /// <summary>
        /// This holds the person id from args[0]. It stays 0 when there is no argument or the
        /// argument is not a whole number: "abc" gives 0 and "42" gives 42.
        /// </summary>
        public static int idPassArgs = 0;

        /// <summary>
        /// This is null until AbrirConexao succeeds, and null again after a failed open or
        /// FecharConexao. All queries and commands run on it as it is.
        /// </summary>
        private static SqlConnection conexao;
        /// <summary>
        /// This is replaced by every SelectSQL. getInt and getString read its first row.
        /// </summary>
        private static DataTable tabela;

        // Lê o evdeTix.ini da pasta de trabalho (linhas Chave=valor, como o alvoFen.ini) e abre a conexão
        public static void AbrirConexao(string[] args)
        {
            idPassArgs = 0;
            if ((args != null) && (args.Length > 0))
            {
                // TryParse writes 0 on failure, so an argument that does not parse means no
                // person.
                int.TryParse(args[0], out idPassArgs);
            }

            string arquivo = Path.Combine(Directory.GetCurrentDirectory(), "evdeTix.ini");
            if (!File.Exists(arquivo))
            {
                throw new Exception("Arquivo de configuração não encontrado: " + arquivo);
            }
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                int i = linha.IndexOf('=');
                // Lines with no '=' or with '=' first have no key and are skipped. For example, "
                // Banco = RH " gives key BANCO and value RH. Keys match in any case, unknown keys
                // are ignored, and a repeated key keeps its last value.
                if (i <= 0)
                {
                    continue;
                }
                string valor = linha.Substring(i + 1).Trim();
                switch (linha.Substring(0, i).Trim().ToUpper())
                {
                    case "SERVIDOR": IniServidor = valor; break;
                    case "BANCO": IniNomeBanco = valor; break;
                    case "TEMUSUARIO": IniTemUsuario = valor == "1"; break;
                    case "USUARIO": IniUsuarioSQL = valor; break;
                    case "SENHA": IniSenhaSQL = valor; break;
                    case "CAMINHOFOTO": IniCaminhoFoto = valor; break;
                }
            }

            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = IniServidor;
            csb.InitialCatalog = IniNomeBanco;
            if (IniTemUsuario)
            {
                csb.UserID = IniUsuarioSQL;
                csb.Password = IniSenhaSQL;
            }
            else
            {
                // Without TEMUSUARIO=1 the connection uses the Windows account of the running
                // process.
                csb.IntegratedSecurity = true;
            }
            try
            {
                conexao = new SqlConnection(csb.ConnectionString);
                conexao.Open();
            }
            catch (Exception ex)
            {
                // The field is cleared so it never holds a connection that failed to open. The new
                // exception carries only the original message text.
                conexao = null;
                throw new Exception("Falha ao conectar ao banco de dados " + IniNomeBanco + " em " + IniServidor + ": " + ex.Message);
            }
        }

        public static void FecharConexao()
        {
            // Errors while closing are swallowed, so the field is cleared in every case and a
            // second call does nothing.
            try
            {
                if (conexao != null)
                {
                    conexao.Close();
                }
            }
            catch
            {
            }
            conexao = null;
        }

        // true quando há linha; a primeira passa a ser a atual. As linhas ficam em memória.
        public static bool SelectSQL(string sSQL, params SqlParameter[] parametros)
        {
            // This runs on the shared connection, so AbrirConexao must have succeeded first. The
            // table is replaced before Fill, so if Fill throws the table is left empty, not
            // holding the earlier rows.
            using (SqlCommand cmd = new SqlCommand(sSQL, conexao))
            {
                cmd.Parameters.AddRange(parametros);
                tabela = new DataTable();
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(tabela);
                }
            }
            return tabela.Rows.Count > 0;
        }

        public static int getInt(string coluna)
        {
            // Call this only after SelectSQL returned true, or Rows[0] throws. A database NULL
            // reads as 0, and other values go through Convert.ToInt32.
            object v = tabela.Rows[0][coluna];
            return (v == DBNull.Value) ? 0 : Convert.ToInt32(v);
        }

        public static string getString(string coluna)
        {
            object v = tabela.Rows[0][coluna];
            // Same precondition as getInt; NULL reads as an empty string.
            return (v == DBNull.Value) ? "" : v.ToString();
        }

        public static void ComandoSQL(string sSQL)
        {
            // The text runs exactly as given, with no parameters and no result rows.
            using (SqlCommand cmd = new SqlCommand(sSQL, conexao))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static void ComandoSQL(string sSQL, byte[] bmp)
        {
            using (SqlCommand cmd = new SqlCommand(sSQL, conexao))
            {
                // The SQL must use @BMP. Size -1 makes it varbinary(max), and a null array stores
                // NULL.
                cmd.Parameters.Add("@BMP", SqlDbType.VarBinary, -1).Value = (object)bmp ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
