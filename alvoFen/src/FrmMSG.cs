/*
 * Small top-most message window whose behaviour depends on tipo. Callers read the outcome from the
 * static Aberto and PerguntaPasso fields rather than from a return value. Closing the form by any
 * means clears Aberto, and for a question it settles PerguntaPasso.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace alvoFen
{
    /// <summary>
    /// Message window. tipo 0: a modal notice with OK. tipo 1: a yes/no question shown
    /// non-modally; Sim sets PerguntaPasso to 1, Não or closing sets it to 2. tipo 3: a non-modal
    /// wait that closes itself once communication is off. Aberto is true while one is open.
    /// </summary>
    public class FrmMSG : Form
    {
        /// <summary>
        /// These fields are static, so a caller can poll them without a reference to the form. They
        /// reflect the window that was opened or closed most recently.
        /// </summary>
        public static bool Aberto;
        public static int PerguntaPasso;

        private int tipo;

        public FrmMSG(int tipo, string msg)
        {
            InitializeComponent();
            this.tipo = tipo;
            lblMsg.Text = msg;
            // A tipo other than 0, 1 or 3, such as 2, shows no button but keeps the control box.
            btnSim.Visible = btnNao.Visible = (tipo == 1);
            btnOK.Visible = (tipo == 0);
            // PerguntaPasso is reset to 0 so a caller polling it sees 0 until the question is
            // answered.
            if (tipo == 1) PerguntaPasso = 0;
            // tipo 3 has no buttons and no control box, so it closes only through this timer or
            // from code.
            tmrFechar.Enabled = (tipo == 3);
            ControlBox = (tipo != 3);
            Aberto = true;
        }

        private void btnSim_Click(object sender, EventArgs e)
        {
            PerguntaPasso = 1;
            Close();
        }

        private void btnNao_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void tmrFechar_Tick(object sender, EventArgs e)
        {
            // This check runs every 500 ms while the timer is enabled.
            if (Comunicacao.Status == comunStatusEnum.Desativada) Close();
        }

        private void FrmMSG_FormClosed(object sender, FormClosedEventArgs e)
        {
            tmrFechar.Enabled = false;
            // For a question, any close that is not Sim, whether Não, the close box or a close
            // from code, gives 2.
            if (tipo == 1 && PerguntaPasso != 1) PerguntaPasso = 2;
            Aberto = false;
        }

        #region Designer

        private System.ComponentModel.IContainer components;
        private Label lblMsg;
        private Button btnSim;
        private Button btnNao;
        private Button btnOK;
        private Timer tmrFechar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblMsg = new Label();
            this.btnSim = new Button();
            this.btnNao = new Button();
            this.btnOK = new Button();
            this.tmrFechar = new Timer(this.components);
            this.SuspendLayout();
            // 
            // lblMsg
            // 
            this.lblMsg.Location = new Point(12, 12);
            this.lblMsg.Size = new Size(306, 40);
            this.lblMsg.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnSim
            // 
            this.btnSim.Location = new Point(88, 60);
            this.btnSim.Size = new Size(75, 23);
            this.btnSim.Text = "Sim";
            this.btnSim.Click += new EventHandler(this.btnSim_Click);
            // 
            // btnNao
            // 
            this.btnNao.Location = new Point(169, 60);
            this.btnNao.Size = new Size(75, 23);
            this.btnNao.Text = "Não";
            this.btnNao.Click += new EventHandler(this.btnNao_Click);
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(128, 60);
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // tmrFechar
            // 
            this.tmrFechar.Interval = 500;
            this.tmrFechar.Tick += new EventHandler(this.tmrFechar_Tick);
            // 
            // FrmMSG
            // 
            this.ClientSize = new Size(330, 95);
            this.Controls.Add(this.lblMsg);
            this.Controls.Add(this.btnSim);
            this.Controls.Add(this.btnNao);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "alvoFen";
            this.TopMost = true;
            this.FormClosed += new FormClosedEventHandler(this.FrmMSG_FormClosed);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
