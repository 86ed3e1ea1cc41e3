/*
 * Each test runs one job the way the forms would, calling Banco, Pessoa and REP directly against
 * the shared fixture. The jobs are start-up, finding a person, saving a PIS, and enrolling two
 * fingers through the HTTP clock stub.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace evdeTix
{
    // One test per job, through Banco, Pessoa and REP as frmLogin and frmPrincipal join them.
    [Collection("evdeTix")]
    public class JobTests
    {
        private readonly StandIns s;
        public JobTests(StandIns s) { this.s = s; }

        [Fact]
        public void B1_StartReadsIdAndChecksOperator()
        {
            string atual = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(s.Pasta);
            // Reopens from the fixture folder so the ini is found, passing "6" as the start
            // argument that becomes idPassArgs.
            try { Banco.FecharConexao(); Banco.AbrirConexao(new[] { "6" }); }
            finally { Directory.SetCurrentDirectory(atual); }
            Assert.Equal(6, Banco.idPassArgs);
            Assert.True(frmLogin.ValidarOperador("oper", "certa"));
            Assert.False(frmLogin.ValidarOperador("oper", "errada"));
        }

        [Fact]
        public void B2_FindsByCpfAndById()
        {
            Pessoa p = new Pessoa();
            // A CPF with punctuation is found. The 11-digit PIS comes back padded to 12 digits,
            // and only the first template slot is set, matching the one seeded row with order 1.
            Assert.True(p.Pesquisar("111.444.777-35", ""));
            Assert.Equal(new object[] { 2, "JOAO PEREIRA", "026712345675", true, false },
                new object[] { p.getIdPass(), p.getNome(), p.getPis(), p.getTemDigi(0), p.getTemDigi(1) });
            Assert.True(p.Pesquisar(5));
            Assert.Equal(new object[] { "PAULO PRESTADOR", "71428793860", "T", "" },
                new object[] { p.getNome(), p.getCpf(), p.getTipoPass(), p.getPis() });
        }

        [Fact]
        public void B3_SavesPisRefusingInvalidAndTaken()
        {
            Pessoa p = new Pessoa();
            // Found through the second argument, which matches id_colab 106 of id_pass 6. The
            // results are 0 for a PIS whose check digit fails, 1 for the PIS held by active
            // id_pass 2, and 2 for a saved one, which reads back padded to 12 digits.
            Assert.True(p.Pesquisar("", "106"));
            Assert.Equal(0, p.GravarPIS("267.12345.67-4"));
            Assert.Equal(1, p.GravarPIS("267.12345.67-5"));
            Assert.Equal(2, p.GravarPIS("120.54128.37-8"));
            Assert.True(p.Pesquisar(6));
            Assert.Equal("012054128378", p.getPis());
        }

        [Fact]
        public void B4_EnrolsTwoFingersThroughTheClock()
        {
            Pessoa p = new Pessoa();
            Assert.True(p.Pesquisar(StandIns.Cpf, ""));
            REP rep = new REP();
            // The address with zero-padded octets is accepted; on failure, rep.Status becomes the
            // assert message.
            Assert.True(rep.Login("127.000.000.001", 80, true), rep.Status);
            string t1, t2;
            int q1, q2;
            using (Bitmap b1 = StandIns.Dedo(0), b2 = StandIns.Dedo(5))
            {
                t1 = rep.ExtractTemplate(b1, out q1);
                t2 = rep.ExtractTemplate(b2, out q2);
                Assert.NotNull(t1);
                Assert.NotEqual(t1, t2);
                // Passes finger numbers 2 and 7 with both templates and the grey bytes of both
                // images; the second template goes to order 2.
                p.Gravar(t1, q1, 2, t2, q2, 7, RestJSON.GetBytes(b1), RestJSON.GetBytes(b2));
            }
            rep.Logout();

            Assert.True(p.Pesquisar(1) && p.getTemDigi(0) && p.getTemDigi(1));
            Banco.SelectSQL("SELECT digital, qualidade, dedo FROM tbDigitais WHERE id_pass = 1 AND formato = 5 AND ordem = 2");
            Assert.Equal(new object[] { t2, q2, 7 }, new object[] { Banco.getString("digital"), Banco.getInt("qualidade"), Banco.getInt("dedo") });
            // Backup rows are keyed by the CPF with a leading 0. Incremental rows exist only for
            // clocks 1 and 2, not for clock 3 with model 5.
            Assert.Equal(2, StandIns.Contar("tbBkpDigi WHERE doc_cpf = '0" + StandIns.Cpf + "'"));
            Assert.Equal(2, StandIns.Contar("tbBkpBmp WHERE doc_cpf = '0" + StandIns.Cpf + "'"));
            Assert.Equal(2, StandIns.Contar("tbIncDigi WHERE id_pass = 1 AND id_bloq IN (1, 2)"));
            Assert.Equal(2, StandIns.Contar("tbIncDigi WHERE id_pass = 1"));
            Assert.True(File.Exists(Banco.IniCaminhoFoto + "FOTOFUNC\\1.bin"));
        }
    }
}
