/*
 * Runs the start-up steps (connect, operator check, the single-running-copy record) and the ini
 * handling against the SQL fixture. The tests call Banco and the forms' static methods without
 * showing any form. Banco's settings and connection are static and shared, so each test first
 * writes alvoFen.ini through db.EscreverIni and, where it needs the database, opens the connection
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace alvoFen
{
    // The start and the setup it rests on (the ini), through Banco and the forms' logic.
    [Collection("alvoFen")]
    public class StartTests
    {
        private readonly SqlStandIn db;

        public StartTests(SqlStandIn db)
        {
            this.db = db;
        }

        [Fact]
        public async Task Start_connects_logs_in_and_records_the_running_copy()
        {
            db.EscreverIni(db.Porta);
            Banco.AbrirConexao();
            // The operator is inserted directly; ValidarOperador must accept its password and
            // refuse any other.
            await Banco.SQLExecuteAsync("INSERT INTO tbOperador (login, senha) VALUES ('oper', 'certa')");
            Assert.True(FrmLogin.ValidarOperador("oper", "certa"));
            Assert.False(FrmLogin.ValidarOperador("oper", "errada"));

            // A second copy with the same instance name is refused while the first one runs.
            Assert.True(Banco.SisExecLivre());
            // A row stored under 'TESTE' blocks the instance named Teste. The count below shows
            // that SisExecAbrirAsync stores the name in this upper-case form.
            await Banco.SQLExecuteAsync("INSERT INTO tbSisExec (instancia, maquina, pid, dt_inicio, dt_atualiz) VALUES ('TESTE', 'outra', 1, getdate(), getdate())");
            Assert.False(Banco.SisExecLivre());
            // A row for another instance name does not block this one.
            Banco.IniInstancia = "Outra";
            Assert.True(Banco.SisExecLivre());
            await Banco.SQLExecuteAsync("DELETE FROM tbSisExec");
            Banco.IniInstancia = "Teste";
            // With tbSisExec emptied, opening records exactly one row for the instance and closing
            // removes it again.
            Assert.True(await Banco.SisExecAbrirAsync());
            Assert.Equal("1", await Banco.SQLGetStrAsync("SELECT count(0) FROM tbSisExec WHERE instancia = 'TESTE'"));
            Banco.SisExecFechar();
            Assert.Equal("0", await Banco.SQLGetStrAsync("SELECT count(0) FROM tbSisExec"));
        }

        [Fact]
        public void Ini_round_trip_keeps_the_keys_the_form_does_not_edit()
        {
            db.EscreverIni(db.Porta);
            // These keys are appended by hand and are not edited by the setup form; after a save
            // they must still be in the file.
            File.AppendAllText("alvoFen.ini", "AutoUID=oper\nAutoPWD=certa\n");
            Banco.GetArquivoIni();
            Assert.Equal("127.0.0.1," + db.Porta, Banco.IniServidor);
            Assert.True(Banco.IniTemUsuario);
            Assert.Equal("", Banco.IniEmailTo);
            Banco.IniEmailTo = "a@b.com";
            Banco.IniFusoLocal = true;
            Banco.SalvarArquivoIni();
            // Clearing the values in memory before rereading proves that the asserted values come
            // from the saved file.
            Banco.IniEmailTo = "";
            Banco.IniFusoLocal = false;
            Banco.IniAutoUID = "";
            Banco.GetArquivoIni();
            Assert.Equal("a@b.com", Banco.IniEmailTo);
            Assert.True(Banco.IniFusoLocal);
            Assert.Equal("oper", Banco.IniAutoUID);
            Assert.Equal("Teste", Banco.IniInstancia);
        }

        [Fact]
        public void A_refused_connection_gives_a_readable_message()
        {
            // PortaLivre returns a port nothing listens on, so opening fails; the message must
            // name the database and the server.
            db.EscreverIni(SqlStandIn.PortaLivre());
            try
            {
                Exception e = Assert.ThrowsAny<Exception>(() => Banco.AbrirConexao());
                Assert.StartsWith("Falha ao conectar ao banco de dados alvofen em 127.0.0.1,", e.Message);
            }
            finally
            {
                // Restores the working ini and connection for the tests that follow, even when the
                // asserts fail.
                db.EscreverIni(db.Porta);
                Banco.AbrirConexao();
            }
        }

        [Fact]
        public async Task FrmSelBloq_lists_the_polled_clocks_and_saves_the_choice()
        {
            db.EscreverIni(db.Porta);
            Banco.AbrirConexao();
            // Of four clocks, 101 (model 22, st_bloq 0) and 102 (model 7, st_bloq NULL) must be
            // listed, and 103 (st_bloq 1) and 104 (model 5) left out.
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_modelo, descricao, st_bloq) VALUES (101, 22, 'Portaria', 0)");
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_modelo, descricao, st_bloq) VALUES (102, 7, 'Fabrica', NULL)");
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_modelo, descricao, st_bloq) VALUES (103, 22, 'Bloqueado', 1)");
            await Banco.SQLExecuteAsync("INSERT INTO tbBloq (id_bloq, id_modelo, descricao, st_bloq) VALUES (104, 5, 'Catraca', 0)");
            var lista = await FrmSelBloq.ListarAsync();
            // Entries read as id, space, description; only ids above 100 are compared, so any
            // other rows in tbBloq are ignored.
            Assert.Equal(new[] { "101 Portaria", "102 Fabrica" }, lista.Where(b => b.Key > 100).Select(b => b.Value));

            FrmSelBloq.Salvar(new[] { 101, 102 });
            // Salvar writes the ids as a comma-separated list. Clearing it in memory and rereading
            // the ini shows it was saved, with the server setting left intact.
            Banco.IniComunicaBloqs = "";
            Banco.GetArquivoIni();
            Assert.Equal("101,102", Banco.IniComunicaBloqs);
            Assert.Equal(new[] { 101, 102 }, FrmSelBloq.Selecionados());
            Assert.Equal("127.0.0.1," + db.Porta, Banco.IniServidor);
        }
    }
}
