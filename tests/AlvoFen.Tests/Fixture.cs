using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace alvoFen
{
    /// <summary>
    /// xUnit creates one SqlStandIn for every class marked [Collection("alvoFen")] and runs those
    /// classes one after another, so they share one process, one database and one working
    /// directory.
    /// </summary>
    [CollectionDefinition("alvoFen")]
    public class AlvoFenCollection : ICollectionFixture<SqlStandIn> { }

    // Starts the SQL Server stand-in on a temp database and works from a temp folder holding alvoFen.ini.
    public class SqlStandIn : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each run gets its own folder name.
        /// </summary>
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "alvofen-" + Guid.NewGuid().ToString("N"));
        public readonly int Porta = PortaLivre();
        /// <summary>
        /// This is captured when the field initialises, before the constructor changes the
        /// directory, so Dispose can put it back.
        /// </summary>
        private readonly string atual = Directory.GetCurrentDirectory();
        private Process sql;

        public SqlStandIn()
        {
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/', '\\'));
            Directory.CreateDirectory(Pasta);
            sql = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(raiz, "stubs/sqlserver/bin/Release/SqlServerStub.exe") + "\" \"" +
                Path.Combine(Pasta, "alvofen.db") + "\" " + Porta) { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", Porta)) break; }
                catch (SocketException) { if (i > 200 || sql.HasExited) throw new Exception("SQL stand-in did not start"); Thread.Sleep(100); }
            }
            // Relative paths used later, such as the MOVIM folder read by the tests, resolve
            // inside the temp folder.
            Directory.SetCurrentDirectory(Pasta);
            EscreverIni(Porta);
            Banco.AbrirConexao();
        }

        public void EscreverIni(int porta)
        {
            File.WriteAllText(Path.Combine(Pasta, "alvoFen.ini"),
                "Servidor=127.0.0.1," + porta + "\nBanco=alvofen\nTemUsuario=1\nUsuario=sa\nSenha=sa\nInstancia=Teste\n");
        }

        public static int PortaLivre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(atual);
            // Cleanup failures are swallowed so that Dispose itself never throws.
            try { sql.Kill(); sql.WaitForExit(5000); } catch { }
            try { Directory.Delete(Pasta, true); } catch { }
        }
    }
}
