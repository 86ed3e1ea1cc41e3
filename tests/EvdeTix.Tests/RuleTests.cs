/*
 * Checks the rules beneath the jobs against the shared fixture. These are REP's address
 * normalisation and session end, PIS validation and conflicts, template splitting and copying in
 * Gravar, Banco's handling of nulls and errors, and the grey conversion in RestJSON.GetBytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;

namespace evdeTix
{
    // The rules the jobs rest on, grouped.
    [Collection("evdeTix")]
    public class RuleTests
    {
        private readonly StandIns s;
        public RuleTests(StandIns s) { this.s = s; }

        [Fact]
        public void Login_NormalisesZeroOctets_RefusesWrongPassword_EndsOnLogout()
        {
            REP rep = new REP();
            Assert.True(rep.Login("127.000.000.001", 80, true));
            Assert.Equal("http://127.0.0.1:80/", typeof(REP).GetField("URL", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rep));
            rep.Logout();
            int q;
            using (Bitmap b = StandIns.Dedo(1))
            {
                // After Logout, extraction returns null and reports quality -1.
                Assert.Null(rep.ExtractTemplate(b, out q));
            }
            Assert.Equal(-1, q);

            // A wrong password is refused, and the error text lands in Status.
            Assert.False(rep.Login("127.0.0.1", 80, true, "admin", "errada"));
            Assert.Equal("Erro ao Conetar: Invalid login or password", rep.Status);
        }

        [Fact]
        public void Pis_CheckDigitAndRepeatsRefused_OnlyOtherActivePeopleBlock()
        {
            Pessoa p = new Pessoa();
            Assert.True(p.Pesquisar(6));
            // A too-short PIS and an all-zero PIS both give 0. The PIS of inactive id_pass 3 is
            // free (2), and id_pass 2 may save its own.
            Assert.Equal(0, p.GravarPIS("1234"));
            Assert.Equal(0, p.GravarPIS("000.00000.00-0"));
            Assert.Equal(2, p.GravarPIS("135.79246.80-0"));
            Assert.True(p.Pesquisar(2));
            Assert.Equal(2, p.GravarPIS("267.12345.67-5"));
        }

        [Fact]
        public void Gravar_SplitsLongTemplates_UpdatesOnReEnrol_CopiesToSameCpfAndName()
        {
            Pessoa p = new Pessoa();
            Assert.True(p.Pesquisar(1));
            // First a 3000-character template, then a 2600-character one for the same slot. The
            // second replaces the first, so two rows remain, and its 2600 characters split into
            // the first 2500 in digital and 100 in digital_ex.
            byte[] bmp = new byte[6000];
            p.Gravar(new string('A', 3000), 50, 1, "B", 60, 2, bmp, bmp);
            p.Gravar(new string('C', 2600), 55, 3, "D", 65, 4, bmp, bmp);

            Assert.Equal(2, StandIns.Contar("tbDigitais WHERE id_pass = 1"));
            // The same row must appear for id_pass 1, for id_pass 4, which shares its CPF, and in
            // the backup keyed by that CPF.
            foreach (string t in new[] { "tbDigitais WHERE id_pass = 1", "tbDigitais WHERE id_pass = 4", "tbBkpDigi WHERE doc_cpf = '0" + StandIns.Cpf + "'" })
            {
                Banco.SelectSQL("SELECT digital, digital_ex, dedo FROM " + t + " AND formato = 5 AND ordem = 1");
                Assert.Equal(new object[] { new string('C', 2500), new string('C', 100), 3 },
                    new object[] { Banco.getString("digital"), Banco.getString("digital_ex"), Banco.getInt("dedo") });
            }
            // Two Gravar calls still leave two incremental rows for id_pass 1.
            Assert.Equal(2, StandIns.Contar("tbIncDigi WHERE id_pass = 1"));
        }

        [Fact]
        public void Gravar_OtherTypesKeepNoBackup_AndWriteTheirOwnFolder()
        {
            Pessoa p = new Pessoa();
            Assert.True(p.Pesquisar(5));
            // id_pass 5 is type T: its templates are stored but no backup rows are made, and its
            // file goes to FOTOTERC.
            p.Gravar("E", 40, 0, "F", 45, 1, new byte[] { 0, 255 }, new byte[] { 7 });
            Assert.Equal(2, StandIns.Contar("tbDigitais WHERE id_pass = 5"));
            Assert.Equal(0, StandIns.Contar("tbBkpDigi WHERE doc_cpf = '071428793860'"));
            Assert.Equal(0, StandIns.Contar("tbBkpBmp WHERE doc_cpf = '071428793860'"));
            Assert.Equal("000000201000000000005100000108",
                File.ReadAllText(Banco.IniCaminhoFoto + "FOTOTERC\\5.bin").Trim());
        }

        [Fact]
        public void Banco_RowsNullsAndFailures()
        {
            // A query with no row gives false; NULL columns read as 0 and as an empty string.
            Assert.False(Banco.SelectSQL("SELECT id_pass FROM tbPass WHERE id_pass = -1"));
            Assert.True(Banco.SelectSQL("SELECT NULL AS n, NULL AS s, 7 AS i"));
            Assert.Equal(new object[] { 0, "", 7 }, new object[] { Banco.getInt("n"), Banco.getString("s"), Banco.getInt("i") });
            // Repeats the id_pass, formato and ordem of the row seeded for id_pass 2 and must
            // throw; so must the byte[] overload on an unknown table.
            Assert.ThrowsAny<Exception>(() => Banco.ComandoSQL("INSERT INTO tbDigitais (id_pass, formato, ordem, digital) VALUES (2, 5, 1, 'X')"));
            Assert.ThrowsAny<Exception>(() => Banco.ComandoSQL("UPDATE tbSemTabela SET x = 1", new byte[1]));

            string atual = Directory.GetCurrentDirectory();
            // Without evdeTix.ini in the current directory, the error message names the file.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try
            {
                Assert.Contains("evdeTix.ini", Assert.ThrowsAny<Exception>(() => Banco.AbrirConexao(new string[0])).Message);
            }
            finally { Directory.SetCurrentDirectory(atual); }
        }

        [Fact]
        public void GetBytes_GreyPixelsRowByRow()
        {
            using (Bitmap b = new Bitmap(2, 2))
            {
                b.SetPixel(0, 0, Color.White); b.SetPixel(1, 0, Color.Black);
                b.SetPixel(0, 1, Color.FromArgb(255, 0, 0)); b.SetPixel(1, 1, Color.FromArgb(0, 0, 255));
                // The grey bytes come row by row: white 255, black 0, pure red 76 and pure blue
                // 29. These match weights of 0.299 and 0.114 (255 × 0.299 ≈ 76.2 and 255 × 0.114 ≈
                // 29.1).
                Assert.Equal(new byte[] { 255, 0, 76, 29 }, RestJSON.GetBytes(b));
            }
        }
    }
}
