/*
 * Login dialog that closes with DialogResult.OK once ValidarOperador finds an active operator
 * matching the login and password. On load it tries the auto-login values from the settings first;
 * when that fails or errors, the form waits for manual entry. Cancel closes the form with
 * DialogResult.Cancel.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace alvoFen
{
    /// <summary>
    /// Operator login against tbOperador. When the ini holds IniAutoUID and IniAutoPWD, it logs in
    /// with them without asking.
    /// </summary>
    public class FrmLogin : Form
    {
        public FrmLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True when an active operator has this login and password.
        /// </summary>
        public static bool ValidarOperador(string login, string senha)
        {
            // A connection is opened through CriarConn, so AbrirConexao must have run. Login and
            // password go in as parameters, a NULL inativo counts as active, and database errors
            // propagate to the caller.
            using (SqlConnection c = Banco.CriarConn())
            using (SqlCommand cmd = new SqlCommand("SELECT count(0) FROM tbOperador WHERE login = @login AND senha = @senha AND isnull(inativo,0) = 0", c))
            {
                cmd.Parameters.AddWithValue("@login", login);
                cmd.Parameters.AddWithValue("@senha", senha);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        private void FrmLogin_Load(object sender, EventArgs e)
        {
            // The title is replaced only when an instance name is set.
            if (Banco.IniInstancia.Length > 0) Text = Banco.IniInstancia + " - Login";
            try
            {
                // Both auto values must be non-empty. Setting DialogResult during Load closes the
                // form with OK. Errors here are ignored and leave the form open for manual login.
                if ((Banco.IniAutoUID.Length > 0) && (Banco.IniAutoPWD.Length > 0) && ValidarOperador(Banco.IniAutoUID, Banco.IniAutoPWD))
                {
                    DialogResult = DialogResult.OK;
                }
            }
            catch { }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // The user name is trimmed but the password is not.
                if (ValidarOperador(txtUsuario.Text.Trim(), txtSenha.Text))
                {
                    DialogResult = DialogResult.OK;
                    return;
                }
                MessageBox.Show("Usuário ou senha inválidos!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // This runs only after a refusal or an error, clearing the password and focusing it
            // for another try; a success returns before reaching it.
            txtSenha.Clear();
            txtSenha.Focus();
        }

        #region Designer

        private Label label1;
        private Label label2;
        private TextBox txtUsuario;
        private TextBox txtSenha;
        private Button btnOK;
        private Button btnCancelar;

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtUsuario = new TextBox();
            this.txtSenha = new TextBox();
            this.btnOK = new Button();
            this.btnCancelar = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Text = "Usuário";
            // 
            // txtUsuario
            // 
            this.txtUsuario.Location = new Point(80, 12);
            this.txtUsuario.Size = new Size(160, 20);
            this.txtUsuario.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 41);
            this.label2.Text = "Senha";
            // 
            // txtSenha
            // 
            this.txtSenha.Location = new Point(80, 38);
            this.txtSenha.Size = new Size(160, 20);
            this.txtSenha.PasswordChar = '*';
            this.txtSenha.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(84, 70);
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.TabIndex = 2;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancelar
            // 
            this.btnCancelar.DialogResult = DialogResult.Cancel;
            this.btnCancelar.Location = new Point(165, 70);
            this.btnCancelar.Size = new Size(75, 23);
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.TabIndex = 3;
            // 
            // FrmLogin
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new Size(254, 105);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtUsuario);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtSenha);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancelar);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "alvoFen - Login";
            this.Load += new EventHandler(this.FrmLogin_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
