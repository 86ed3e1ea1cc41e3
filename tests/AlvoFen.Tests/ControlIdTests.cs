/*
 * Runs a model-22 clock end to end and then checks the helpers it relies on. The end-to-end tests
 * write the clock's memory file, register the clock and its people in the database, and activate
 * communication. They then either call PollingControlID's non-public steps by reflection or leave
 * its own loop running, and check tbAFDR3, tbCMDBloq, the MOVIM file and the memory file. The
 * constructor runs before every test and recreates company 70. Each test uses its own clock ids
 * (71 to 78) and person ids, so rows from different tests do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace alvoFen
{
    // A Control iD clock (model 22) through Comunicacao and PollingControlID against the RepCid stand-in,
    // then the rules it rests on. PollingControlID's steps are taken in the order its loop takes them.
    [Collection("alvoFen")]
    public class ControlIdTests : IDisposable
    {
        private const string Pis = "012345670001";
        /// <summary>
        /// A fixed 120-byte template (bytes 0 to 119, Base64-encoded). It serves as a stored
        /// fingerprint and as the expected user-line suffix in the memory file.
        /// </summary>
        private static readonly string T = Convert.ToBase64String(Enumerable.Range(0, 120).Select(i => (byte)i).ToArray());
        private readonly SqlStandIn db;

        public ControlIdTests(SqlStandIn db)
        {
            this.db = db;
            // Points clock memory lookups at the fixture folder, where Relogio writes
            // 127.0.0.1.rep.
            Environment.SetEnvironmentVariable("REPCID_DIR", db.Pasta);
            // The delete comes first because the constructor runs for every test, and a second
            // insert of company 70 would duplicate it.
            Banco.SQLExecuteAsync("DELETE FROM tbEmpresas WHERE id_empresa = 70").Wait();
            Banco.SQLExecuteAsync("INSERT INTO tbEmpresas (id_empresa, descricao, endereco, cnpj, cei) VALUES (70, 'EMPRESA CID', 'RUA B', '12.345.678/0001-70', '')").Wait();
        }

        public void Dispose()
        {
            Comunicacao.Status = Comunicacao.STATUS_DESATIVADA;
        }

        private static string Serie(int id)
        {
            // Serie(71) gives "00004000000000071", which is used both as rep_serie and as the
            // serial in the memory file.
            return "000040000000000" + id;
        }

        // Puts a model-22 clock in tbBloq on port 3000 with program 1 (the iDX model, whose address has no port; the
        // iDAccess one would look for 127.0.0.1:3000.rep) and writes its memory; returns the memory file.
        private async Task<string> Relogio(int id, params string[] linhas)
        {
            string arq = Path.Combine(db.Pasta, "127.0.0.1.rep");
            // The serial, model and employer lines always come first, followed by the test's own
            // afd= and user= lines.
            File.WriteAllLines(arq, new[] { "serial=" + Serie(id), "modelo=iDX", "empregador=1|12345678000170|000000000000|EMPRESA CID|RUA B|" }.Concat(linhas));
            await Banco.SQLExecuteAsync("DELETE FROM tbBloq WHERE id_bloq = " + id);
            // ult_nsr starts at 000000000, so a punch with NSR 000000001 counts as new. The job
            // test expects ult_nsr to be 000000001 afterwards.
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_gbloq, id_modelo, ip, portaip, descricao, rep_serie, id_empresa, st_bloq, program, ult_nsr) VALUES (" +
                id + ", " + id + ", 22, '127.0.0.1', 3000, 'CID', '" + Serie(id) + "', 70, 0, '1', '000000000')");
            return arq;
        }

        // Activation as FrmMain asks for it: Comunicacao builds the polling and starts its loop, which reads the
        // model and the address. Unless asked to keep it, the loop is then stopped and the test takes the steps itself.
        private static async Task<PollingControlID> Ativar(int id, bool manterLoop = false)
        {
            Banco.IniComunicaBloqs = id.ToString();
            Assert.True(await Comunicacao.AtivarComunicacaoAsync());
            // Reads the private static pollings list. Single() also asserts that exactly one
            // polling was built for the one clock named in IniComunicaBloqs.
            var p = (PollingControlID)((List<Polling>)typeof(Comunicacao).GetField("pollings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Single();
            if (manterLoop) return p;
            // The loop is asked to stop, and the helper waits until the polling reports itself
            // deactivated and then a short while longer. Status is then set back to activated so
            // the steps called by hand can run.
            Comunicacao.Status = Comunicacao.STATUS_DESATIVANDO;
            while (p.Status != Polling.STATUS_DESATIVADO) await Task.Delay(50);
            await Task.Delay(300);
            Comunicacao.Status = Comunicacao.STATUS_ATIVADA;
            Assert.True(await Passo(p, "RepCID_AtivarConexaoAsync"));
            p.Status = Polling.STATUS_ATIVADO;
            return p;
        }

        private static object Chamar(object o, string metodo, params object[] args)
        {
            // Walks up the base types, because a non-public instance lookup on the derived type
            // does not find private methods declared on a base class.
            for (Type t = o.GetType(); ; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance);
                if (m != null) return m.Invoke(o, args);
            }
        }

        private static Task<bool> Passo(PollingControlID p, string metodo, params object[] args)
        {
            return (Task<bool>)Chamar(p, metodo, args);
        }

        // A command's status and message as written back.
        private static async Task<string> Estado(int id)
        {
            MyDataTable tb = await Banco.SQLSelectAsync("SELECT status, msgret FROM tbCMDBloq WHERE id_bloq = " + id);
            // For example, "3|Comando vencido" for an expired command, or "2|" for one done
            // without a message.
            return tb.GetInt("status") + "|" + tb.GetStr("msgret");
        }

        [Fact]
        public async Task Job_punch_reaches_tbAFDR3_and_MOVIM_and_an_allowed_person_reaches_the_clock()
        {
            // The afd record holds NSR 000000001, type 3, date 01122026 and time 0800, which MOVIM
            // must show as 01/12/2026 08:00:00. SAIU is already in memory and is inactive, so it
            // must be removed.
            string arq = await Relogio(71, "afd=0000000013011220260800" + Pis, "user=12345670009|SAIU|7102|0||0|0|0|");
            // The g_bloq value '071*' places both people in group 71, the id_gbloq given to clock
            // 71.
            await Banco.SQLExecuteAsync("INSERT INTO tbPass (id_pass, nome, senha, cracha, inativo, g_bloq) VALUES (7101, 'ANA SOUZA', 0, 5001, 0, '071*'), (7102, 'SAIU', 0, 0, 1, '071*')");
            await Banco.SQLExecuteAsync("INSERT INTO tbFunc (id_pass, doc_pis, nivel, regime) VALUES (7101, '" + Pis + "', 0, 0), (7102, '012345670009', 0, 0)");
            // The stored template carries the #CIDRP# prefix, but the memory file is expected to
            // hold T without it.
            await Banco.SQLExecuteAsync("INSERT INTO tbDigitais (id_pass, formato, ordem, digital, digital_ex) VALUES (7101, 5, 1, '#CIDRP#" + T + "', '')");

            PollingControlID p = await Ativar(71);
            Assert.True(await Passo(p, "RepCID_PedirStatusCompletoAsync"));
            Assert.Equal(Polling.STATUS_ATIVADO, p.Status);
            await Passo(p, "ComandoPendenteAsync");
            Assert.True(await Passo(p, "RepCID_CapturarMarcacoesAsync"));
            for (int i = 0; i < 6; i++) await Passo(p, "ProcessarPassoListaAsync");

            string r3 = "FROM tbAFDR3 WHERE rep = '" + Serie(71) + "' AND r301 = '000000001'";
            Assert.Equal("7101", await Banco.SQLGetStrAsync("SELECT id_pass " + r3));
            Assert.Equal("22", await Banco.SQLGetStrAsync("SELECT id_modelo " + r3));
            Assert.Equal("000000001", await Banco.SQLGetStrAsync("SELECT ult_nsr FROM tbBloq WHERE id_bloq = 71"));
            Assert.Contains(Serie(71) + "0000000013" + Pis + "01/12/2026 08:00:00", File.ReadAllText(Directory.GetFiles("MOVIM", "*_071.txt").Single()));
            string[] mem = File.ReadAllLines(arq);
            // The user line carries the PIS without its leading zero, 12345670001.
            Assert.Contains("user=12345670001|ANA SOUZA|7101|0||0|0|0|" + T, mem);
            Assert.DoesNotContain(mem, l => l.Contains("SAIU"));
        }

        [Fact]
        public async Task Commands_are_carried_out_and_answered()
        {
            string arq = await Relogio(76, "user=12345670011|LEO|7601|0||0|0|0|" + T);
            await Banco.SQLExecuteAsync("DELETE FROM tbBloq WHERE id_bloq = 77");
            // A second model-22 clock. Fingerprints read from clock 76 must be queued for it but
            // not for clock 76 itself.
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_modelo, ip) VALUES (77, 22, '127.0.0.1')");
            await Banco.SQLExecuteAsync("INSERT INTO tbPass (id_pass, nome, cracha, inativo, g_bloq) VALUES (7601, 'LEO', 0, 0, '076*'), (7602, 'SEM NADA', 0, 0, '076*')");
            await Banco.SQLExecuteAsync("INSERT INTO tbFunc (id_pass, doc_pis, nivel, regime) VALUES (7601, '012345670011', 0, 0), (7602, '012345670012', 0, 0)");
            PollingControlID p = await Ativar(76);
            // Fingerprints enrolled on the clock come back and are queued for the other Control iD clocks; a person
            // with neither badge nor fingerprints is not sent; an unknown command is refused.
            foreach (var c in new[] { Tuple.Create(41, 0, "2", ""), Tuple.Create(23, 7602, "3", "Sem crachá e sem biometria!"), Tuple.Create(99, 0, "3", "Comando desconhecido") })
            {
                // Clearing the table each round leaves only one pending command for the step to
                // pick up.
                await Banco.SQLExecuteAsync("DELETE FROM tbCMDBloq WHERE id_bloq = 76");
                await Banco.SQLExecuteAsync("INSERT INTO tbCMDBloq (id_bloq, comando, data, status, param1) VALUES (76, " + c.Item1 + ", getdate(), 0, " + c.Item2 + ")");
                await Passo(p, "ComandoPendenteAsync");
                Assert.Equal(c.Item3 + "|" + c.Item4, await Estado(76));
            }
            Assert.Equal(T, await Banco.SQLGetStrAsync("SELECT digital FROM tbDigitais WHERE id_pass = 7601 AND formato = 5 AND ordem = 1"));
            Assert.Equal("1", await Banco.SQLGetStrAsync("SELECT count(0) FROM tbIncDigi WHERE id_pass = 7601 AND id_bloq = 77"));
            Assert.Equal("0", await Banco.SQLGetStrAsync("SELECT count(0) FROM tbIncDigi WHERE id_pass = 7601 AND id_bloq = 76"));
            Assert.DoesNotContain("SEM NADA", File.ReadAllText(arq));
        }

        [Fact]
        public async Task A_clock_without_employer_gets_command_21_then_its_punch_reaches_tbAFDR3()
        {
            string arq = await Relogio(78, "afd=0000000013011220260800" + Pis);
            // Without the employer line the clock reports no employer, and the command 21 queued
            // next writes it back.
            File.WriteAllLines(arq, File.ReadAllLines(arq).Where(l => !l.StartsWith("empregador=")));
            await Banco.SQLExecuteAsync("DELETE FROM tbCMDBloq WHERE id_bloq = 78");
            await Banco.SQLExecuteAsync("INSERT INTO tbCMDBloq (id_bloq, comando, data, status) VALUES (78, 21, getdate(), 0)");
            // The program's own loop: activation, status ("Sem empregador!"), command 21, status once more, punches.
            PollingControlID p = await Ativar(78, true);
            string r3 = "SELECT count(0) FROM tbAFDR3 WHERE rep = '" + Serie(78) + "' AND r301 = '000000001'";
            // Polls for up to 160 × 250 ms, about 40 seconds, until the punch row shows up.
            for (int i = 0; i < 160 && await Banco.SQLGetStrAsync(r3) == "0"; i++) await Task.Delay(250);
            Comunicacao.Status = Comunicacao.STATUS_DESATIVANDO;
            while (p.Status != Polling.STATUS_DESATIVADO) await Task.Delay(50);
            Assert.Equal("2|", await Estado(78));
            Assert.Equal("1", await Banco.SQLGetStrAsync(r3));
            Assert.Contains("empregador=1|12345678000170|", File.ReadAllText(arq));
        }

        [Fact]
        public void AFD_date_and_time_fields_give_the_punch_time()
        {
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), AFD.AfdDataHora("01122026", "0800"));
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 30), AFD.AfdDataHora("01122026", "080030"));
            // The time "00" gives midnight.
            Assert.Equal(new DateTime(2026, 12, 1), AFD.AfdDataHora("01122026", "00"));
            // A date or time out of range gives today at midnight.
            Assert.Equal(DateTime.Now.Date, AFD.AfdDataHora("31112026", "0800"));
            Assert.Equal(DateTime.Now.Date, AFD.AfdDataHora("01122026", "2500"));
        }

        [Fact]
        public async Task Punch_checksum_digests_the_afd_the_clock_and_the_record()
        {
            var afd = new AFD(72, Bloq.MODELO_CIDREP, 70, "12345678000170", Serie(72));
            // The AFD id is set by hand because the checksum digests it along with the clock and
            // the record.
            typeof(AFD).GetField("idAFD", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(afd, 5L);
            Assert.Equal("3014", Chamar(afd, "ContaHex", "1A"));
            DateTime marc = new DateTime(2026, 12, 1, 8, 0, 0);
            Assert.True(await afd.SetAFDR3Async(new MyConnection(), new Log(72), marc.Date, marc, "000000007", Pis));
            Assert.Equal("278D03AA2187403", await Banco.SQLGetStrAsync("SELECT cksum FROM tbAFDR3 WHERE rep = '" + Serie(72) + "' AND r301 = '000000007'"));
        }

        [Fact]
        public void Badge_format_and_check_digit()
        {
            var p = new PollingControlID();
            Func<string, string> mod11 = s => (string)Chamar(p, "CalcularMod11", s);
            Func<string, string, string> formatar = (f, c) => (string)Chamar(p, "FormatarCracha", f, c);
            Assert.Equal("6", mod11("123"));
            Assert.Equal("0", mod11("6"));   // remainder 1
            Assert.Equal("0", mod11(""));
            Assert.Equal("01236", formatar("IIIIC", "123"));
            Assert.Equal("000000000123", formatar("", "123"));
            Assert.Equal("01.23", formatar("II.II", "123"));
            Assert.Equal("000000000005001", formatar("IIIIIIIIIIIIIII", "5001"));
        }

        [Fact]
        public async Task Group_filter_takes_the_group_vip_and_transfers_and_leaves_out_who_may_not_pass()
        {
            string hoje = DateTime.Now.ToString("yyyy-MM-dd");
            await Banco.SQLExecuteAsync("DELETE FROM tbBloq WHERE id_bloq = 74");
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_gbloq, id_modelo) VALUES (74, 74, 22)");
            // The transfer runs today only and moves person 7302's group 74 to clock 74. Clock
            // 74's group is 74, and the test expects that person in clock 73's list.
            await Banco.SQLExecuteAsync("INSERT INTO tbTransfBloq (id_transf, id_bloq, data_ini, data_fim) VALUES (73, 74, '" + hoje + "', '" + hoje + "')");
            await Banco.SQLExecuteAsync("INSERT INTO tbPass (id_pass, nome, inativo, vip, g_bloq) VALUES (7301, 'GRUPO', 0, 0, '001*073*'), " +
                "(7302, 'TRANSF', 0, 0, '074*'), (7303, 'VIP', 0, 1, ''), (7304, 'INATIVO', 1, 0, '073*'), (7305, 'DEMITIDO', 0, 0, '073*'), " +
                "(7306, 'SEM PIS', 0, 0, '073*'), (7307, 'OUTRO', 0, 0, '075*')");
            await Banco.SQLExecuteAsync("INSERT INTO tbFunc (id_pass, doc_pis, regime, dtdemissao) VALUES (7301, '012345673001', 0, NULL), " +
                "(7302, '012345673002', 0, NULL), (7303, '012345673003', 0, NULL), (7304, '012345673004', 0, NULL), " +
                "(7305, '012345673005', 0, '2020-01-01'), (7306, '123', 0, NULL), (7307, '012345673007', 0, NULL)");
            var p = new PollingControlID { MyBloq = new Bloq { IdBloq = 73, IdGBloq = 73 } };
            var conn = new MyConnection();
            // The method returns SQL text, which is then run to list the ids.
            MyDataTable tb = await conn.SQLSelectAsync(await (Task<string>)Chamar(p, "SelectFuncionariosHabilitadosAsync", conn, true));
            var ids = new List<long>();
            while (tb.Read()) ids.Add(tb.Get64Int("id_pass"));
            // Only ids 7301 to 7399 are compared, so rows left by other tests are ignored.
            // Inactive, dismissed, short-PIS and other-group people are left out.
            Assert.Equal(new long[] { 7301, 7302, 7303 }, ids.Where(i => i > 7300 && i < 7400).OrderBy(i => i));
        }

        [Fact]
        public async Task A_command_older_than_two_minutes_expires()
        {
            await Banco.SQLExecuteAsync("DELETE FROM tbCMDBloq WHERE id_bloq = 75");
            // A command 130 seconds old is older than two minutes and expires. After resetting to
            // status 0, a command 100 seconds old is still returned.
            await Banco.SQLExecuteAsync("INSERT INTO tbCMDBloq (id_bloq, comando, data, status) VALUES (75, 1, '" + DateTime.Now.AddSeconds(-130).ToString("yyyy-MM-dd HH:mm:ss") + "', 0)");
            Assert.Null(await BloqCMD.ComandoPendenteAsync(75));
            Assert.Equal("3|Comando vencido", await Estado(75));
            await Banco.SQLExecuteAsync("UPDATE tbCMDBloq SET status = 0, data = '" + DateTime.Now.AddSeconds(-100).ToString("yyyy-MM-dd HH:mm:ss") + "' WHERE id_bloq = 75");
            Assert.Equal(1, (await BloqCMD.ComandoPendenteAsync(75)).Comando);
        }

        [Fact]
        public void Mail_alert_after_two_hours_without_reception_once_a_day()
        {
            // One minute in milliseconds.
            int minutos = 60 * 1000;
            var p = new PollingControlID { Status = Polling.STATUS_REATIVAR };
            Assert.False(p.AlertarQuedaComunicacao());   // no reception yet: the count starts now
            // The first call with no reception only starts the count by setting UltTickRX.
            Assert.NotEqual(0, p.UltTickRX);
            // Tick differences are absolute (TickCount wraps), so a tick ahead serves on a machine up for less than two hours.
            p.UltTickRX = Environment.TickCount + 119 * minutos;
            Assert.False(p.AlertarQuedaComunicacao());
            p.UltTickRX = Environment.TickCount + 121 * minutos;
            Assert.True(p.AlertarQuedaComunicacao());
            // A second alert on the same day is not given.
            Assert.False(p.AlertarQuedaComunicacao());
            // An active polling gets no alert, even 121 minutes past its last reception.
            var ativo = new PollingControlID { Status = Polling.STATUS_ATIVADO, UltTickRX = Environment.TickCount + 121 * minutos };
            Assert.False(ativo.AlertarQuedaComunicacao());
        }
    }
}
