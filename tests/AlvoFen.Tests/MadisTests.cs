using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using alvoFen.Controller;
using org.pelravio.dmplight.watchComm.api;
using Xunit;

namespace alvoFen
{
    // MADIS / PrintPoint clocks through Comunicacao, PollingMADIS and WatchComm against the PrintPoint
    // stand-in, then the rules it rests on. PollingMADIS's steps are taken in the order its loop takes them.
    [Collection("alvoFen")]
    public class MadisTests : IDisposable
    {
        /// <summary>
        /// Twelve digits, used both as the employee key in the clock file and as tbFunc.doc_pis.
        /// </summary>
        private const string Pis = "012345678901";
        /// <summary>
        /// Each string is 400 hex characters (200 bytes), and the two differ, so the order of
        /// fingers can be seen in the clock file.
        /// </summary>
        private static readonly string T0 = string.Concat(Enumerable.Repeat("12", 200)), T1 = string.Concat(Enumerable.Repeat("34", 200));
        private readonly SqlStandIn db;
        private readonly List<Process> relogios = new List<Process>();

        /// <summary>
        /// xUnit injects the shared fixture and runs this constructor before each test. Company 80
        /// is deleted and reinserted so every test sees the same row, and its two dates are the DST
        /// period later expected as "18/10/2026 a 21/02/2027".
        /// </summary>
        public MadisTests(SqlStandIn db)
        {
            this.db = db;
            Banco.SQLExecuteAsync("DELETE FROM tbEmpresas WHERE id_empresa = 80").Wait();
            Banco.SQLExecuteAsync("INSERT INTO tbEmpresas (id_empresa, descricao, cnpj, cei, hverao_ini, hverao_fim) VALUES " +
                "(80, 'EMPRESA', '12.345.678/0001-99', '', '2026-10-18', '2027-02-21')").Wait();
        }

        public void Dispose()
        {
            Comunicacao.Status = Comunicacao.STATUS_DESATIVADA;
            foreach (Process p in relogios)
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }

        private static string Serie(int id)
        {
            // For example, Serie(81) is "00004004330000081", which is 15 fixed digits followed by
            // the id.
            return "000040043300000" + id;
        }

        // Starts the clock stand-in on a free port with these lines in its memory (its CHAVE file goes to the
        // working folder) and puts it in tbBloq with the model given; returns its data file.
        private async Task<string> Relogio(int id, int modelo, params string[] linhas)
        {
            string arq = Path.Combine(db.Pasta, "relogio" + id + ".tsv");
            // The employer line's digits match company 80's CNPJ without punctuation. The test's
            // own lines follow these two lines.
            File.WriteAllLines(arq, new[] { "serial\t" + Serie(id), "employer\t12345678000199\t000000000000\tEMPRESA" }.Concat(linhas));
            string raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/', '\\'));
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(raiz, "stubs/printpoint/bin/Release/PrintPointClock.exe") +
                "\" \"" + arq + "\" 0 \"" + db.Pasta + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            relogios.Add(p);
            string linha = p.StandardOutput.ReadLine();
            // Deleting first keeps a rerun with the same id from inserting a duplicate row.
            await Banco.SQLExecuteAsync("DELETE FROM tbBloq WHERE id_bloq = " + id);
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_gbloq, id_modelo, ip, portaip, descricao, rep_serie, rep_cpf, id_empresa, st_bloq) VALUES (" +
                id + ", 80, " + modelo + ", '127.0.0.1', " + linha.Substring(linha.LastIndexOf(':') + 1) + ", 'MADIS', '" + Serie(id) + "', '12345678901', 80, 0)");
            return arq;
        }

        // Activation as FrmMain asks for it: Comunicacao builds the polling and starts its loop, which reads the
        // model, the address and the CHAVE file. Unless asked to keep it, the loop is stopped and the test takes
        // the steps itself.
        private static async Task<PollingMADIS> Ativar(int id, bool manterLoop = false)
        {
            // Setting this to only the test's id means activation builds one polling, which Single
            // checks below.
            Banco.IniComunicaBloqs = id.ToString();
            Assert.True(await Comunicacao.AtivarComunicacaoAsync());
            // pollings is a private static field. Single throws if activation built zero pollings
            // or more than one.
            PollingMADIS p = (PollingMADIS)((List<Polling>)typeof(Comunicacao).GetField("pollings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Single();
            if (!manterLoop)
            {
                // Waits until the loop reports DESATIVADO, adds 300 ms, then switches back to
                // ATIVADA without restarting the loop. This leaves an idle polling for the test to
                // drive step by step.
                Comunicacao.Status = Comunicacao.STATUS_DESATIVANDO;
                while (p.Status != Polling.STATUS_DESATIVADO) await Task.Delay(50);
                await Task.Delay(300);
                Comunicacao.Status = Comunicacao.STATUS_ATIVADA;
            }
            return p;
        }

        private static object Chamar(PollingMADIS p, string metodo, params object[] args)
        {
            // Finds the private instance method by name. If a method throws before its first
            // await, the exception arrives wrapped in TargetInvocationException; later failures
            // end up in the returned task.
            return typeof(PollingMADIS).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(p, args);
        }

        private static Task<bool> Passo(PollingMADIS p, string metodo, params object[] args)
        {
            // The cast requires the step to return Task<bool>. Callers ignore the result of
            // ComandoPendenteAsync.
            return (Task<bool>)Chamar(p, metodo, args);
        }

        private static async Task Conectar(PollingMADIS p)
        {
            Assert.True(await Passo(p, "RepMD_AtivarConexaoAsync"));
            // With the loop stopped, the test sets the status itself, because the following steps
            // are expected to leave it at STATUS_ATIVADO.
            p.Status = Polling.STATUS_ATIVADO;
        }

        [Fact]
        public async Task Job_punch_reaches_tbAFDR3_people_and_fingerprints_go_to_the_clock_and_back()
        {
            // The clock starts with one punch (NSR 1 at 2026-12-01 08:00 for Pis), an employee
            // SAIU, and CARLA's fingerprint stored T1 first.
            string arq = await Relogio(81, 28, "punch\t1\t2026-12-01 08:00\t" + Pis, "employee\t012345678913\t000000\tSAIU",
                "fingerprint\t012345678903\t1\t2\t1\t0\t<8" + T1 + "<8" + T0);
            // 8101 is active with password 1234 and badge 5001, 8102 is inactive, and 8103 is
            // active.
            await Banco.SQLExecuteAsync("INSERT INTO tbPass (id_pass, nome, senha, cracha, inativo, g_bloq) VALUES (8101, 'ANA CONCEIÇÃO', 1234, 5001, 0, '080*'), (8102, 'SAIU', 0, 5002, 1, '080*'), (8103, 'CARLA', 0, 5003, 0, '080*')");
            await Banco.SQLExecuteAsync("INSERT INTO tbFunc (id_pass, doc_pis, nivel, regime) VALUES (8101, '" + Pis + "', 0, 0), (8102, '012345678913', 0, 0), (8103, '012345678903', 2, 0)");
            await Banco.SQLExecuteAsync("INSERT INTO tbDigitais (id_pass, formato, ordem, digital, digital_ex) VALUES (8101, 0, 1, '#MDDIG#" + T0 + "', ''), (8101, 0, 2, '#MDDIG#" + T1 + "', '')");
            await Banco.SQLExecuteAsync("INSERT INTO tbIncDigi (id_pass, id_bloq) VALUES (8101, 81), (8103, 81)");
            // 8102 is listed here, and afterwards its PIS must be gone from the clock memory.
            await Banco.SQLExecuteAsync("INSERT INTO tbEnvDigi (id_bloq, id_pass) VALUES (81, 8102)");

            PollingMADIS p = await Ativar(81);
            await Conectar(p);
            Assert.True(await Passo(p, "RepMD_PedirStatusCompletoAsync"));
            Assert.Equal(Polling.STATUS_ATIVADO, p.Status);
            await Passo(p, "ComandoPendenteAsync");
            Assert.True(await Passo(p, "RepMD_CapturarMarcacoesAsync"));
            Assert.True(await Passo(p, "RepMD_ImportarDigitaisAsync", true));
            // The later renaming block shows one list step building the list and a following one
            // sending it, which is why this step is called twice.
            await Passo(p, "ProcessarPassoListaAsync");
            await Passo(p, "ProcessarPassoListaAsync");

            // r301 is the punch's NSR padded to nine digits.
            string r3 = "FROM tbAFDR3 WHERE rep = '" + Serie(81) + "' AND r301 = '000000001'";
            Assert.Equal("28", await Banco.SQLGetStrAsync("SELECT id_modelo " + r3));
            Assert.Equal("8101", await Banco.SQLGetStrAsync("SELECT id_pass " + r3));
            Assert.Equal("000000001", await Banco.SQLGetStrAsync("SELECT ult_nsr FROM tbBloq WHERE id_bloq = 81"));
            // The MOVIM file name ends with the clock id padded to three digits. Its line joins
            // the serial, NSR digits, PIS and a dd/MM/yyyy HH:mm:ss time.
            Assert.Contains(Serie(81) + "0000000013" + Pis + "01/12/2026 08:00:00", File.ReadAllText(Directory.GetFiles("MOVIM", "*_081.txt").Single()));
            // Code page 28591 is used so the accented name compares as it was written.
            string[] mem = File.ReadAllLines(arq, System.Text.Encoding.GetEncoding(28591));
            // Password 1234 is sent as "001234". CARLA's 0 becomes "000000".
            Assert.Contains("employee\t" + Pis + "\t001234\tANA CONCEIÇÃO", mem);
            // Badge 5001 is padded to 20 digits.
            Assert.Contains("credential\t00000000000000005001\t" + Pis + "\t0", mem);
            // ANA's tbDigitais rows lose their #MDDIG# prefix and go in ordem order, ordem 1 (T0)
            // then 2 (T1), each preceded by "<8".
            Assert.Contains("fingerprint\t" + Pis + "\t0\t1\t1\t1\t<8" + T0 + "<8" + T1, mem);
            Assert.DoesNotContain(mem, l => l.Contains("012345678913"));
            // CARLA enrolled at the clock and was queued: she goes back with her name, badge and master record.
            Assert.Contains("employee\t012345678903\t000000\tCARLA", mem);
            Assert.Contains("credential\t00000000000000005003\t012345678903\t0", mem);
            Assert.Contains("master\t012345678903\t00000000000000005003\t009999\t1111\t012345678901", mem);
            // The fingerprint enrolled at the clock comes back, each finger in the order after its own.
            Assert.Equal("#MDDIG#" + T0, await Banco.SQLGetStrAsync("SELECT digital FROM tbDigitais WHERE id_pass = 8103 AND formato = 0 AND ordem = 3"));

            // CARLA, renamed, is queued again behind a full batch of 100, and a fingerprint import runs between
            // building the list and sending it: she still goes, with her new name.
            await Banco.SQLExecuteAsync("UPDATE tbPass SET nome = 'CARLA LIMA' WHERE id_pass = 8103");
            // 100 rows dated now, for ids 9000 to 9099, come alongside CARLA's older row.
            await Banco.SQLExecuteAsync("INSERT INTO tbIncDigi (id_pass, id_bloq, data) VALUES (8103, 81, '2026-01-01'), " +
                string.Join(", ", Enumerable.Range(9000, 100).Select(i => "(" + i + ", 81, getdate())")));
            // Resetting the last full-list time to DateTime's default makes it as old as possible.
            typeof(PollingMADIS).GetField("mdUltDtListaTotal", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(p, new DateTime());
            await Passo(p, "ProcessarPassoListaAsync");
            await Passo(p, "ProcessarPassoListaAsync");
            // This import falls between the list step that builds the list and the one that sends
            // it.
            Assert.True(await Passo(p, "RepMD_ImportarDigitaisAsync", false));
            await Passo(p, "ProcessarPassoListaAsync");
            Assert.Contains("employee\t012345678903\t000000\tCARLA LIMA", File.ReadAllLines(arq, System.Text.Encoding.GetEncoding(28591)));
        }

        [Fact]
        public async Task Inmetro_clock_logs_in_with_the_CHAVE_file_and_stops_without_it()
        {
            await Relogio(83, 33);
            string chave = Path.Combine(db.Pasta, "CHAVE" + Serie(83) + ".txt");
            string[] linhas = File.ReadAllLines(chave);
            PollingMADIS p = await Ativar(83);
            Assert.True(await Passo(p, "RepMD_AtivarConexaoAsync"));

            // The first three lines are kept and the fourth is replaced. RepMD_LerChaveRSA rereads
            // the file so the next login uses the altered key.
            File.WriteAllLines(chave, new[] { linhas[0], linhas[1], linhas[2], "errada" });
            Chamar(p, "RepMD_LerChaveRSA");
            Assert.False(await Passo(p, "RepMD_AtivarConexaoAsync"));
            Assert.Equal("Login não autorizado(6)", p.UltErro);

            // Without the file the loop's activation gives its error and the clock stays stopped (status 5).
            File.Delete(chave);
            // Switching communication off lets the next activation start fresh. manterLoop is true
            // so the loop itself attempts activation.
            Comunicacao.Status = Comunicacao.STATUS_DESATIVADA;
            p = await Ativar(83, true);
            while (p.UltTickErro == 0) await Task.Delay(100);
            await Task.Delay(500);
            Assert.Equal("Chave RSA não encontrada!", p.UltErro);
            Assert.Equal(Polling.STATUS_DADOSINVALIDOS, p.Status);
            // The loop is stopped before the test ends so no polling outlives it.
            Comunicacao.Status = Comunicacao.STATUS_DESATIVANDO;
            while (p.Status != Polling.STATUS_DESATIVADO) await Task.Delay(50);
        }

        [Theory]
        [InlineData(84, 7, "<8")]
        [InlineData(85, 30, "00<8")]
        public async Task Fingerprints_go_with_length_prefixes_and_come_back_without_them(int id, int modelo, string prefixo)
        {
            string arq = await Relogio(id, modelo);
            PollingMADIS p = await Ativar(id);
            // The null sits inside an array so that it reaches the method as one argument rather
            // than as the params array itself.
            WatchComm rep = await (Task<WatchComm>)Chamar(p, "RepMD_AbrirConexaoAsync", new object[] { null });
            // Each stored template is its finger digit and the hex text; 200 bytes each here.
            Assert.True(await Passo(p, "RepMD_EnviarPISAsync", rep, 0L, Pis, "ANA", 5001L, "1234", 0, new List<string> { "0" + T0, "1" + T1 }, new MyConnection()));
            rep.CloseConnection();
            // The count field is 2 for model 30 and 1 for the others.
            Assert.Contains("\t0\t1\t" + (modelo == 30 ? 2 : 1) + "\t1\t" + prefixo + T0 + prefixo + T1, File.ReadAllText(arq));

            Assert.True(await Passo(p, "RepMD_ObterTemplatePessoasAsync", "", false));
            Pessoa pessoa = ((List<Pessoa>)typeof(PollingMADIS).GetField("mdPessoasRep", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p)).Single();
            // The templates read back equal the ones sent, with the length prefixes removed.
            Assert.Equal(new[] { "0" + T0, "1" + T1 }, pessoa.Templates);
        }

        [Theory]
        [InlineData(86, "INSTALLED", 1, "Bobina Ok!", 2)]
        [InlineData(87, "FEW", 2, "Pouco papel!", 7)]
        [InlineData(88, "NOT_INSTALLED", 3, "Sem papel!", 8)]
        public async Task Status_takes_dst_and_paper_as_Bloq_codes_and_records_them(int id, string papel, int bobina, string info, int valor)
        {
            await Relogio(id, 24, "paper\t" + papel, "dst\t2026-10-18\t2027-02-21");
            PollingMADIS p = await Ativar(id);
            await Conectar(p);
            Assert.True(await Passo(p, "RepMD_PedirStatusCompletoAsync"));
            // Paper INSTALLED, FEW and NOT_INSTALLED map to 1, 2 and 3.
            Assert.Equal(bobina, p.MyBloq.Bobina);
            // The clock's DST dates are formatted dd/MM/yyyy and joined with " a ".
            Assert.Equal("18/10/2026 a 21/02/2027", p.MyBloq.HorVerao);
            await Passo(p, "RepMD_VerStatusREPAsync");
            Assert.Equal(info, await Banco.SQLGetStrAsync("SELECT desc_valor FROM tbInfoBloq WHERE id_bloq = " + id + " AND descricao = 'Bobina'"));
            // The row with an empty descricao holds 2, 7 or 8, depending on the case.
            Assert.Equal(valor.ToString(), await Banco.SQLGetStrAsync("SELECT valor FROM tbInfoBloq WHERE id_bloq = " + id + " AND descricao = ''"));
        }

        [Fact]
        public async Task Commands_send_the_company_dst_and_the_server_time()
        {
            // The clock starts with an offset of -3600. After the commands it must be within 2 of
            // zero, that is, set to the server's time.
            string arq = await Relogio(89, 28, "timeoffset\t-3600");
            PollingMADIS p = await Ativar(89);
            await Conectar(p);
            // Each pair is a command code and its expected final status. Each command's row is
            // deleted and reinserted so only one row exists per run.
            foreach (int[] c in new[] { new[] { 25, 2 }, new[] { 22, 2 }, new[] { 99, 3 } })
            {
                await Banco.SQLExecuteAsync("DELETE FROM tbCMDBloq WHERE id_bloq = 89");
                await Banco.SQLExecuteAsync("INSERT INTO tbCMDBloq (id_bloq, comando, data, status) VALUES (89, " + c[0] + ", getdate(), 0)");
                await Passo(p, "ComandoPendenteAsync");
                Assert.Equal(c[1].ToString(), await Banco.SQLGetStrAsync("SELECT status FROM tbCMDBloq WHERE id_bloq = 89"));
            }
            string[] mem = File.ReadAllLines(arq);
            Assert.Contains("dst\t2026-10-18\t2027-02-21", mem);
            // Substring(11) skips "timeoffset" plus its tab. The value is parsed with the
            // invariant culture so the decimal separator does not depend on the machine.
            Assert.InRange(double.Parse(mem.Single(l => l.StartsWith("timeoffset")).Substring(11), System.Globalization.CultureInfo.InvariantCulture), -2, 2);
            Assert.Equal("18/10/2026 a 21/02/2027", p.MyBloq.HorVerao);

            // With the clock gone nothing is done, and each command says so.
            relogios.Single().Kill();
            relogios.Single().WaitForExit();
            // With the clock process gone, every one of these commands must end at status 3.
            foreach (int c in new[] { 22, 27, 30, 31, 32 })
            {
                await Banco.SQLExecuteAsync("DELETE FROM tbCMDBloq WHERE id_bloq = 89");
                await Banco.SQLExecuteAsync("INSERT INTO tbCMDBloq (id_bloq, comando, data, status) VALUES (89, " + c + ", getdate(), 0)");
                await Passo(p, "ComandoPendenteAsync");
                Assert.Equal("3", await Banco.SQLGetStrAsync("SELECT status FROM tbCMDBloq WHERE id_bloq = 89"));
            }
        }

        [Fact]
        public async Task Clock_errors_get_their_texts()
        {
            // The polling is built directly, without Comunicacao, because only the text conversion
            // and error handling are exercised.
            PollingMADIS p = new PollingMADIS { MyBloq = new Bloq(), MyLog = new Log(90) };
            Func<InvalidMessageType, object> texto = t => Chamar(p, "RepMD_ConverteEnumErroPrintPoint", t);
            Assert.Equal("A capacidade do módulo biométrico foi excedida.", texto(InvalidMessageType.MRP_MODULE_ERROR_CAPACITY_EM_UFS));
            Assert.Equal("O módulo biométrico retornou erro.", texto(InvalidMessageType.MRP_MODULE_ERROR_MEMORY));
            Assert.Equal("MICROSD - Falha na escrita", texto(InvalidMessageType.SD_CARD_REGISTRIES_PAGE_WRITE_ERROR));
            Assert.Equal("MICROSD - Falha na leitura", texto(InvalidMessageType.SD_CARD_REGISTRIES_PAGE_READ_ERROR));
            // A value outside the known ones falls back to the generic text carrying the number.
            Assert.Equal("WatchComm.dll Erro: 200", texto((InvalidMessageType)200));

            // The field and record the clock names follow the text; other exceptions keep their own message.
            await Passo(p, "RepMD_TratarErroAsync", new InvalidMessageException(InvalidMessageType.REP_INVALID_PARAMETERS, 2, 3), "5");
            Assert.Equal("Dados inválidos. Campo: 2 Parâmetro: 3(5)", p.UltErro);
            await Passo(p, "RepMD_TratarErroAsync", new InvalidMessageException(InvalidMessageType.LOGIN_NOT_AUTHORIZED, 0, 0), "");
            Assert.Equal("Login não autorizado", p.UltErro);
            await Passo(p, "RepMD_TratarErroAsync", new IOException("rede"), "2");
            Assert.Equal("WatchComm.dll Erro: rede(2)", p.UltErro);
        }
    }
}
