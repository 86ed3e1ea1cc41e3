/*
 * About dialog that shows the program name, a description and the version read at run time from
 * the executing assembly. OK, Enter and Esc all close it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace alvoFen
{
    /// <summary>
    /// About window, shown non-modally from FrmMain.
    /// </summary>
    public class FrmSobre : Form
    {
        public FrmSobre()
        {
            InitializeComponent();
            lblVersao.Text = "Versão " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        #region Designer

        private Label lblNome;
        private Label lblDescricao;
        private Label lblVersao;
        private Button btnOK;

        private void InitializeComponent()
        {
            this.lblNome = new Label();
            this.lblDescricao = new Label();
            this.lblVersao = new Label();
            this.btnOK = new Button();
            this.SuspendLayout();
            // 
            // lblNome
            // 
            this.lblNome.AutoSize = true;
            this.lblNome.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold);
            this.lblNome.Location = new Point(12, 12);
            this.lblNome.Text = "alvoFen";
            // 
            // lblDescricao
            // 
            this.lblDescricao.AutoSize = true;
            this.lblDescricao.Location = new Point(14, 40);
            this.lblDescricao.Text = "Comunicação com REPs";
            // 
            // lblVersao
            // 
            this.lblVersao.AutoSize = true;
            this.lblVersao.Location = new Point(14, 60);
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(187, 85);
            this.btnOK.Size = new Size(63, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // FrmSobre
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnOK;
            this.ClientSize = new Size(262, 120);
            this.Controls.Add(this.lblNome);
            this.Controls.Add(this.lblDescricao);
            this.Controls.Add(this.lblVersao);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Sobre";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
