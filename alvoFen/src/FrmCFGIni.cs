/*
 * Windows Forms dialog for editing the database connection, three behaviour flags and the alert
 * mail addresses, all kept as members of Banco. On load, CarregarDados has Banco read its file and
 * copies each value into a control. The Salvar button checks the screen, copies the values back,
 * has Banco write the file and closes the form. The two Testar buttons use only what is on screen:
 * one tries to open a SQL Server connection, the other awaits MyMail.EnviarEMAILAsync. The Enter
 * and KeyPress handlers select a field's text when it gets focus and move focus along a fixed
 * chain when Enter is pressed.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using System.Drawing;


namespace alvoFen
{
    /// <summary>
    /// Settings form for the Banco values. It reads them on Load and writes them back and saves
    /// them only through Salvar. Closing with ESC or the window button discards any edits.
    /// </summary>
    public class FrmCFGIni : Form
    {

        public FrmCFGIni()
        {
            // Builds every control and wires its handlers, so it must run before anything reads or
            // writes a control.
            InitializeComponent();
        }

        //##################### MÉTODOS

        // Carrega os dados do arquivo INI na tela
        void CarregarDados()
        {

            // Carrega os dados do arquivo
            Banco.GetArquivoIni();

            // GetArquivoIni must run first, because these fields are read straight after it.
            txtServidor.Text = Banco.IniServidor;
            // Values are copied as stored, without trimming or checks; checks happen only when
            // Salvar is clicked.
            txtBanco.Text = Banco.IniNomeBanco;
            // The checkbox means "connect with the network user", so it is the inverse of
            // IniTemUsuario. Setting Checked raises chkUsuario_CheckedChanged when the value
            // changes, which clears and disables the user and password boxes. They are filled on
            // the next lines, after that handler has run.
            chkUsuario.Checked = (!Banco.IniTemUsuario);
            // When IniTemUsuario is true the checkbox stays unchecked, no change event fires, and
            // the boxes stay enabled. When it is false the boxes are disabled but still show the
            // values from the file.
            txtUsuario.Text = Banco.IniUsuarioSQL;
            txtSenha.Text = Banco.IniSenhaSQL;
            txtInstancia.Text = Banco.IniInstancia;

            // These three checkboxes have no handlers, so setting them only shows the value until
            // Salvar reads it back.
            chkHoraLocal.Checked = Banco.IniFusoLocal;
            chkCrachaEBio.Checked = Banco.IniCrachaEBio;
            chkManterBio.Checked = Banco.IniManterBioREP;

            // Salvar stores these addresses with their spaces removed, so on a reload they show
            // that normalised form.
            txtEmail.Text = Banco.IniEmailTo;
            txtCopia.Text = Banco.IniEmailCc;

        }


        #region Handles do form

        private void FrmCFGIni_Load(object sender, EventArgs e)
        {
            // Load runs once before the form is first shown, so later file changes are not seen
            // while the form is open.
            CarregarDados();
        }

        /// <summary>
        /// Tests the connection with the values on screen without writing anything to Banco. The
        /// validation matches Salvar.
        /// </summary>
        private void btnTestar_Click(object sender, EventArgs e)
        {

            // Valida
            if (txtServidor.Text.Trim().Length == 0)
            {
                // Each check focuses the field and returns, so one click reports only the first
                // problem found.
                txtServidor.Focus();
                MessageBox.Show("Informe o nome do servidor", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (txtBanco.Text.Trim().Length == 0)
            {
                txtBanco.Focus();
                MessageBox.Show("Informe o nome do banco de dados", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An unchecked box means a SQL login is used, so both fields must hold something other
            // than blanks. Trim makes "   " count as empty.
            if (chkUsuario.Checked == false)
            {
                if (txtUsuario.Text.Trim().Length == 0)
                {
                    txtUsuario.Focus();
                    MessageBox.Show("Informe o nome do usuário do banco de dados", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (txtSenha.Text.Trim().Length == 0)
                {
                    txtSenha.Focus();
                    MessageBox.Show("Informe a senha do usuário do banco de dados", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // u is true when a SQL login is used. When it is false, integrated security replaces
            // user and password.
            bool u = !chkUsuario.Checked;
            // The validation trims, but the values used here are the raw text. For example " srv "
            // passes the check and is sent with its spaces.
            string s = txtServidor.Text;
            string b = txtBanco.Text;
            string usr = txtUsuario.Text;
            string pswd = txtSenha.Text;
            bool conectou = false;
            string retorno = "";
            string str;
            // The builder quotes the values, so a password containing ';' or '=' cannot break the
            // connection string.
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
            connectionStringBuilder.DataSource = s;
            connectionStringBuilder.InitialCatalog = b;
            // With integrated security any text in the user and password boxes is left out of the
            // connection string.
            if (!u)
                connectionStringBuilder.IntegratedSecurity = true;
            else
            {
                connectionStringBuilder.UserID = usr;
                connectionStringBuilder.Password = pswd;
            }
            str = connectionStringBuilder.ConnectionString;
            SqlConnection sqlConnection = new SqlConnection(str);

            try
            {
                sqlConnection.Open();
                // Success means only that Open left the connection in the Open state.
                conectou = sqlConnection.State == ConnectionState.Open;
            }
            catch (Exception ex)
            {
                // Only the first attempt's error text is kept and shown. A failure on the retry
                // below is discarded.
                retorno = ex.Message;
            }

            // A failed first attempt leaves conectou false, which is the only trigger for the
            // retry.
            if (!conectou)
            {
                // The retry adds the default SQL Server port to the server text. For example "Data
                // Source=srv" becomes "Data Source=srv,1433"; the other values stay as typed.
                connectionStringBuilder.DataSource = s + ",1433";
                // The builder rebuilds the whole string. For example server "srv" and database
                // "db" with integrated security become "Data Source=srv,1433;Initial
                // Catalog=db;Integrated Security=True".
                str = connectionStringBuilder.ConnectionString;
                sqlConnection = new SqlConnection(str);

                try
                {
                    sqlConnection.Open();
                    conectou = sqlConnection.State == ConnectionState.Open;
                }
                catch
                {
                }
            }
            // Only the last connection created is closed: the retry's connection if a retry ran,
            // otherwise the first one.
            try
            {
                // Close errors are ignored so the result message is always shown.
                sqlConnection.Close();
            }
            catch
            {
            }
            if (!conectou)
            {
                // retorno holds the first attempt's exception text. If the first attempt succeeded
                // this branch is not reached.
                MessageBox.Show("Falha ao conectar " + retorno, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                MessageBox.Show("Conexão OK!", this.Text,MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            
        }

        private void btnSalvar_Click(object sender, EventArgs e)
        {

            // Valida
            if (txtServidor.Text.Trim().Length == 0)
            {
                txtServidor.Focus();
                MessageBox.Show("Informe o nome do servidor", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (txtBanco.Text.Trim().Length == 0)
            {
                txtBanco.Focus();
                MessageBox.Show("Informe o nome do banco de dados", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (chkUsuario.Checked == false)
            {
                if (txtUsuario.Text.Trim().Length == 0)
                {
                    txtUsuario.Focus();
                    MessageBox.Show("Informe o nome do usuário do banco de dados", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (txtSenha.Text.Trim().Length == 0)
                {
                    txtSenha.Focus();
                    MessageBox.Show("Informe a senha do usuário do banco de dados", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Checando emails
            string to = txtEmail.Text.Replace(" ", string.Empty).Trim();
            if ((to.Length > 0) && (!Util.ValidarEmail(to)))
            {
                MessageBox.Show("Email inválido!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEmail.Focus();
                return;
            }
            string cc = txtCopia.Text.Replace(" ", string.Empty).Trim();
            // A copy address is accepted only when a main address is also given. The missing main
            // address is reported first.
            if ((cc.Length > 0) && ((to.Length == 0) || (!Util.ValidarEmail(cc))))
            {
                // This branch is reached either with no main address or with a copy address that
                // fails the check. The first case is told apart here.
                if (to.Length == 0)
                {
                    MessageBox.Show("Informe o email!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtEmail.Focus();
                    return;
                }
                MessageBox.Show("Email inválido!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCopia.Focus();
                return;
            }

            // Values are copied into Banco only after every check has passed, so a rejected save
            // leaves the loaded settings untouched.
            Banco.IniServidor = txtServidor.Text;
            Banco.IniNomeBanco = txtBanco.Text;
            // Stored as the inverse of the checkbox, matching how CarregarDados sets it.
            Banco.IniTemUsuario = (!chkUsuario.Checked);
            // Whatever the boxes hold is stored. After a load in network-user mode that is the
            // value read from the file, unless the user toggled the checkbox and cleared it.
            Banco.IniUsuarioSQL = txtUsuario.Text;
            Banco.IniSenhaSQL = txtSenha.Text;
            Banco.IniInstancia = txtInstancia.Text;
            Banco.IniFusoLocal = chkHoraLocal.Checked;
            Banco.IniCrachaEBio = chkCrachaEBio.Checked;
            Banco.IniManterBioREP = chkManterBio.Checked;
            // The normalised strings are stored, not the raw box text.
            Banco.IniEmailTo = to;
            Banco.IniEmailCc = cc;

            // The file is written before the form closes.
            Banco.SalvarArquivoIni();

            // Close runs only after SalvarArquivoIni returns, so the form stays open while the
            // file is written.
            Close();
        }

        /// <summary>
        /// Leaving by ESC skips Salvar, so nothing reaches Banco or the file.
        /// </summary>
        private void FrmCFGIni_KeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyPreview is set on the form, so ESC closes it even while a text box has focus.
            if (e.KeyChar == 27) // ESC
            {
                Close();
            }
        }

        private void txtServidor_Enter(object sender, EventArgs e)
        {
            // Entering the field selects its whole text, so typing replaces the value instead of
            // adding to it.
            txtServidor.SelectAll();
        }

        private void txtBanco_Enter(object sender, EventArgs e)
        {
            txtBanco.SelectAll();
        }

        private void txtUsuario_Enter(object sender, EventArgs e)
        {
            txtUsuario.SelectAll();
        }

        private void txtSenha_Enter(object sender, EventArgs e)
        {
            txtSenha.SelectAll();
        }

        /// <summary>
        /// Enter moves focus Servidor → Banco → Usuário → Senha → Instância → Salvar, skipping
        /// Usuário and Senha in network-user mode.
        /// </summary>
        private void txtServidor_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13) // ENTER
            {
                txtBanco.Focus();
            }
        }

        private void txtBanco_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13) // ENTER
            {
                // With the network user checked, the user and password boxes are disabled, so
                // Enter skips to the instance field.
                if (chkUsuario.Checked == false)
                {
                    txtUsuario.Focus();
                }
                else
                {
                    txtInstancia.Focus();
                }
            }
        }

        private void txtUsuario_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13) // ENTER
            {
                txtSenha.Focus();
            }
        }

        private void txtSenha_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13) // ENTER
            {
                txtInstancia.Focus();
            }
        }

        private void chkUsuario_CheckedChanged(object sender, EventArgs e)
        {
            // This runs both on user clicks and when CarregarDados sets Checked. Unchecking
            // re-enables the boxes but does not restore the text that was cleared.
            if (chkUsuario.Checked == false)
            {
                txtUsuario.Enabled = true;
                txtSenha.Enabled = true;
            }
            else
            {
                // The credentials are cleared so that a save in network-user mode stores empty
                // user and password values.
                txtUsuario.Text = "";
                txtUsuario.Enabled = false;
                txtSenha.Text = "";
                txtSenha.Enabled = false;
            }
        }

        /// <summary>
        /// async void keeps the window responsive while the test mail is sent. Unlike Salvar, a
        /// main address is required here.
        /// </summary>
        private async void btnTestMail_Click(object sender, EventArgs e)
        {

            // Checando emails
            string to = txtEmail.Text.Replace(" ", string.Empty).Trim();
            // After spaces are removed, a box holding only spaces ends up empty and is rejected
            // here.
            if (string.IsNullOrWhiteSpace(to))
            {
                MessageBox.Show("Informe o email para envio", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtEmail.Focus();
                return;
            }
            if (!Util.ValidarEmail(to))
            {
                MessageBox.Show("Email inválido!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtEmail.Focus();
                return;
            }
            // A copy address is optional for the test. If one is given it must pass the same
            // check.
            string cc = txtCopia.Text.Replace(" ", string.Empty).Trim();
            if (cc.Length > 0 && !Util.ValidarEmail(cc))
            {
                MessageBox.Show("Email inválido!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtCopia.Focus();
                return;
            }

            // Teste do email
            string retorno = await MyMail.EnviarEMAILAsync("Comunicação REP", "Teste de envio de email", to, cc);

            // Only the exact text "Ok" counts as success. Any other return value is shown to the
            // user as the error.
            switch (retorno)
            {
                // The addresses passed to the send are the ones on screen, so they can be tested
                // before saving.
                case "Ok":
                    MessageBox.Show("Email enviado com sucesso!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                default:
                    MessageBox.Show(retorno, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
            }
            // After an await, the code runs on the UI thread again, which is why the message boxes
            // above can use this form.
            return;

        }

        private void txtInstancia_TextChanged(object sender, EventArgs e)
        {

        }

        private void txtSenha_TextChanged(object sender, EventArgs e)
        {

        }

        private void txtInstancia_Enter(object sender, EventArgs e)
        {
            // Same select-on-entry behaviour as the other text boxes.
            txtInstancia.SelectAll();
        }

        private void txtInstancia_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13) // ENTER
            {
                // Focus moves to Salvar, where a further Enter presses the focused button.
                btnSalvar.Focus();
            }
        }

        private void txtEmail_KeyPress(object sender, KeyPressEventArgs e)
        {
            // '\r' is the same character as 13 used in the other handlers.
            if (e.KeyChar == '\r') // ENTER
            {
                txtCopia.Focus();
            }
        }

        private void txtCopia_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13) // ENTER
            {
                // The chain ends on the mail test button, so Enter there sends a test mail.
                btnTestMail.Focus();
            }
        }

        private void txtEmail_Enter(object sender, EventArgs e)
        {
            txtEmail.SelectAll();
        }

        private void txtCopia_Enter(object sender, EventArgs e)
        {
            txtCopia.SelectAll();
        }
        #endregion

        //###################################################################################################################################
        #region Designer Generated Code

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Designer-created controls. The form reads them only in its handlers and in
        /// CarregarDados.
        /// </summary>
        private GroupBox groupBox1;
        private CheckBox chkUsuario;
        private Button btnTestar;
        private TextBox txtSenha;
        private Label label5;
        private TextBox txtUsuario;
        private Label label4;
        private TextBox txtBanco;
        private Label label3;
        private TextBox txtServidor;
        private Label label2;
        private Label label1;
        private GroupBox groupBox2;
        private Button btnSalvar;
        private TextBox txtInstancia;
        private Label label6;
        private GroupBox groupBox3;
        private Button btnTestMail;
        private TextBox txtCopia;
        private Label label9;
        private TextBox txtEmail;
        private Label label8;
        private Label label7;
        private CheckBox chkHoraLocal;
        private CheckBox chkCrachaEBio;
        /// <summary>
        /// These have no event handlers. Their state is read only by CarregarDados and Salvar.
        /// </summary>
        private CheckBox chkManterBio;

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so it stays null and only
            // base.Dispose runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// SuspendLayout and ResumeLayout wrap the control setup so layout runs once at the end.
        /// KeyPreview makes the form's KeyPress see keys before the focused control does, and the
        /// icon is loaded from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmCFGIni));
            this.groupBox1 = new GroupBox();
            this.chkUsuario = new CheckBox();
            this.btnTestar = new Button();
            this.txtSenha = new TextBox();
            this.label5 = new Label();
            this.txtUsuario = new TextBox();
            this.label4 = new Label();
            this.txtBanco = new TextBox();
            this.label3 = new Label();
            this.txtServidor = new TextBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.groupBox2 = new GroupBox();
            this.chkCrachaEBio = new CheckBox();
            this.groupBox3 = new GroupBox();
            this.btnTestMail = new Button();
            this.txtCopia = new TextBox();
            this.label9 = new Label();
            this.txtEmail = new TextBox();
            this.label8 = new Label();
            this.label7 = new Label();
            this.chkHoraLocal = new CheckBox();
            this.txtInstancia = new TextBox();
            this.label6 = new Label();
            this.btnSalvar = new Button();
            this.chkManterBio = new CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.chkUsuario);
            this.groupBox1.Controls.Add(this.btnTestar);
            this.groupBox1.Controls.Add(this.txtSenha);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.txtUsuario);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.txtBanco);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.txtServidor);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(7, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(191, 316);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Banco";
            // 
            // chkUsuario
            // 
            this.chkUsuario.AutoSize = true;
            this.chkUsuario.Location = new Point(16, 117);
            this.chkUsuario.Name = "chkUsuario";
            this.chkUsuario.Size = new Size(168, 17);
            this.chkUsuario.TabIndex = 2;
            this.chkUsuario.Text = "Conectar com usuário de rede";
            this.chkUsuario.UseVisualStyleBackColor = true;
            this.chkUsuario.CheckedChanged += new EventHandler(this.chkUsuario_CheckedChanged);
            // 
            // btnTestar
            // 
            this.btnTestar.Location = new Point(14, 233);
            this.btnTestar.Name = "btnTestar";
            this.btnTestar.Size = new Size(162, 23);
            this.btnTestar.TabIndex = 5;
            this.btnTestar.Text = "Testar";
            this.btnTestar.UseVisualStyleBackColor = true;
            this.btnTestar.Click += new EventHandler(this.btnTestar_Click);
            // 
            // txtSenha
            // 
            this.txtSenha.Location = new Point(14, 204);
            this.txtSenha.Name = "txtSenha";
            this.txtSenha.PasswordChar = '*';
            this.txtSenha.Size = new Size(162, 20);
            this.txtSenha.TabIndex = 4;
            this.txtSenha.TextChanged += new EventHandler(this.txtSenha_TextChanged);
            this.txtSenha.Enter += new EventHandler(this.txtSenha_Enter);
            this.txtSenha.KeyPress += new KeyPressEventHandler(this.txtSenha_KeyPress);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(13, 188);
            this.label5.Name = "label5";
            this.label5.Size = new Size(38, 13);
            this.label5.TabIndex = 18;
            this.label5.Text = "Senha";
            // 
            // txtUsuario
            // 
            this.txtUsuario.Location = new Point(14, 160);
            this.txtUsuario.Name = "txtUsuario";
            this.txtUsuario.Size = new Size(162, 20);
            this.txtUsuario.TabIndex = 3;
            this.txtUsuario.Enter += new EventHandler(this.txtUsuario_Enter);
            this.txtUsuario.KeyPress += new KeyPressEventHandler(this.txtUsuario_KeyPress);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(11, 144);
            this.label4.Name = "label4";
            this.label4.Size = new Size(43, 13);
            this.label4.TabIndex = 16;
            this.label4.Text = "Usuário";
            // 
            // txtBanco
            // 
            this.txtBanco.Location = new Point(16, 79);
            this.txtBanco.Name = "txtBanco";
            this.txtBanco.Size = new Size(162, 20);
            this.txtBanco.TabIndex = 1;
            this.txtBanco.Enter += new EventHandler(this.txtBanco_Enter);
            this.txtBanco.KeyPress += new KeyPressEventHandler(this.txtBanco_KeyPress);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(11, 63);
            this.label3.Name = "label3";
            this.label3.Size = new Size(38, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "Banco";
            // 
            // txtServidor
            // 
            this.txtServidor.Location = new Point(16, 37);
            this.txtServidor.Name = "txtServidor";
            this.txtServidor.Size = new Size(162, 20);
            this.txtServidor.TabIndex = 0;
            this.txtServidor.Enter += new EventHandler(this.txtServidor_Enter);
            this.txtServidor.KeyPress += new KeyPressEventHandler(this.txtServidor_KeyPress);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(11, 19);
            this.label2.Name = "label2";
            this.label2.Size = new Size(46, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "Servidor";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(17, 32);
            this.label1.Name = "label1";
            this.label1.Size = new Size(10, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = " ";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.chkManterBio);
            this.groupBox2.Controls.Add(this.chkCrachaEBio);
            this.groupBox2.Controls.Add(this.groupBox3);
            this.groupBox2.Controls.Add(this.chkHoraLocal);
            this.groupBox2.Controls.Add(this.txtInstancia);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Location = new Point(204, 6);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(247, 315);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Parâmetros";
            // 
            // chkCrachaEBio
            // 
            this.chkCrachaEBio.AutoSize = true;
            this.chkCrachaEBio.Location = new Point(21, 68);
            this.chkCrachaEBio.Name = "chkCrachaEBio";
            this.chkCrachaEBio.Size = new Size(146, 17);
            this.chkCrachaEBio.TabIndex = 2;
            this.chkCrachaEBio.Text = "Enviar crachá e biometria";
            this.chkCrachaEBio.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnTestMail);
            this.groupBox3.Controls.Add(this.txtCopia);
            this.groupBox3.Controls.Add(this.label9);
            this.groupBox3.Controls.Add(this.txtEmail);
            this.groupBox3.Controls.Add(this.label8);
            this.groupBox3.Controls.Add(this.label7);
            this.groupBox3.Location = new Point(15, 144);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(226, 165);
            this.groupBox3.TabIndex = 16;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Email de queda de comunicação";
            // 
            // btnTestMail
            // 
            this.btnTestMail.Location = new Point(6, 115);
            this.btnTestMail.Name = "btnTestMail";
            this.btnTestMail.Size = new Size(161, 23);
            this.btnTestMail.TabIndex = 2;
            this.btnTestMail.Text = "Testar";
            this.btnTestMail.UseVisualStyleBackColor = true;
            this.btnTestMail.Click += new EventHandler(this.btnTestMail_Click);
            // 
            // txtCopia
            // 
            this.txtCopia.Location = new Point(6, 82);
            this.txtCopia.Name = "txtCopia";
            this.txtCopia.Size = new Size(162, 20);
            this.txtCopia.TabIndex = 1;
            this.txtCopia.Enter += new EventHandler(this.txtCopia_Enter);
            this.txtCopia.KeyPress += new KeyPressEventHandler(this.txtCopia_KeyPress);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new Point(6, 66);
            this.label9.Name = "label9";
            this.label9.Size = new Size(37, 13);
            this.label9.TabIndex = 5;
            this.label9.Text = "Copiar";
            // 
            // txtEmail
            // 
            this.txtEmail.Location = new Point(6, 38);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.Size = new Size(162, 20);
            this.txtEmail.TabIndex = 0;
            this.txtEmail.Enter += new EventHandler(this.txtEmail_Enter);
            this.txtEmail.KeyPress += new KeyPressEventHandler(this.txtEmail_KeyPress);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new Point(6, 22);
            this.label8.Name = "label8";
            this.label8.Size = new Size(32, 13);
            this.label8.TabIndex = 1;
            this.label8.Text = "Email";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new Point(6, 149);
            this.label7.Name = "label7";
            this.label7.Size = new Size(205, 13);
            this.label7.TabIndex = 0;
            this.label7.Text = "(*) Após 2h sem comunicação com o REP";
            // 
            // chkHoraLocal
            // 
            this.chkHoraLocal.AutoSize = true;
            this.chkHoraLocal.Location = new Point(21, 114);
            this.chkHoraLocal.Name = "chkHoraLocal";
            this.chkHoraLocal.Size = new Size(140, 17);
            this.chkHoraLocal.TabIndex = 1;
            this.chkHoraLocal.Text = "Utilizar fuso horário local";
            this.chkHoraLocal.UseVisualStyleBackColor = true;
            // 
            // txtInstancia
            // 
            this.txtInstancia.Location = new Point(15, 37);
            this.txtInstancia.Name = "txtInstancia";
            this.txtInstancia.Size = new Size(162, 20);
            this.txtInstancia.TabIndex = 0;
            this.txtInstancia.TextChanged += new EventHandler(this.txtInstancia_TextChanged);
            this.txtInstancia.Enter += new EventHandler(this.txtInstancia_Enter);
            this.txtInstancia.KeyPress += new KeyPressEventHandler(this.txtInstancia_KeyPress);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(12, 19);
            this.label6.Name = "label6";
            this.label6.Size = new Size(50, 13);
            this.label6.TabIndex = 14;
            this.label6.Text = "Instância";
            // 
            // btnSalvar
            // 
            this.btnSalvar.Location = new Point(388, 326);
            this.btnSalvar.Name = "btnSalvar";
            this.btnSalvar.Size = new Size(63, 23);
            this.btnSalvar.TabIndex = 2;
            this.btnSalvar.Text = "Salvar";
            this.btnSalvar.UseVisualStyleBackColor = true;
            this.btnSalvar.Click += new EventHandler(this.btnSalvar_Click);
            // 
            // chkManterBio
            // 
            this.chkManterBio.AutoSize = true;
            this.chkManterBio.Location = new Point(21, 91);
            this.chkManterBio.Name = "chkManterBio";
            this.chkManterBio.Size = new Size(144, 17);
            this.chkManterBio.TabIndex = 17;
            this.chkManterBio.Text = "Manter biometria no REP";
            this.chkManterBio.UseVisualStyleBackColor = true;
            // 
            // FrmCFGIni
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(462, 357);
            this.Controls.Add(this.btnSalvar);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmCFGIni";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Parâmetros iniciais";
            this.Load += new EventHandler(this.FrmCFGIni_Load);
            this.KeyPress += new KeyPressEventHandler(this.FrmCFGIni_KeyPress);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
