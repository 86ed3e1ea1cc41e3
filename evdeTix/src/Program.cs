/*
 * Starts the WinForms application by opening the database connection from the command-line
 * arguments. When Banco.idPassArgs is 0, frmLogin is shown and frmPrincipal runs only after an OK
 * result; otherwise frmPrincipal runs directly. The connection is closed on each exit path, and
 * any exception is shown in an error message box before exiting.
 */
using System;
using System.Windows.Forms;

namespace evdeTix
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.        
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Banco.AbrirConexao(args);
                if (Banco.idPassArgs == 0)
                {
                    frmLogin f = new frmLogin();
                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        Application.Run(new frmPrincipal());
                        Banco.FecharConexao();
                    }
                    else
                    {
                        Banco.FecharConexao();               
                        Application.Exit();
                    }
                }
                else
                {
                    Application.Run(new frmPrincipal());
                    Banco.FecharConexao();                    
                }
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Banco.FecharConexao();               
                Application.Exit();
            }            
        }
    }
}
