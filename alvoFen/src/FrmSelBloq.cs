/*
 * Dialog for choosing which clocks to communicate with. On load it lists the eligible clocks from
 * tbBloq and checks those whose ids appear in IniComunicaBloqs. OK writes the checked ids back to
 * the settings file. The static helpers ListarAsync, Selecionados and Salvar do the querying,
 * parsing and saving, so other code can use them without the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace alvoFen
{
    /// <summary>
    /// Lists the clocks Comunicacao would load, with those in IniComunicaBloqs checked. OK saves
    /// the checked ids in IniComunicaBloqs and goes on.
    /// </summary>
    public class FrmSelBloq : Form
    {
        /// <summary>
        /// ids runs parallel to the list: ids[i] is the clock id of lstBloq item i. It maps checked
        /// indices back to ids.
        /// </summary>
        private List<int> ids = new List<int>();

        public FrmSelBloq(int x, int y)
        {
            InitializeComponent();
            // The dialog opens 40 pixels right of and 60 below the given point; StartPosition is
            // Manual so this location is used.
            Location = new Point(x + 40, y + 60);
        }

        /// <summary>
        /// The clocks of the models Comunicacao polls, not blocked (st_bloq 1): id and "001 descrição".
        /// </summary>
        internal static async System.Threading.Tasks.Task<List<KeyValuePair<int, string>>> ListarAsync()
        {
            var lst = new List<KeyValuePair<int, string>>();
            // With throwErros left true, a failed query throws instead of returning null; the
            // form's Load handler reports that error. A NULL st_bloq counts as 0.
            MyDataTable tb = await Banco.SQLSelectAsync("SELECT id_bloq, descricao FROM tbBloq WHERE isnull(st_bloq,0)<>1 AND id_modelo IN (" +
                Bloq.MODELO_MDREP + "," + Bloq.MODELO_CIDREP + "," + Bloq.MODELO_MD0705 + "," + Bloq.MODELO_MDEVO + "," +
                Bloq.MODELO_MDECO + "," + Bloq.MODELO_MD0706 + ") ORDER BY id_bloq");
            while (tb.Read())
                lst.Add(new KeyValuePair<int, string>(tb.GetInt("id_bloq"), Util.FmtZeros(tb.GetStr("id_bloq"), 3) + " " + tb.GetStr("descricao")));
            return lst;
        }

        internal static List<int> Selecionados()
        {
            var sel = new List<int>();
            // Blank and non-numeric entries are skipped, so "3, 5,,x" gives 3 and 5, and an empty
            // setting gives an empty list.
            foreach (string s in Banco.IniComunicaBloqs.Split(','))
            {
                int id;
                if (int.TryParse(s.Trim(), out id)) sel.Add(id);
            }
            return sel;
        }

        internal static void Salvar(IEnumerable<int> marcados)
        {
            // Ids are joined with commas and no spaces, such as "3,5". An empty selection saves
            // "".
            Banco.IniComunicaBloqs = string.Join(",", marcados);
            Banco.SalvarComunicaBloqs();
        }

        /// <summary>
        /// This handler is async void, so the try around the await is what turns a query error into
        /// a message box.
        /// </summary>
        private async void FrmSelBloq_Load(object sender, EventArgs e)
        {
            try
            {
                var sel = Selecionados();
                foreach (var b in await ListarAsync())
                {
                    ids.Add(b.Key);
                    // A saved id whose clock no longer appears in the list is dropped the next
                    // time OK saves.
                    lstBloq.Items.Add(b.Value, sel.Contains(b.Key));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Checked indices are taken in list order, so ids are saved in ascending id order.
            Salvar(lstBloq.CheckedIndices.Cast<int>().Select(i => ids[i]));
            DialogResult = DialogResult.OK;
        }

        private void chkTodos_CheckedChanged(object sender, EventArgs e)
        {
            for (int i = 0; i < lstBloq.Items.Count; i++) lstBloq.SetItemChecked(i, chkTodos.Checked);
        }

        #region Designer

        private CheckedListBox lstBloq;
        private CheckBox chkTodos;
        private Button btnOK;
        private Button btnCancelar;

        private void InitializeComponent()
        {
            this.lstBloq = new CheckedListBox();
            this.chkTodos = new CheckBox();
            this.btnOK = new Button();
            this.btnCancelar = new Button();
            this.SuspendLayout();
            // 
            // lstBloq
            // 
            this.lstBloq.CheckOnClick = true;
            this.lstBloq.Location = new Point(12, 12);
            this.lstBloq.Size = new Size(300, 214);
            this.lstBloq.TabIndex = 0;
            // 
            // chkTodos
            // 
            this.chkTodos.AutoSize = true;
            this.chkTodos.Location = new Point(14, 236);
            this.chkTodos.Text = "Todos";
            this.chkTodos.CheckedChanged += new EventHandler(this.chkTodos_CheckedChanged);
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(156, 232);
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.TabIndex = 1;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // btnCancelar
            // 
            this.btnCancelar.DialogResult = DialogResult.Cancel;
            this.btnCancelar.Location = new Point(237, 232);
            this.btnCancelar.Size = new Size(75, 23);
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.TabIndex = 2;
            // 
            // FrmSelBloq
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new Size(324, 265);
            this.Controls.Add(this.lstBloq);
            this.Controls.Add(this.chkTodos);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancelar);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Comunicar com";
            this.Load += new EventHandler(this.FrmSelBloq_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
