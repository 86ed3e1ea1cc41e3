/*
 * Sets up the shared environment of the evdeTix test collection. It starts a SQL Server stub on a
 * free port, with its database file in a fresh temporary folder, and the clock's HTTP stub on port
 * 80. It then writes evdeTix.ini there, opens Banco's connection with that folder as the current
 * directory, and seeds people, documents, a stored template, clocks and an operator for the job
 * and rule tests. The collection definition has xUnit create one StandIns for all classes in the
 * evdeTix collection and dispose it after them, so rows written by one test remain for the rest.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace evdeTix
{
    [CollectionDefinition("evdeTix")]
    public class EvdeTixCollection : ICollectionFixture<StandIns> { }

    // Starts the SQL Server stand-in (temp database) and the clock's HTTP stand-in (port 80, as REP needs),
    // writes evdeTix.ini in a temp folder and opens Banco from there.
    public class StandIns : IDisposable
    {
        /// <summary>
        /// The CPF that id_pass 1 and 4 share. Tests search by it and look for backup rows under it
        /// with a leading 0.
        /// </summary>
        public const string Cpf = "52998224725";
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "evdetix-" + Guid.NewGuid().ToString("N"));
        private Process sql, http;

        public StandIns()
        {
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the first ancestor that has a stubs folder.
            while (!Directory.Exists(Path.Combine(raiz, "stubs")))
            {
                raiz = Path.GetDirectoryName(raiz.TrimEnd('/', '\\'));
            }
            // The photo subfolders that Gravar writes to, by person type. CaminhoFoto below is
            // Pasta with a trailing backslash, to which the tests append FOTOFUNC\ or FOTOTERC\.
            Directory.CreateDirectory(Path.Combine(Pasta, "FOTOFUNC"));
            Directory.CreateDirectory(Path.Combine(Pasta, "FOTOTERC"));

            // The OS picks a free port for the SQL stub, while the HTTP stub must use 80.
            int porta = PortaLivre();
            sql = Iniciar(Path.Combine(raiz, "stubs/sqlserver/bin/Release/SqlServerStub.exe"), "\"" + Path.Combine(Pasta, "evdetix.db") + "\" " + porta, porta);
            http = Iniciar(Path.Combine(raiz, "stubs/controlid-http/bin/Release/ControlIdHttp.exe"), "80 admin 7070", 80);

            // The server is written as address,port, with TemUsuario=1 and the sa credentials.
            File.WriteAllText(Path.Combine(Pasta, "evdeTix.ini"),
                "Servidor=127.0.0.1," + porta + "\nBanco=evdetix\nTemUsuario=1\nUsuario=sa\nSenha=sa\nCaminhoFoto=" + Pasta + "\\\n");
            string atual = Directory.GetCurrentDirectory();
            // AbrirConexao looks for evdeTix.ini in the current directory, so that directory is
            // switched to Pasta and restored in finally even if opening fails.
            Directory.SetCurrentDirectory(Pasta);
            try
            {
                // An empty argument array passes no id_pass, unlike B1, which passes "6".
                Banco.AbrirConexao(new string[0]);
            }
            finally
            {
                Directory.SetCurrentDirectory(atual);
            }
            // In the seed, id_pass 1 and 4 share a CPF and 4 is inactive; 3 is inactive with a
            // PIS; 5 is type T; and 2 has a PIS and one template (format 5, order 1). Clocks 1 and
            // 2 have models 21 and 22, and clock 3 has model 5.
            Banco.ComandoSQL(
                "INSERT INTO tbPass (id_pass, nome, id_colab, tipo, inativo) VALUES (1, 'MARIA DA SILVA SANTOS', 101, 'F', 0);" +
                "INSERT INTO tbPass (id_pass, nome, id_colab, tipo, inativo) VALUES (2, 'JOAO PEREIRA', 102, 'F', 0);" +
                "INSERT INTO tbPass (id_pass, nome, id_colab, tipo, inativo) VALUES (3, 'ANA ANTIGA', 103, 'F', 1);" +
                "INSERT INTO tbPass (id_pass, nome, id_colab, tipo, inativo) VALUES (4, 'MARIA DA SILVA', 104, 'F', 1);" +
                "INSERT INTO tbPass (id_pass, nome, id_colab, tipo, inativo) VALUES (5, 'PAULO PRESTADOR', 105, 'T', 0);" +
                "INSERT INTO tbPass (id_pass, nome, id_colab, tipo, inativo) VALUES (6, 'CARLA SOUZA', 106, 'F', 0);" +
                "INSERT INTO tbFunc (id_pass, doc_cpf, doc_pis) VALUES (1, '52998224725', '');" +
                "INSERT INTO tbFunc (id_pass, doc_cpf, doc_pis) VALUES (2, '11144477735', '26712345675');" +
                "INSERT INTO tbFunc (id_pass, doc_cpf, doc_pis) VALUES (3, '39053344705', '13579246800');" +
                "INSERT INTO tbFunc (id_pass, doc_cpf, doc_pis) VALUES (4, '52998224725', '');" +
                "INSERT INTO tbFunc (id_pass, doc_cpf, doc_pis) VALUES (5, '71428793860', '');" +
                "INSERT INTO tbFunc (id_pass, doc_cpf, doc_pis) VALUES (6, '27498367002', '');" +
                "INSERT INTO tbDigitais (id_pass, formato, ordem, qualidade, digital, digital_ex, dedo) VALUES (2, 5, 1, 80, 'AAAA', '', 1);" +
                "INSERT INTO tbBloq (id_bloq, id_modelo) VALUES (1, 21);" +
                "INSERT INTO tbBloq (id_bloq, id_modelo) VALUES (2, 22);" +
                "INSERT INTO tbBloq (id_bloq, id_modelo) VALUES (3, 5);" +
                "INSERT INTO tbOperador (login, senha) VALUES ('oper', 'certa');");
        }

        private static int PortaLivre()
        {
            // Binding to port 0 lets the OS choose a port; the listener is then stopped so the
            // stub can bind that same port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private static Process Iniciar(string exe, string args, int porta)
        {
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false });
            // Makes up to 200 attempts 100 ms apart (about 20 s) and stops early once the process
            // has exited; either way it then throws, naming the exe and the port.
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", porta)) return p;
                }
                catch (SocketException)
                {
                    if (p.HasExited) break;
                    Thread.Sleep(100);
                }
            }
            throw new Exception(exe + " did not start on port " + porta);
        }

        // A finger-like image: rings around a centre that moves with the seed
        public static Bitmap Dedo(int semente)
        {
            // Each pixel's grey is 127 + 120·sin(r/2), between 7 and 247, where r is the distance
            // to (20+seed, 40+2·seed). Seed 0 centres at (20, 40) and seed 5 at (25, 50), so
            // different seeds give different images.
            Bitmap b = new Bitmap(60, 100);
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 60; x++)
                {
                    double r = Math.Sqrt((x - 20 - semente) * (x - 20 - semente) + (y - 40 - 2 * semente) * (y - 40 - 2 * semente));
                    int g = (int)(127 + 120 * Math.Sin(r / 2));
                    b.SetPixel(x, y, Color.FromArgb(g, g, g));
                }
            return b;
        }

        public static int Contar(string sql)
        {
            // The argument is the rest of the query after FROM, a table with an optional WHERE,
            // e.g. "tbIncDigi WHERE id_pass = 1"; the count is read from Banco's current row.
            Banco.SelectSQL("SELECT count(0) AS n FROM " + sql);
            return Banco.getInt("n");
        }

        public void Dispose()
        {
            // Closes the connection before killing the SQL stub; errors from processes that have
            // already exited, or from a busy folder, are ignored.
            Banco.FecharConexao();
            foreach (Process p in new[] { http, sql })
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
            try { Directory.Delete(Pasta, true); } catch { }
        }
    }
}
