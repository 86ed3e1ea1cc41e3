using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace alvoFen
{
    static class Program
    {
        static Mutex singleton;

        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                // ler parametros
                bool primeiraVez = false;
                // The settings file is looked up in the current working directory, not the
                // executable's folder.
                string arquivo = Directory.GetCurrentDirectory() + @"\alvoFen.ini";
                // chave
                if (args.Count() > 0) {
                    primeiraVez = args[0] == "/p";
                }
                // se arquivo não existir, forçar 
                if (!primeiraVez) {
                    // A missing settings file forces the setup dialog even without the /p switch.
                    primeiraVez = !File.Exists(arquivo);
                }
                if (primeiraVez) {
                    FrmCFGIni frm = new FrmCFGIni();
                    frm.ShowDialog();
                }
                // arquivo existindo, iniciar aplicativo
                if (File.Exists(arquivo)) {
                        // configurar conexão
                        Banco.AbrirConexao();
                        // The instance check is skipped when setup just ran, so a run started with
                        // /p or with no settings file never refuses a second copy.
                        if (!primeiraVez && !ValidarInstancia())
                        {
                            FrmMSG frmMsg = new FrmMSG(0, "Já há uma instância do sistema em execução!");
                            frmMsg.ShowDialog();
                            Application.Exit();
                            return;
                        }
                        // tentar logon
                        FrmLogin frmLogin = new FrmLogin();
                        if (frmLogin.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            Application.Run(new FrmMain());
                        }
                        else
                        {
                            Application.Exit();
                        }
                } else {
                    // Reached when the setup dialog closed without writing the settings file.
                    Application.Exit();
                }
            } catch (Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        private static bool ValidarInstancia()
        {
            try
            {
                // cria identificador único para o mutex
                string nomeMutex = @"alvoFen.";
                try
                {
                    if (Banco.IniInstancia.Length > 0)
                    {
                        string s = Banco.IniInstancia.Replace(" ", "").ToUpper();
                        int dv = 0;
                        int i = 0;
                        try
                        {
                            // Sums each character code plus its 1-based position, so "AB" gives
                            // (65+1)+(66+2)=134; spaces are removed and case folded first, so "a
                            // b" and "AB" share a mutex.
                            foreach (char c in s) dv += (c + (++i));
                        }
                        catch
                        {
                        }
                        nomeMutex += dv.ToString();
                    }
                }
                catch
                {
                }
                // cria o mutex
                singleton = new System.Threading.Mutex(true, nomeMutex);
                // A zero timeout makes this a non-blocking test; the mutex is kept in a static
                // field so it stays held while this process runs.
                // Under Mono a named mutex does not reach other processes, so the running copies
                // that Banco records in the database are checked too.
                if (!singleton.WaitOne(TimeSpan.Zero, true) || !Banco.SisExecLivre())
                {
                    return false;
                }
            }
            catch
            {
            }
            // retorna false se já houver uma instância
            return true;
        }

    }
}
