/*
 * Main window: it finds a person, saves their PIS, connects to a REP device and registers two
 * fingerprints. All person data goes through one Pessoa instance, where getIdPass() above 0 marks
 * a loaded person, and every device call goes through one REP instance. Registering extracts
 * templates with rep, then saves them with the grayscale bytes from RestJSON.GetBytes and reads
 * the person again to refresh the screen. On load, an id from the command line is looked up; on
 * close, rep.Logout runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace evdeTix
{
    public class frmPrincipal : Form
    {
        /// <summary>
        /// Mostrar and TemPessoa treat getIdPass() &gt; 0 on this object as the test for a loaded
        /// person.
        /// </summary>
        private Pessoa pessoa = new Pessoa();
        /// <summary>
        /// Conectar, Cadastrar and closing all share this instance. Its Status text is copied to
        /// lblStatus after device calls.
        /// </summary>
        private REP rep = new REP();

        public frmPrincipal()
        {
            InitializeComponent();
        }

        private void frmPrincipal_Load(object sender, EventArgs e)
        {
            // A value of 0 means no usable id came on the command line. Mostrar runs even when the
            // lookup fails, so the fields show whatever Pessoa now holds.
            if (Banco.idPassArgs != 0)
            {
                if (!pessoa.Pesquisar(Banco.idPassArgs))
                {
                    MessageBox.Show("Pessoa " + Banco.idPassArgs + " não encontrada", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Mostrar();
            }
        }

        private void frmPrincipal_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This runs on every close, whether or not Conectar was ever pressed.
            rep.Logout();
        }

        private void Mostrar()
        {
            // Name, CPF and PIS are blanked when no person is loaded. The two fingerprint boxes
            // are always set from getTemDigi, indexes 0 and 1.
            bool achou = pessoa.getIdPass() > 0;
            lblNome.Text = achou ? pessoa.getNome() : "";
            lblCpfValor.Text = achou ? pessoa.getCpf() : "";
            txtPis.Text = achou ? pessoa.getPis() : "";
            chkDigi1.Checked = pessoa.getTemDigi(0);
            chkDigi2.Checked = pessoa.getTemDigi(1);
        }

        private void Erro(Exception ex)
        {
            MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private bool TemPessoa()
        {
            // This guards the PIS and registration buttons: it warns and returns false when no
            // person is loaded.
            if (pessoa.getIdPass() > 0)
            {
                return true;
            }
            MessageBox.Show("Pesquise uma pessoa", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        private void btnPesquisar_Click(object sender, EventArgs e)
        {
            try
            {
                // The search uses the CPF and Colab boxes as typed. A miss shows a warning and
                // still refreshes the fields.
                if (!pessoa.Pesquisar(txtCpf.Text, txtColab.Text))
                {
                    MessageBox.Show("Pessoa não encontrada", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Mostrar();
            }
            catch (Exception ex)
            {
                Erro(ex);
            }
        }

        private void btnGravarPIS_Click(object sender, EventArgs e)
        {
            if (!TemPessoa())
            {
                return;
            }
            try
            {
                // Result codes as handled here: 0 is an invalid PIS, 1 is a PIS held by another
                // active person, and any other value means saved.
                switch (pessoa.GravarPIS(txtPis.Text))
                {
                    case 0:
                        MessageBox.Show("PIS inválido", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;
                    case 1:
                        MessageBox.Show("PIS já cadastrado para outra pessoa ativa", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;
                    default:
                        MessageBox.Show("PIS gravado", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        break;
                }
            }
            catch (Exception ex)
            {
                Erro(ex);
            }
        }

        private void btnConectar_Click(object sender, EventArgs e)
        {
            int porta;
            // A non-numeric port becomes 0 and is passed on. The outcome is read back only from
            // rep.Status.
            int.TryParse(txtPorta.Text, out porta);
            rep.Login(txtIP.Text, porta, chkIsIP.Checked);
            lblStatus.Text = rep.Status;
        }

        private void Imagem(TextBox txt, PictureBox pic)
        {
            // Cancelling the dialog keeps the current path. The picture is then reloaded from
            // whatever the box holds, so a typed path also works and an empty box clears the
            // picture.
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Imagens|*.bmp;*.png;*.jpg;*.gif;*.tif|Todos|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txt.Text = dlg.FileName;
                }
            }
            try
            {
                // If the file is missing or is not an image, Erro shows the error and the picture
                // stays as it was.
                pic.Image = (txt.Text.Length > 0) ? new Bitmap(txt.Text) : null;
            }
            catch (Exception ex)
            {
                Erro(ex);
            }
        }

        private void btnImg1_Click(object sender, EventArgs e)
        {
            Imagem(txtImg1, pic1);
        }

        private void btnImg2_Click(object sender, EventArgs e)
        {
            Imagem(txtImg2, pic2);
        }

        private void btnCadastrar_Click(object sender, EventArgs e)
        {
            if (!TemPessoa())
            {
                return;
            }
            try
            {
                // Both images load from their text boxes, not from the pictures, and are disposed
                // at the end. An empty or bad path ends up in the catch.
                using (Bitmap dedo1 = new Bitmap(txtImg1.Text))
                using (Bitmap dedo2 = new Bitmap(txtImg2.Text))
                {
                    // q2 starts at 0 because the call that sets it may be skipped.
                    int q1, q2 = 0;
                    string t1 = rep.ExtractTemplate(dedo1, out q1);
                    // The second finger is tried only when the first gave a template; null means
                    // extraction failed.
                    string t2 = (t1 == null) ? null : rep.ExtractTemplate(dedo2, out q2);
                    lblStatus.Text = rep.Status;
                    if (t1 == null || t2 == null)
                    {
                        // The message names the first finger that failed. When rep.Status is null,
                        // the text asks the user to connect to the device.
                        MessageBox.Show("Digital " + (t1 == null ? 1 : 2) + " não extraída: " + (rep.Status ?? "conecte ao equipamento"), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Each finger number comes from its NumericUpDown (0 to 9) and is sent with
                    // the template, the quality and the grayscale bytes of the same image.
                    pessoa.Gravar(t1, q1, (int)nudDedo1.Value, t2, q2, (int)nudDedo2.Value, RestJSON.GetBytes(dedo1), RestJSON.GetBytes(dedo2));
                    // The person is read again by id so Mostrar shows the updated fingerprint
                    // flags.
                    pessoa.Pesquisar(pessoa.getIdPass());
                    Mostrar();
                    MessageBox.Show("Digitais gravadas (qualidade " + q1 + " e " + q2 + ")", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Erro(ex);
            }
        }

        #region Designer Generated Code

        private GroupBox grpPessoa;
        private Label label1;
        private TextBox txtCpf;
        private Label label2;
        private TextBox txtColab;
        private Button btnPesquisar;
        private Label label3;
        private Label lblNome;
        private Label label4;
        private Label lblCpfValor;
        private Label label5;
        private TextBox txtPis;
        private Button btnGravarPIS;
        private CheckBox chkDigi1;
        private CheckBox chkDigi2;
        private GroupBox grpREP;
        private Label label6;
        private TextBox txtIP;
        private Label label7;
        private TextBox txtPorta;
        private CheckBox chkIsIP;
        private Button btnConectar;
        private Label lblStatus;
        private GroupBox grpDigitais;
        private Label label8;
        private NumericUpDown nudDedo1;
        private TextBox txtImg1;
        private Button btnImg1;
        private PictureBox pic1;
        private Label label9;
        private NumericUpDown nudDedo2;
        private TextBox txtImg2;
        private Button btnImg2;
        private PictureBox pic2;
        private Button btnCadastrar;

        /// <summary>
        /// Places c in pai at (x, y) with size w by h and sets Text unless texto is null. It
        /// returns c with its own type, so each field is created and placed in one line.
        /// </summary>
        private static T Ctl<T>(T c, Control pai, int x, int y, int w, int h, string texto) where T : Control
        {
            c.Location = new Point(x, y);
            c.Size = new Size(w, h);
            if (texto != null)
            {
                c.Text = texto;
            }
            pai.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Each container is created before its children because Ctl adds a control to its parent
        /// at once. Finger numbers run 0 to 9, and the second starts at 1, so the two start on
        /// different fingers. The pictures use Zoom to fit the whole image.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // grpPessoa
            // 
            this.grpPessoa = Ctl(new GroupBox(), this, 8, 8, 464, 150, "Pessoa");
            this.label1 = Ctl(new Label(), grpPessoa, 10, 24, 40, 18, "CPF");
            this.txtCpf = Ctl(new TextBox(), grpPessoa, 52, 21, 130, 20, null);
            this.label2 = Ctl(new Label(), grpPessoa, 192, 24, 45, 18, "Colab");
            this.txtColab = Ctl(new TextBox(), grpPessoa, 240, 21, 80, 20, null);
            this.btnPesquisar = Ctl(new Button(), grpPessoa, 340, 19, 110, 24, "Pesquisar");
            this.btnPesquisar.Click += new EventHandler(this.btnPesquisar_Click);
            this.label3 = Ctl(new Label(), grpPessoa, 10, 54, 40, 18, "Nome");
            this.lblNome = Ctl(new Label(), grpPessoa, 52, 54, 400, 18, "");
            this.label4 = Ctl(new Label(), grpPessoa, 10, 78, 40, 18, "CPF");
            this.lblCpfValor = Ctl(new Label(), grpPessoa, 52, 78, 200, 18, "");
            this.label5 = Ctl(new Label(), grpPessoa, 10, 102, 40, 18, "PIS");
            this.txtPis = Ctl(new TextBox(), grpPessoa, 52, 99, 130, 20, null);
            this.btnGravarPIS = Ctl(new Button(), grpPessoa, 192, 97, 110, 24, "Gravar PIS");
            this.btnGravarPIS.Click += new EventHandler(this.btnGravarPIS_Click);
            this.chkDigi1 = Ctl(new CheckBox(), grpPessoa, 10, 124, 150, 20, "Digital 1 gravada");
            this.chkDigi2 = Ctl(new CheckBox(), grpPessoa, 192, 124, 150, 20, "Digital 2 gravada");
            this.chkDigi1.AutoCheck = false;
            this.chkDigi2.AutoCheck = false;
            // 
            // grpREP
            // 
            this.grpREP = Ctl(new GroupBox(), this, 8, 164, 464, 76, "Relógio");
            this.label6 = Ctl(new Label(), grpREP, 10, 24, 60, 18, "Endereço");
            this.txtIP = Ctl(new TextBox(), grpREP, 72, 21, 130, 20, null);
            this.label7 = Ctl(new Label(), grpREP, 210, 24, 40, 18, "Porta");
            this.txtPorta = Ctl(new TextBox(), grpREP, 252, 21, 50, 20, "80");
            this.chkIsIP = Ctl(new CheckBox(), grpREP, 310, 22, 40, 20, "IP");
            this.chkIsIP.Checked = true;
            this.btnConectar = Ctl(new Button(), grpREP, 356, 19, 94, 24, "Conectar");
            this.btnConectar.Click += new EventHandler(this.btnConectar_Click);
            this.lblStatus = Ctl(new Label(), grpREP, 10, 50, 440, 18, "");
            // 
            // grpDigitais
            // 
            this.grpDigitais = Ctl(new GroupBox(), this, 8, 246, 464, 116, "Digitais");
            this.label8 = Ctl(new Label(), grpDigitais, 10, 24, 45, 18, "Dedo 1");
            this.nudDedo1 = Ctl(new NumericUpDown(), grpDigitais, 58, 21, 40, 20, null);
            this.txtImg1 = Ctl(new TextBox(), grpDigitais, 104, 21, 190, 20, null);
            this.btnImg1 = Ctl(new Button(), grpDigitais, 298, 19, 30, 24, "...");
            this.btnImg1.Click += new EventHandler(this.btnImg1_Click);
            this.label9 = Ctl(new Label(), grpDigitais, 10, 52, 45, 18, "Dedo 2");
            this.nudDedo2 = Ctl(new NumericUpDown(), grpDigitais, 58, 49, 40, 20, null);
            this.txtImg2 = Ctl(new TextBox(), grpDigitais, 104, 49, 190, 20, null);
            this.btnImg2 = Ctl(new Button(), grpDigitais, 298, 47, 30, 24, "...");
            this.btnImg2.Click += new EventHandler(this.btnImg2_Click);
            this.nudDedo1.Maximum = 9;
            this.nudDedo2.Maximum = 9;
            this.nudDedo2.Value = 1;
            this.pic1 = Ctl(new PictureBox(), grpDigitais, 340, 16, 54, 90, null);
            this.pic2 = Ctl(new PictureBox(), grpDigitais, 400, 16, 54, 90, null);
            this.pic1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pic2.SizeMode = PictureBoxSizeMode.Zoom;
            this.pic1.BorderStyle = BorderStyle.FixedSingle;
            this.pic2.BorderStyle = BorderStyle.FixedSingle;
            this.btnCadastrar = Ctl(new Button(), grpDigitais, 10, 80, 150, 26, "Cadastrar digitais");
            this.btnCadastrar.Click += new EventHandler(this.btnCadastrar_Click);
            // 
            // frmPrincipal
            // 
            this.ClientSize = new Size(480, 370);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "evdeTix";
            this.Load += new EventHandler(this.frmPrincipal_Load);
            this.FormClosing += new FormClosingEventHandler(this.frmPrincipal_FormClosing);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
