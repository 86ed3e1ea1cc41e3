/*
 * Drives the alarm mail, the setup dialog's test mail and the detail panel's ping by invoking
 * private form handlers through reflection, then checks what reached a local SMTP stub and what
 * shows in /proc. SmtpStandIn is an xUnit class fixture, built once for the test class. It runs
 * the root setup script, puts the stubs/cmd folder first on PATH and starts Xvfb when DISPLAY is
 * empty. It then starts the SMTP stub and blocks until port 587 accepts a connection. The stub
 * leaves each received message as an .eml file in Caixa, so each test counts the files first and
 * inspects only the ones added afterwards, while Clicar and Cabecalho turn a message box and a
 * mail header into plain strings for the asserts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace alvoFen
{
    // Starts the SMTP stand-in on port 587 (MyMail's) after the root setup it needs (stubs/smtp/setup.sh: MyMail's
    // host name on 127.0.0.1, its certificate trusted by Mono), an X display for the forms unless one is set, and puts
    // the cmd.exe stand-in on the PATH.
    public class SmtpStandIn : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder for each fixture, handed to the stub as its mailbox; Dispose
        /// deletes it with everything in it.
        /// </summary>
        public readonly string Caixa = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid().ToString("N"));
        private Process smtp;

        public SmtpStandIn()
        {
            // Walks up from the test binaries' folder to the first ancestor that holds a stubs
            // folder; every stub path below is built from it.
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/', '\\'));
            // The script must finish before the stub starts, and a non-zero exit aborts the
            // fixture before anything else is launched.
            Process setup = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(raiz, "stubs/smtp/setup.sh") + "\"") { UseShellExecute = false });
            setup.WaitForExit();
            if (setup.ExitCode != 0) throw new Exception("stubs/smtp/setup.sh failed (it needs root)");
            // Prepended rather than appended, so the cmd in stubs/cmd is found before any other
            // program of that name; the Ping test depends on this.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(raiz, "stubs/cmd") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Only an unset or empty DISPLAY starts a private Xvfb; an existing display is reused.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) Xvfb();
            // The stub takes the mailbox folder and the port as its two arguments.
            smtp = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(raiz, "stubs/smtp/bin/Release/SmtpStub.exe") + "\" \"" + Caixa + "\" 587") { UseShellExecute = false });
            // Polls by opening a TCP connection every 100 ms and closes the first one accepted at
            // once. More than about 200 failures (some 20 s), or a stub that has already exited,
            // ends in an exception.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", 587)) break; }
                catch (SocketException) { if (i > 200 || smtp.HasExited) throw new Exception("SMTP stand-in did not start"); Thread.Sleep(100); }
            }
        }

        // A watcher shell keeps the display up while this process lives (the forms' X connection lasts as long).
        static void Xvfb()
        {
            // Display numbers start at 90 and skip any that has an X socket or a lock file; with
            // :90 and :91 taken, it picks :92.
            int n = 90;
            while (File.Exists("/tmp/.X11-unix/X" + n) || File.Exists("/tmp/.X" + n + "-lock")) n++;
            // Output is discarded and stdin closed, so the background shell holds none of this
            // process's pipes. Every second the loop checks with kill -0 that both this test
            // process and Xvfb still exist, and it kills Xvfb once either is gone.
            string sh = "exec >/dev/null 2>&1 </dev/null; Xvfb :" + n + " -screen 0 1024x768x24 -nolisten tcp & x=$!; " +
                "while kill -0 " + Process.GetCurrentProcess().Id + " && kill -0 $x; do sleep 1; done; kill $x";
            Process.Start(new ProcessStartInfo("bash", "-c '" + sh + "'") { UseShellExecute = false });
            // Waits up to about 10 s for Xvfb's socket file before exporting DISPLAY, so forms
            // created afterwards find a listening server.
            for (int i = 0; !File.Exists("/tmp/.X11-unix/X" + n); i++)
            {
                if (i > 100) throw new Exception("Xvfb did not start");
                Thread.Sleep(100);
            }
            Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
        }

        /// <summary>
        /// Reads every .eml in file-name order. The tests take the tail with Skip after an earlier
        /// count, which relies on new files sorting after the earlier ones.
        /// </summary>
        public string[] Mensagens()
        {
            return Directory.GetFiles(Caixa, "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        public void Dispose()
        {
            // Kill and delete failures are swallowed, so a stub that has already exited or a busy
            // folder does not fail the run.
            try { smtp.Kill(); smtp.WaitForExit(5000); } catch { }
            try { Directory.Delete(Caixa, true); } catch { }
        }
    }

    // The e-mail alert, the setup dialog's test mail and Ping, through the forms' own handlers.
    [Collection("alvoFen")]
    public class MailAlertTests : IClassFixture<SmtpStandIn>
    {
        private readonly SmtpStandIn smtp;

        public MailAlertTests(SmtpStandIn smtp)
        {
            this.smtp = smtp;
        }

        /// <summary>
        /// Two clocks whose last reception is 121 minutes away. Only the one in STATUS_REATIVAR may
        /// be reported, and two ticks must still produce a single mail.
        /// </summary>
        [Fact]
        public void A_clock_left_without_communication_sends_one_alert_to_EmailTo_with_EmailCc_in_copy()
        {
            Banco.IniInstancia = "Filial";
            Banco.IniEmailTo = "rh@empresa.example";
            Banco.IniEmailCc = "ti@empresa.example";
            // Last reception 121 minutes back. On a machine up for less than that the tick would be negative, which
            // the rule reads as "nothing received yet"; DifMinutos measures |difference|, so then it lies ahead.
            const int atraso = 121 * 60 * 1000;
            int t = Environment.TickCount;
            // With TickCount 10,000,000 this gives 2,740,000, which is 7,260,000 ms earlier; with
            // TickCount 5,000,000 it gives 12,260,000 instead.
            int rx = t > atraso ? t - atraso : t + atraso;
            var caido = new PollingControlID { Status = Polling.STATUS_REATIVAR, MyBloq = new Bloq { IdBloq = 7, Descricao = "Portaria", Ip = "127.0.0.1" }, MyLog = new Log(7), UltTickRX = rx };
            var ativo = new PollingControlID { Status = Polling.STATUS_ATIVADO, MyBloq = new Bloq { IdBloq = 8, Descricao = "Fabrica", Ip = "127.0.0.1" }, MyLog = new Log(8), UltTickRX = rx };
            // Filling Comunicacao's private static list directly lets the tick see these clocks
            // without any device traffic; the finally block empties it again.
            var pollings = (List<Polling>)typeof(Comunicacao).GetField("pollings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Mails from earlier tests stay in the shared mailbox, hence the count taken before
            // acting.
            int antes = smtp.Mensagens().Length;
            using (FrmMain frm = new FrmMain())
            {
                try
                {
                    pollings.Add(caido);
                    pollings.Add(ativo);
                    // The tick runs with communication marked active; the finally block puts the
                    // status back to Desativada.
                    Comunicacao.Status = comunStatusEnum.Ativa;
                    // The form's timer method is invoked directly and awaited synchronously,
                    // twice; the second run must not send a repeat alert.
                    MethodInfo tick = typeof(FrmMain).GetMethod("CarregarBloqStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance);
                    ((Task<bool>)tick.Invoke(frm, null)).GetAwaiter().GetResult();
                    ((Task<bool>)tick.Invoke(frm, null)).GetAwaiter().GetResult();
                }
                finally
                {
                    pollings.Clear();
                    Comunicacao.Status = comunStatusEnum.Desativada;
                    // Rereads the ini file, so the instance and addresses set above are replaced
                    // by the saved values for the tests that follow.
                    Banco.GetArquivoIni();
                }
            }
            string[] novas = smtp.Mensagens().Skip(antes).ToArray();
            Assert.Single(novas);
            // Both addresses appear as envelope recipients, the To address first and then the Cc.
            Assert.Contains("X-Envelope-To: rh@empresa.example, ti@empresa.example\r\n", novas[0]);
            Assert.Contains("\r\nTo: \"rh@empresa.example\" <rh@empresa.example>\r\n", novas[0]);
            Assert.Contains("\r\nCc: \"ti@empresa.example\" <ti@empresa.example>\r\n", novas[0]);
            Assert.Equal("Filial: REP sem comunicação", Cabecalho(novas[0], "Subject"));
            // The body starts after the first blank line and is base64 of UTF-8 text. Only 7 -
            // Portaria is listed, so clock 8, though just as stale, is left out because of its
            // status.
            string corpo = Encoding.UTF8.GetString(Convert.FromBase64String(novas[0].Substring(novas[0].IndexOf("\r\n\r\n") + 4)));
            Assert.Equal("REP sem comunicação\r\n-------------------\r\n\r\n7 - Portaria\r\n", corpo);
        }

        /// <summary>
        /// destino@empresa is refused with a message box and no mail is sent. The address with a
        /// leading space is accepted, and the envelope shows it without the space.
        /// </summary>
        [Fact]
        public void The_test_mail_goes_to_the_typed_address_and_an_invalid_one_is_refused_before_sending()
        {
            int antes = smtp.Mensagens().Length;
            using (FrmCFGIni frm = new FrmCFGIni())
            {
                TextBox email = Campo<TextBox>(frm, "txtEmail"), copia = Campo<TextBox>(frm, "txtCopia");
                email.Text = "destino@empresa";
                Assert.Equal("Email inválido!", Clicar(frm));
                // The refusal comes before any SMTP exchange, so the mailbox count is unchanged.
                Assert.Equal(antes, smtp.Mensagens().Length);

                email.Text = " destino@empresa.example";
                copia.Text = "copia@empresa.example";
                Assert.Equal("Email enviado com sucesso!", Clicar(frm));
            }
            string[] novas = smtp.Mensagens().Skip(antes).ToArray();
            Assert.Single(novas);
            Assert.Contains("X-Envelope-To: destino@empresa.example, copia@empresa.example\r\n", novas[0]);
            Assert.Equal("Comunicação REP", Cabecalho(novas[0], "Subject"));
        }

        [Fact]
        public void Ping_on_the_detail_panel_pings_the_clock_address()
        {
            using (FrmMain frm = new FrmMain())
            {
                // The address goes into the private field the handler reads, then the menu handler
                // runs with a null sender.
                typeof(FrmMain).GetField("ipBloqDet", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(frm, "127.0.0.1");
                typeof(FrmMain).GetMethod("MnuPingClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(frm, new object[] { null, EventArgs.Empty });
            }
            // cmd.exe hands over to ping, which keeps running (Windows' -t) until stopped.
            string eu = Process.GetCurrentProcess().Id.ToString();
            Process ping = null;
            for (int i = 0; ping == null && i < 50; i++, Thread.Sleep(100))
                ping = Process.GetProcesses().FirstOrDefault(p => Ler(p.Id, "cmdline") == "ping\0127.0.0.1\0" && Pai(p.Id) == eu);
            Assert.NotNull(ping);
            try
            {
                // After 1.5 s the ping must still be running; the kill in finally stops it even
                // when the assert fails.
                Thread.Sleep(1500);
                Assert.False(ping.HasExited);
            }
            finally { ping.Kill(); }
        }

        // Clicks the test-mail button and answers the message box it shows, returning the box's text.
        static string Clicar(FrmCFGIni frm)
        {
            // A WinForms timer still ticks on the UI thread while the handler's modal message box
            // runs its own loop. Each tick finds Mono's message box form, copies its private text
            // and closes it, which lets the handler return; texto stays null if no box appeared.
            string texto = null;
            using (var t = new System.Windows.Forms.Timer { Interval = 50 })
            {
                t.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f.GetType().Name == "MessageBoxForm")
                        {
                            texto = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                            f.Close();
                        }
                };
                t.Start();
                // Invoked synchronously; it returns only after the timer has closed the box.
                typeof(FrmCFGIni).GetMethod("btnTestMail_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(frm, new object[] { null, EventArgs.Empty });
            }
            return texto;
        }

        /// <summary>
        /// Reads a private instance field by name and casts it; an unknown name makes GetField
        /// return null, and GetValue then throws.
        /// </summary>
        static T Campo<T>(object o, string nome)
        {
            return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static string Pai(int pid)
        {
            // /proc/<pid>/stat holds the pid, the name in parentheses, the state and then the
            // parent pid. The name may contain spaces or parentheses, so parsing starts two
            // characters after the last ')'. For "812 (ping) S 640 ..." that leaves "S 640 ...",
            // whose second field, 640, is the parent; an unreadable stat gives an empty string.
            string stat = Ler(pid, "stat");
            return stat.Length > 0 ? stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] : "";
        }

        static string Ler(int pid, string arquivo)
        {
            // A process can exit between the listing and the read, so any failure yields an empty
            // string instead of an exception.
            try { return File.ReadAllText("/proc/" + pid + "/" + arquivo); }
            catch { return ""; }
        }

        // A header as the mail client wrote it, with RFC 2047 encoded words (Q or B) decoded.
        static string Cabecalho(string msg, string nome)
        {
            // Captures the header value together with any folded continuation lines that begin
            // with a space or tab. The leading \r\n keeps a match from starting mid-line, and a
            // missing header gives an empty string.
            string v = Regex.Match(msg, "\r\n" + nome + ": (.*(\r\n[ \t].*)*)").Groups[1].Value;
            // Unfolds the value by dropping CRLFs, then replaces each encoded word together with
            // the whitespace after it, so adjacent encoded words join without a space;
            // =?utf-8?Q?comunica=C3=A7=C3=A3o?= becomes comunicação.
            return Regex.Replace(v.Replace("\r\n", ""), @"=\?([^?]+)\?([QqBb])\?([^?]*)\?=\s*", m =>
            {
                Encoding enc = Encoding.GetEncoding(m.Groups[1].Value);
                if (m.Groups[2].Value.ToUpper() == "B") return enc.GetString(Convert.FromBase64String(m.Groups[3].Value));
                // In Q encoding _ stands for a space and =XX for one byte. Each resulting char is
                // cast to a byte, and the bytes are then read with the named charset.
                byte[] b = Regex.Replace(m.Groups[3].Value.Replace('_', ' '), "=([0-9A-Fa-f]{2})",
                    h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString()).Select(c => (byte)c).ToArray();
                return enc.GetString(b);
            });
        }
    }
}
