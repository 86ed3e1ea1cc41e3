/*
 * Main window that turns communication with the REP terminals on and off and shows their live
 * state. The Load handler reads settings through Banco and starts a one-second timer. The first
 * tick runs start-up, which calls the activation handler, and a successful activation fills the
 * terminal list and log filter. Each tick pulls log lines, refreshes icons and the detail grid,
 * sends outage e-mails and moves the deactivation steps along. The handlers share state through a
 * few fields: the deactivation step, the detail terminal's id and IP, and the start-up flags.
 * Non-null Tag values on menu items and the list view mark updates made by the code so their own
 * event handlers skip them.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.DirectoryServices;
using System.Security;
using System.Drawing;
using System.Collections.Generic;

namespace alvoFen
{
	public class FrmMain : Form
	{
		/// <summary>
		/// Kept so MnuSobreClick can reuse an About window that is still open.
		/// </summary>
		FrmSobre frmSobre;
		Log myLog;
		/// <summary>
		/// True until the first timer tick has run tmrInicio.
		/// </summary>
		bool inicio = true;
		/// <summary>
		/// When set, the next MnuAtivarClick skips the FrmSelBloq dialog. Every activation attempt
		/// clears it again.
		/// </summary>
		bool ativacaoRapida = false;
		int passoDesativacao = 0;
		/// <summary>
		/// Id of the terminal shown in the detail panel, or 0 when none is shown. AtualizarLstView
		/// only refills the grid for this id.
		/// </summary>
		int idBloqDet = 0;
		/// <summary>
		/// IP of the detail terminal, copied on each refresh of the grid, for the Ping menu.
		/// </summary>
		string ipBloqDet = "";
		private System.ComponentModel.IContainer components;
		
		public FrmMain()
		{
			InitializeComponent();
			// Created after the controls and before Load, which logs through it first.
			myLog = new Log(0);
		}
		
		void SplitContainer1Panel2Paint(object sender, PaintEventArgs e)
		{
			
		}
		
		void SairToolStripMenuItemClick(object sender, EventArgs e)
		{
			
		}
		
		void MnuViewLogsClick(object sender, EventArgs e)
		{	if(mnuViewLogs.Tag != null) return;
			// CheckOnClick has already flipped Checked, so it holds the new state. The log list
			// lives in Panel2.
			splitMain.Panel2Collapsed = (!mnuViewLogs.Checked);
			SplitsCheck();
		}

		void MnuViewStatusClick(object sender, EventArgs e)
		{	if(mnuViewStatus.Tag != null) return;
			// The status list and details live in Panel1 of splitMain.
			splitMain.Panel1Collapsed = (!mnuViewStatus.Checked);
			SplitsCheck();
		}
		
		void SplitsCheck()
		{
			// Lets pending window messages run before the collapsed flags are read back.
			Application.DoEvents();
			// While Tag is non-null, the view click handlers return at once, so writing Checked
			// here is not acted on again.
			mnuViewLogs.Tag = "A";
			mnuViewStatus.Tag = "A";
            // The checks are read back from the split rather than from the click, because a
            // SplitContainer cannot have both panels collapsed at once and may keep or change a
            // panel's state.
            mnuViewLogs.Checked = !splitMain.Panel2Collapsed;
            mnuViewStatus.Checked = !splitMain.Panel1Collapsed;
			mnuViewLogs.Tag = null;
			mnuViewStatus.Tag = null;
			// Only the log-panel visibility is persisted; the status panel is always shown again
			// at startup.
			Banco.IniVerLogs = mnuViewLogs.Checked;
			Banco.SalvarVisualizacao();
		}
		
		void MnuSobreClick(object sender, EventArgs e)
		{
			// A still-visible About window is brought to the front rather than opened twice.
			if ((frmSobre == null) || (!frmSobre.Visible))
			{
				frmSobre = new FrmSobre();
				frmSobre.Show();
			}
			else
			{
				frmSobre.BringToFront(); 
			}
		}
		
		void BtnPararLogClick(object sender, EventArgs e)
		{
			// Disabling this button pauses log display. The timer tick and CarregarBloqStatusAsync
			// both test btnPararLog.Enabled.
			btnPararLog.Enabled = false;
			btnContLog.Enabled = true;
		}
		
		void BtnContLogClick(object sender, EventArgs e)
		{
			btnContLog.Enabled = false;
			btnPararLog.Enabled = true;
		}
		
		void SplitContainer1Panel2Paint1(object sender, PaintEventArgs e)
		{
			
		}
		
		void BtnFecharDetClick(object sender, EventArgs e)
		{	splitStat.Panel2Collapsed = true;
			// With idBloqDet at 0, the next AtualizarLstView call keeps the panel collapsed
			// instead of refilling it.
			idBloqDet = 0;
		}
		
		void InfoStatusBar(string info, int stat)
		{
			// 0 = inactive colour, 1 = form colour, 2 = info colour, anything else orange. A null
			// or empty text keeps the previous message.
			if(stat == 0) statusText.BackColor = SystemColors.InactiveCaption;
			else if(stat == 1) statusText.BackColor = BackColor;
			else if(stat == 2) statusText.BackColor = SystemColors.Info;
            else statusText.BackColor = Color.Orange;
			if(info != null  && info.Length > 0) stripStatusLabel.Text = info + "          ";
		}
		
		async void FrmMainLoad(object sender, EventArgs e)
		{
			// Banco must be opened before its Ini values are read below.
			await myLog.LogInfoAsync("Sistema iniciado");
			await Banco.SisExecAbrirAsync();
			if(Banco.IniInstancia.Length > 0) 
				this.Text = Banco.IniInstancia; 
			
			// Same Tag guard as in SplitsCheck while the saved view state is applied.
			mnuViewStatus.Tag = "A";
			mnuViewLogs.Tag = "A";
			mnuViewStatus.Checked = true;
			mnuViewLogs.Checked = Banco.IniVerLogs;
			mnuViewLogs.Tag = null;
			mnuViewStatus.Tag = null;
			
			splitMain.Panel1Collapsed = false;
			splitMain.Panel2Collapsed = !Banco.IniVerLogs;
			splitStat.Panel2Collapsed = true;
			lstLog.Items.Clear();
			btnPararLog.Enabled = true;
			btnContLog.Enabled = false;
			mnuAtivar.Enabled = true;
			mnuDesativar.Enabled = true;
            mnuAtivar.Enabled = true;
            // These last two writes decide the start state: only Ativar is usable until activation
            // succeeds.
            mnuDesativar.Enabled = false;
            InfoStatusBar("Comunicação desativada", 0);
			// The timer starts only after the settings are loaded. Its first tick performs
			// start-up.
			tmrStatus.Enabled = true;
		}

		async void FrmMainFormClosed(object sender, FormClosedEventArgs e)
		{
			// Banco is closed before the final log line is written.
			Banco.SisExecFechar();
			await myLog.LogInfoAsync("Sistema finalizado");
			Application.DoEvents();
		}
		
		void ExibirLog(List<string> lstPendentes)
		{	try
			{
				// A null list is ignored. Past 1000 items the list is cleared before the new batch
				// is added. For example, 1001 items plus a batch of 5 leaves 5 items. Selecting
				// the last item keeps the newest line in view.
				if(lstPendentes != null)
				{	if(lstLog.Items.Count > 1000)
						lstLog.Items.Clear();
					
					foreach(var l in lstPendentes)
						lstLog.Items.Add(l);
					
					if(lstLog.Items.Count > 0)
						lstLog.SelectedIndex = lstLog.Items.Count-1;
				}
			}
			catch { }
		}

		void tmrInicio()
		{	inicio = false;
			try { Log.ApagarLogs(); } catch { }
			try
			{
				// Automatic activation without the selection dialog needs both a user id and a
				// password to be set.
				if((Banco.IniAutoUID.Length > 0) && (Banco.IniAutoPWD.Length > 0))
					ativacaoRapida = true;
				
				MnuAtivarClick(null, null);
			}
			catch { } 
		}
		
		async System.Threading.Tasks.Task<bool> CarregarLogsMainAsync()
		{
			try
			{
				// Lines queued in myLog are shown. The result is always true, even on failure.
				List<string> l = await myLog.getPendentesAsync();
				ExibirLog(l);
			}
			catch { }
			return true;
		}
		
		void AtualizarLstView(BloqStatus bloq)
		{	int img = -1;
		
			try
			{
				foreach(ListViewItem i in lstView.Items)
				{
					// The terminal id is taken from the first three characters of the item text,
					// as built in CarregarAtivacaoAsync. The detail selection and the log filter
					// combo read it the same way.
					if(int.Parse(i.Text.Substring(0,3)) == bloq.IdBloq)
					{	img = ImgBloqStatus(bloq);
						i.ImageIndex = img;
						break;
					}
				}
			}
			catch { }

			try
			{
				// Only the terminal shown in the detail panel rebuilds its grid. When nothing is
				// selected, the panel is collapsed.
				if(idBloqDet > 0)
				{	if(idBloqDet == bloq.IdBloq)
					{	if(img >= 0) pctBloq.Image = imgCom.Images[img];
						
						grdDet.Rows.Clear();
						string s = "Desativada"; 
						if(bloq.Status == Polling.STATUS_ATIVANDO) s = "Ativando..."; 
						else if(bloq.Status == Polling.STATUS_ATIVADO) s = "Ativa"; 
						else if(bloq.Status == Polling.STATUS_REATIVAR) s = "Sem comunicação...";
						else if(bloq.Status == Polling.STATUS_DADOSINVALIDOS) s = "Dados inválidos!";
						else if(bloq.Status == Polling.STATUS_SEMEMPREGADOR) s = "Sem empregador!";
						else if(bloq.Status == Polling.STATUS_DESATIVANDO) s = "Desativando...";
                        grdDet.Rows.Add(new object[] { "Comunicação", s });
						ipBloqDet = bloq.Ip;
						grdDet.Rows.Add(new object[] { "IP", ipBloqDet });
						grdDet.Rows.Add(new object[] { "CNPJ", bloq.EmpCNPJ });
						grdDet.Rows.Add(new object[] { "Série", bloq.RepSerie });
						if(bloq.Funcionarios > 0)
						{
							grdDet.Rows.Add(new object[] { "Funcionários", bloq.Funcionarios });
							if(bloq.Digitais > 0)
							grdDet.Rows.Add(new object[] { "Digitais", bloq.Digitais });
						}
						if((bloq.HorVerao != null)&&(bloq.HorVerao.Length > 0)) 
							grdDet.Rows.Add(new object[] { "Hor. verão", bloq.HorVerao });
						if((bloq.Firmware != null)&&(bloq.Firmware.Length > 0)) 
							grdDet.Rows.Add(new object[] { "Firmware", bloq.Firmware }); 
						// Bobina values other than 1 to 3 add no row.
						if(bloq.Bobina > 0)
						{	switch(bloq.Bobina)
							{	case Bloq.BOBINA_OK: grdDet.Rows.Add(new object[] { "Bobina", "Ok" }); break;
								case Bloq.BOBINA_POUCOPAPEL: grdDet.Rows.Add(new object[] { "Bobina", "Pouco papel" }); break;
								case Bloq.BOBINA_SEMPAPEL: grdDet.Rows.Add(new object[] { "Bobina", "Sem papel" }); break;
							}
						}
						if((bloq.AcaoAtual != null)&&(bloq.AcaoAtual.Length > 0)) 
							grdDet.Rows.Add(new object[] { "Ação atual", bloq.AcaoAtual }); 
						if((bloq.UltErro != null)&&(bloq.UltErro.Length > 0)) 
							grdDet.Rows.Add(new object[] { "Ult. erro", bloq.UltErro });
					}
				}
				else if(!splitStat.Panel2Collapsed) 
					splitStat.Panel2Collapsed = true;
			}
			catch { splitStat.Panel2Collapsed = true; }
		}

		async System.Threading.Tasks.Task<bool> VerificarEnviarEmailQuedaAsync(List<BloqStatus> lstBloq)
		{
			// Without a recipient no alert is built. The subject is singular or plural by how many
			// terminals are flagged, prefixed with the instance name when set.
			if(Banco.IniEmailTo.Trim().Length == 0) return true;

			try
			{
				string msg = "";
				int enviar = 0;
				// Only terminals flagged with EnviarEmailQueda are listed, one line each as "id -
				// description". With two flagged, enviar is 2 and the plural subject is used.
				foreach(BloqStatus b in lstBloq)
				{	if(b.EnviarEmailQueda)
					{	msg += b.IdBloq + " - " + b.Descricao + "\r\n";
						enviar++;
					}
				}
				
				if(msg.Length > 0)
				{	string ini = "", txt = "";
					if(enviar == 1)
					{	if(Banco.IniInstancia.Length > 0) ini = Banco.IniInstancia + ": REP sem comunicação";
						else ini = "REP sem comunicação";
						txt = "REP sem comunicação\r\n-------------------\r\n\r\n" + msg;
					}
					else
					{	if(Banco.IniInstancia.Length > 0) ini = Banco.IniInstancia + ": REPs sem comunicação";
						else ini = "REPs sem comunicação";
						txt = "REPs sem comunicação\r\n-------------------\r\n\r\n" + msg;
					}
					string res = await MyMail.EnviarEMAILAsync(ini, txt, Banco.IniEmailTo.Trim(), Banco.IniEmailCc.Trim());
					// Any result other than "Ok" is logged; the tick goes on either way.
					if(!res.Equals("Ok"))
						await myLog.LogErroAsync("Falha no email: " + res);
				}
			}
			catch(Exception e)
			{	
				await myLog.LogErroAsync("Falha no email: " + e.Message);
			}
			return true;
		}
		
		
		async System.Threading.Tasks.Task<bool> CarregarBloqStatusAsync()
		{
			try
			{
				int id = -1;
				if(btnPararLog.Enabled && mnuViewLogs.Checked)
				{	id = 0;
					if(cboBloqLog.SelectedIndex > 0)
					{	try { id = int.Parse(cboBloqLog.Items[cboBloqLog.SelectedIndex].ToString().Substring(0,3)); }
						catch { }
					}
				}
				List<BloqStatus> lstBloq = await Comunicacao.GetBloqsStatusAsync(id);
				
				string ping = "";
				
				bool temReativar = false; 
				foreach(BloqStatus b in lstBloq)
				{	AtualizarLstView(b);
					ExibirLog(b.LogsPendentes);
					// Each terminal's Ping text is joined into one status bar label.
					ping += b.Ping;
					// Status 1 or 3 marks a terminal still (re)connecting and turns the status bar
					// to the info colour.
					if((b.Status == Polling.STATUS_ATIVANDO)||(b.Status == Polling.STATUS_REATIVAR)) temReativar = true;
				}
				
				stripStatusCom.Text = ping;
				// E-mail checks and status bar colour changes only happen while communication is
				// fully active.
				if(Comunicacao.Status == comunStatusEnum.Ativa)
				{	await VerificarEnviarEmailQuedaAsync(lstBloq);
					if(temReativar) InfoStatusBar(null, 2);
					else InfoStatusBar(null, 1);
				}
			}
			catch { }
			return true;
		}

		async void TmrStatusTick(object sender, EventArgs e)
		{
			// The timer stays off while the awaited work runs, so a slow tick is never overlapped
			// by the next one (Interval is 1000 ms). It is switched back on at the end, even after
			// an exception.
			tmrStatus.Enabled = false;
			try
			{	if(inicio) tmrInicio();
				inicio = false;
				
				if(btnPararLog.Enabled && mnuViewLogs.Checked) 
					await CarregarLogsMainAsync();
				
				if(passoDesativacao > 0)
				{	if((passoDesativacao > 1)||(FrmMSG.PerguntaPasso == 1))
					{	if(!FrmMSG.Aberto)
						{	FrmMSG fm = new FrmMSG(3, "Desativando a comunicação, aguarde...");
							fm.Show();
							if(passoDesativacao == 1)
							{	passoDesativacao = 2;
								// Deactivation steps: 0 is idle, 1 waits for the FrmMSG answer
								// (PerguntaPasso 1 goes ahead, 2 drops the request), 2 means
								// DesativarComunicacaoAsync is running. The step is reset to 0
								// once that call returns, even on failure.
								InfoStatusBar("Desativando a comunicacao...", 0);
								await myLog.LogInfoAsync("Desativando a comunicacao...");
								try { await Comunicacao.DesativarComunicacaoAsync(); }
								catch(Exception er)
								{	InfoStatusBar("Falha ao desativar!!! " + er.Message, 2);
									await myLog.LogErroAsync(er.Message);
								}
								passoDesativacao = 0;
							}
						}
						if(Comunicacao.Status == comunStatusEnum.Desativada)
						{	InfoStatusBar("Comunicação desativada", 0);
							await myLog.LogInfoAsync("Comunicação desativada");
							passoDesativacao = 0;
                            mnuAtivar.Enabled = true;
                            mnuDesativar.Enabled = false;
						}
					}
					else if(FrmMSG.PerguntaPasso == 2) 
						passoDesativacao = 0;
				}
				
				// Runs on every tick, whatever the deactivation step.
				await CarregarBloqStatusAsync();
				// Called last, after the status refresh.
				await Banco.SisExecAtualizarAsync();
			}
			catch { }
			tmrStatus.Enabled = true;
		}

		int ImgBloqStatus(BloqStatus bloq)
		{	int img = bloq.TipoEquip * 4;
			if(bloq.Status == Polling.STATUS_ATIVADO) 
			{	img += 2;
				if(bloq.RecenteRX) img++;
			}
			else if(bloq.Status != Polling.STATUS_ATIVANDO) img++;
			return img;
		}
		
		async System.Threading.Tasks.Task<bool> CarregarAtivacaoAsync()
		{	
			try
			{	cboBloqLog.Items.Clear();
				// While Tag is non-null, LstViewSelectedIndexChanged ignores events, so clearing
				// and refilling the list does not open or close the detail panel.
				lstView.Tag = "A";
				splitStat.Panel2Collapsed = true;
				// The list and combo are rebuilt from scratch on each activation, so old entries
				// never survive.
				lstView.Clear();
				List<BloqStatus> lstBloq = await Comunicacao.GetBloqsStatusAsync(-1);

				cboBloqLog.Items.Add("<todos>");
				foreach(BloqStatus b in lstBloq)
				{	string s = Util.FmtZeros(b.IdBloq.ToString(), 3) + " " + b.Descricao;
					cboBloqLog.Items.Add(s);
					var li = new ListViewItem();
					li.Text = s;
					li.ImageIndex = ImgBloqStatus(b);
					lstView.Items.Add(li);
				}
				cboBloqLog.SelectedIndex = 0;
			}				
			catch (Exception e) 
			{	await myLog.LogErroAsync("Falha ao carregar ativação: " + e.Message);
				// Setting PerguntaPasso to 1 together with step 1 skips the question, so the next
				// tick goes straight into deactivation.
				FrmMSG.PerguntaPasso = 1;
				passoDesativacao = 1;
			}		
			lstView.Tag = null;
			return true;
		}
		
		async void MnuAtivarClick(object sender, EventArgs e)
		{			
			// Any pending deactivation is dropped when activation starts.
			passoDesativacao = 0;
			bool ok = true;
			if(!ativacaoRapida)
			{	var f = new FrmSelBloq(Location.X, Location.Y);
				ok = f.ShowDialog() == DialogResult.OK; 
			}
			ativacaoRapida = false;

			if(ok)
			{	InfoStatusBar("Ativando a comunicacao...", 0);
				await myLog.LogInfoAsync("Ativando a comunicacao...");
				
				try
				{	mnuAtivar.Enabled = false;
					mnuDesativar.Enabled = true;
					if(await Comunicacao.AtivarComunicacaoAsync())
					{	InfoStatusBar("Comunicação ativada", 1);
						await myLog.LogInfoAsync("Comunicação ativada");
						mnuAtivar.Enabled = false;
						mnuDesativar.Enabled = true;
						await CarregarAtivacaoAsync();
					}
				}
				catch(Exception er)
				{	InfoStatusBar("Falha ao ativar comunicação!!! "+er.Message, 2);
					await myLog.LogErroAsync(er.Message);
					mnuAtivar.Enabled = true;
					mnuDesativar.Enabled = false;
				}
			}
		}

		void LstViewSelectedIndexChanged(object sender, EventArgs e)
		{
			if(lstView.Tag == null)
			{	lstView.Tag = "A";
				try
				{	idBloqDet = 0;
					// The grid is cleared here and refilled by AtualizarLstView on the next tick.
					if((lstView.SelectedIndices.Count > 0)&&(lstView.SelectedIndices[0] >= 0))
					{	try
						{	string s = lstView.Items[lstView.SelectedIndices[0]].Text;
							if(s.Length > 0)
								idBloqDet = int.Parse(s.Substring(0,3));
						}
						catch { }
						
						if(idBloqDet > 0)
						{	pctBloq.Image = imgCom.Images[lstView.Items[lstView.SelectedIndices[0]].ImageIndex];
							lblBloq.Text = lstView.Items[lstView.SelectedIndices[0]].Text;
							grdDet.Rows.Clear();
							splitStat.Panel2Collapsed = false;
						}
					}
					// An empty or unparsable item text leaves idBloqDet at 0, and the panel
					// closes.
					if(idBloqDet == 0)
						splitStat.Panel2Collapsed = true;
				}
				catch 
				{	splitStat.Panel2Collapsed = true;
					idBloqDet = 0;
				}
				lstView.Tag = null;
			}
		}
		
		void LstViewClick(object sender, EventArgs e)
		{
			// Clicking reruns selection handling, so clicking the already selected terminal
			// reopens details after they were hidden.
			LstViewSelectedIndexChanged(null,null);
		}

		void MnuDetOpening(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}
		
		void MnuPingClick(object sender, EventArgs e)
		{	if(ipBloqDet != null && ipBloqDet.Length > 0 && Uri.CheckHostName(ipBloqDet) != UriHostNameType.Unknown)
			{	
				// /C closes the console when ping exits; -t keeps pinging until the window is
				// closed.
				string arg = "/C ping " + ipBloqDet + " -t";
        		  
        		Process cmd = new Process();
        		cmd.StartInfo.FileName = "cmd.exe";
        		cmd.StartInfo.Arguments = arg;
				cmd.StartInfo.RedirectStandardOutput = false;
				cmd.StartInfo.UseShellExecute = false;
				cmd.StartInfo.CreateNoWindow = false;
				// The console process is started and not tracked further.
				cmd.Start();
			}
		}
		
		void MnuSairClick(object sender, EventArgs e)
		{	if(Comunicacao.Status != comunStatusEnum.Desativada) 
			{ MnuDesativarClick(null,null); return; }
			Close();
		}
		
		void MnuDesativarClick(object sender, EventArgs e)
		{
			// A new confirmation is only opened when no FrmMSG is showing and no deactivation step
			// is pending.
			if((!FrmMSG.Aberto)&&(passoDesativacao == 0))
			{	passoDesativacao = 1;
				FrmMSG f = new FrmMSG(1, "Confirma a desativação da comunicação?");
				f.Show();
			}
		}
		
		void PctBloqMouseDown(object sender, MouseEventArgs e)
		{
			// The context menu opens at the click point inside the picture.
			mnuDet.Show(pctBloq, e.Location);
		}
		
		void FrmMainFormClosing(object sender, FormClosingEventArgs e)
		{
			// Closing is refused while communication is not fully deactivated. Deactivation is
			// started instead, and the user closes again afterwards.
			if(Comunicacao.Status != comunStatusEnum.Desativada) 
			{ MnuDesativarClick(null,null); e.Cancel = true; }
		}

		protected override void Dispose(bool disposing)
		{
			// components holds the image lists, timer, tooltip and context menu created with it.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout and wires every event handler. tmrStatus is given a 1000 ms interval
		/// but stays disabled until Load enables it.
		/// </summary>
		void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.mnuComunicacao = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAtivar = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuDesativar = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuSair = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuVisualizar = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuViewStatus = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuViewLogs = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuSobre = new System.Windows.Forms.ToolStripMenuItem();
			this.statusText = new System.Windows.Forms.StatusStrip();
			this.stripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.stripStatusCom = new System.Windows.Forms.ToolStripStatusLabel();
			this.splitMain = new System.Windows.Forms.SplitContainer();
			this.splitStat = new System.Windows.Forms.SplitContainer();
			this.lstView = new System.Windows.Forms.ListView();
			this.imgCom = new System.Windows.Forms.ImageList(this.components);
			this.grdDet = new System.Windows.Forms.DataGridView();
			this.dataGridViewTextBoxColumn6 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dataGridViewTextBoxColumn7 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.btnFecharDet = new System.Windows.Forms.Button();
			this.lblBloq = new System.Windows.Forms.Label();
			this.pctBloq = new System.Windows.Forms.PictureBox();
			this.lstLog = new System.Windows.Forms.ListBox();
			this.btnContLog = new System.Windows.Forms.Button();
			this.btnPararLog = new System.Windows.Forms.Button();
			this.cboBloqLog = new System.Windows.Forms.ComboBox();
			this.imgStatus = new System.Windows.Forms.ImageList(this.components);
			this.tmrStatus = new System.Windows.Forms.Timer(this.components);
			this.myToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.mnuDet = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuPing = new System.Windows.Forms.ToolStripMenuItem();
			this.menuStrip1.SuspendLayout();
			this.statusText.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
			this.splitMain.Panel1.SuspendLayout();
			this.splitMain.Panel2.SuspendLayout();
			this.splitMain.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitStat)).BeginInit();
			this.splitStat.Panel1.SuspendLayout();
			this.splitStat.Panel2.SuspendLayout();
			this.splitStat.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.grdDet)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pctBloq)).BeginInit();
			this.mnuDet.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.mnuComunicacao,
									this.mnuVisualizar,
									this.mnuSobre});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(586, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// mnuComunicacao
			// 
            this.mnuComunicacao.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.mnuAtivar,
									this.mnuDesativar,
                                    this.toolStripMenuItem1,
									this.mnuSair});
			this.mnuComunicacao.Name = "mnuComunicacao";
			this.mnuComunicacao.Size = new System.Drawing.Size(93, 20);
			this.mnuComunicacao.Text = "Comunicação";
			// 
			// mnuAtivar
			// 
			this.mnuAtivar.Name = "mnuAtivar";
            this.mnuAtivar.ShortcutKeys = Keys.F3;
			this.mnuAtivar.Size = new System.Drawing.Size(141, 22);
			this.mnuAtivar.Text = "Ativar";
			this.mnuAtivar.Click += new System.EventHandler(this.MnuAtivarClick);
			// 
			// mnuDesativar
			// 
			this.mnuDesativar.Name = "mnuDesativar";
            this.mnuDesativar.ShortcutKeys = Keys.F4;
			this.mnuDesativar.Size = new System.Drawing.Size(141, 22);
			this.mnuDesativar.Text = "Desativar";
			this.mnuDesativar.Click += new System.EventHandler(this.MnuDesativarClick);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(138, 6);
            // 
            // mnuSair
            // 
            this.mnuSair.Name = "mnuSair";
            this.mnuSair.Size = new System.Drawing.Size(141, 22);
            this.mnuSair.Text = "Sair";
            this.mnuSair.Click += new System.EventHandler(this.MnuSairClick);
            // 
            // mnuVisualizar
			// 
            this.mnuVisualizar.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.mnuViewStatus,
									this.mnuViewLogs});
			this.mnuVisualizar.Name = "mnuVisualizar";
			this.mnuVisualizar.Size = new System.Drawing.Size(68, 20);
			this.mnuVisualizar.Text = "Visualizar";
			// 
			// mnuViewStatus
			// 
			this.mnuViewStatus.Checked = true;
			this.mnuViewStatus.CheckOnClick = true;
			this.mnuViewStatus.CheckState = System.Windows.Forms.CheckState.Checked;
			this.mnuViewStatus.Name = "mnuViewStatus";
			this.mnuViewStatus.Size = new System.Drawing.Size(197, 22);
			this.mnuViewStatus.Text = "Status de comunicação";
			this.mnuViewStatus.Click += new System.EventHandler(this.MnuViewStatusClick);
			// 
			// mnuViewLogs
			// 
			this.mnuViewLogs.Checked = true;
			this.mnuViewLogs.CheckOnClick = true;
			this.mnuViewLogs.CheckState = System.Windows.Forms.CheckState.Checked;
			this.mnuViewLogs.Name = "mnuViewLogs";
			this.mnuViewLogs.Size = new System.Drawing.Size(197, 22);
			this.mnuViewLogs.Text = "Logs de comunicação";
			this.mnuViewLogs.Click += new System.EventHandler(this.MnuViewLogsClick);
			// 
			// mnuSobre
			// 
			this.mnuSobre.Name = "mnuSobre";
			this.mnuSobre.Size = new System.Drawing.Size(49, 20);
			this.mnuSobre.Text = "Sobre";
			this.mnuSobre.Click += new System.EventHandler(this.MnuSobreClick);
			// 
			// statusText
			// 
			this.statusText.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.stripStatusLabel,
									this.stripStatusCom});
			this.statusText.Location = new System.Drawing.Point(0, 451);
			this.statusText.Name = "statusText";
			this.statusText.Size = new System.Drawing.Size(586, 22);
			this.statusText.TabIndex = 1;
			this.statusText.Text = "statusText";
			// 
			// stripStatusLabel
			// 
			this.stripStatusLabel.Name = "stripStatusLabel";
			this.stripStatusLabel.Size = new System.Drawing.Size(140, 17);
			this.stripStatusLabel.Text = "Comunicação desativada";
			// 
			// stripStatusCom
			// 
			this.stripStatusCom.Name = "stripStatusCom";
			this.stripStatusCom.Size = new System.Drawing.Size(0, 17);
			// 
			// splitMain
			// 
			this.splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitMain.Location = new System.Drawing.Point(0, 24);
			this.splitMain.Name = "splitMain";
			// 
			// splitMain.Panel1
			// 
			this.splitMain.Panel1.Controls.Add(this.splitStat);
			// 
			// splitMain.Panel2
			// 
			this.splitMain.Panel2.Controls.Add(this.lstLog);
			this.splitMain.Panel2.Controls.Add(this.btnContLog);
			this.splitMain.Panel2.Controls.Add(this.btnPararLog);
			this.splitMain.Panel2.Controls.Add(this.cboBloqLog);
			this.splitMain.Panel2.Paint += new System.Windows.Forms.PaintEventHandler(this.SplitContainer1Panel2Paint);
			this.splitMain.Size = new System.Drawing.Size(586, 427);
			this.splitMain.SplitterDistance = 329;
			this.splitMain.TabIndex = 2;
			// 
			// splitStat
			// 
			this.splitStat.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitStat.Location = new System.Drawing.Point(0, 0);
			this.splitStat.Name = "splitStat";
			this.splitStat.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitStat.Panel1
			// 
			this.splitStat.Panel1.Controls.Add(this.lstView);
			// 
			// splitStat.Panel2
			// 
			this.splitStat.Panel2.Controls.Add(this.grdDet);
			this.splitStat.Panel2.Controls.Add(this.btnFecharDet);
			this.splitStat.Panel2.Controls.Add(this.lblBloq);
			this.splitStat.Panel2.Controls.Add(this.pctBloq);
			this.splitStat.Panel2.Paint += new System.Windows.Forms.PaintEventHandler(this.SplitContainer1Panel2Paint1);
			this.splitStat.Size = new System.Drawing.Size(329, 427);
			this.splitStat.SplitterDistance = 201;
			this.splitStat.TabIndex = 0;
			// 
			// lstView
			// 
			this.lstView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
									| System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this.lstView.LargeImageList = this.imgCom;
			this.lstView.Location = new System.Drawing.Point(3, 3);
			this.lstView.MultiSelect = false;
			this.lstView.Name = "lstView";
			this.lstView.Size = new System.Drawing.Size(321, 195);
			this.lstView.TabIndex = 0;
			this.lstView.UseCompatibleStateImageBehavior = false;
			this.lstView.SelectedIndexChanged += new System.EventHandler(this.LstViewSelectedIndexChanged);
			this.lstView.Click += new System.EventHandler(this.LstViewClick);
			// 
			// imgCom
			// 
			this.imgCom.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgCom.ImageStream")));
			this.imgCom.TransparentColor = System.Drawing.Color.Transparent;
			this.imgCom.Images.SetKeyName(0, "nr_1.bmp");
			this.imgCom.Images.SetKeyName(1, "nr_2.bmp");
			this.imgCom.Images.SetKeyName(2, "nr_3.bmp");
			this.imgCom.Images.SetKeyName(3, "nr_4.bmp");
			// 
			// grdDet
			// 
			this.grdDet.AllowUserToAddRows = false;
			this.grdDet.AllowUserToDeleteRows = false;
			this.grdDet.AllowUserToResizeColumns = false;
			this.grdDet.AllowUserToResizeRows = false;
			this.grdDet.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
									| System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this.grdDet.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.grdDet.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grdDet.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
									this.dataGridViewTextBoxColumn6,
									this.dataGridViewTextBoxColumn7});
			this.grdDet.Location = new System.Drawing.Point(9, 42);
			this.grdDet.MultiSelect = false;
			this.grdDet.Name = "grdDet";
			this.grdDet.ReadOnly = true;
			this.grdDet.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.grdDet.Size = new System.Drawing.Size(311, 173);
			this.grdDet.TabIndex = 19;
			// 
			// dataGridViewTextBoxColumn6
			// 
			this.dataGridViewTextBoxColumn6.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.dataGridViewTextBoxColumn6.HeaderText = "Propriedade";
			this.dataGridViewTextBoxColumn6.Name = "dataGridViewTextBoxColumn6";
			this.dataGridViewTextBoxColumn6.ReadOnly = true;
			this.dataGridViewTextBoxColumn6.Width = 134;
			// 
			// dataGridViewTextBoxColumn7
			// 
			this.dataGridViewTextBoxColumn7.HeaderText = "Valor";
			this.dataGridViewTextBoxColumn7.Name = "dataGridViewTextBoxColumn7";
			this.dataGridViewTextBoxColumn7.ReadOnly = true;
			// 
			// btnFecharDet
			// 
			this.btnFecharDet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnFecharDet.Image = global::alvoFen.Properties.Resources.button_cancel21;
			this.btnFecharDet.Location = new System.Drawing.Point(298, 9);
			this.btnFecharDet.Name = "btnFecharDet";
			this.btnFecharDet.Size = new System.Drawing.Size(28, 28);
			this.btnFecharDet.TabIndex = 2;
			this.myToolTip.SetToolTip(this.btnFecharDet, "Ocultar detalhes");
			this.btnFecharDet.UseVisualStyleBackColor = true;
			this.btnFecharDet.Click += new System.EventHandler(this.BtnFecharDetClick);
			// 
			// lblBloq
			// 
			this.lblBloq.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this.lblBloq.Location = new System.Drawing.Point(44, 17);
			this.lblBloq.Name = "lblBloq";
			this.lblBloq.Size = new System.Drawing.Size(250, 13);
			this.lblBloq.TabIndex = 1;
			this.lblBloq.Text = "Bloqueio";
			// 
			// pctBloq
			// 
			this.pctBloq.Location = new System.Drawing.Point(9, 8);
			this.pctBloq.Name = "pctBloq";
			this.pctBloq.Size = new System.Drawing.Size(30, 30);
			this.pctBloq.TabIndex = 0;
			this.pctBloq.TabStop = false;
			this.myToolTip.SetToolTip(this.pctBloq, "Clique aqui para ver opções");
			this.pctBloq.MouseDown += new System.Windows.Forms.MouseEventHandler(this.PctBloqMouseDown);
			// 
			// lstLog
			// 
			this.lstLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
									| System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this.lstLog.FormattingEnabled = true;
			this.lstLog.Location = new System.Drawing.Point(2, 32);
			this.lstLog.Name = "lstLog";
			this.lstLog.Size = new System.Drawing.Size(245, 394);
			this.lstLog.TabIndex = 23;
			// 
			// btnContLog
			// 
			this.btnContLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnContLog.Enabled = false;
			this.btnContLog.Image = global::alvoFen.Properties.Resources.play_r;
			this.btnContLog.Location = new System.Drawing.Point(218, 1);
			this.btnContLog.Name = "btnContLog";
			this.btnContLog.Size = new System.Drawing.Size(28, 28);
			this.btnContLog.TabIndex = 22;
			this.btnContLog.UseVisualStyleBackColor = true;
			this.btnContLog.Click += new System.EventHandler(this.BtnContLogClick);
			// 
			// btnPararLog
			// 
			this.btnPararLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnPararLog.Image = global::alvoFen.Properties.Resources.pause_r;
			this.btnPararLog.Location = new System.Drawing.Point(189, 1);
			this.btnPararLog.Name = "btnPararLog";
			this.btnPararLog.Size = new System.Drawing.Size(28, 28);
			this.btnPararLog.TabIndex = 21;
			this.btnPararLog.UseVisualStyleBackColor = true;
			this.btnPararLog.Click += new System.EventHandler(this.BtnPararLogClick);
			// 
			// cboBloqLog
			// 
			this.cboBloqLog.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this.cboBloqLog.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboBloqLog.FormattingEnabled = true;
			this.cboBloqLog.Location = new System.Drawing.Point(3, 5);
			this.cboBloqLog.Name = "cboBloqLog";
			this.cboBloqLog.Size = new System.Drawing.Size(182, 21);
			this.cboBloqLog.TabIndex = 20;
			// 
			// imgStatus
			// 
			this.imgStatus.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imgStatus.ImageSize = new System.Drawing.Size(16, 16);
			this.imgStatus.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// tmrStatus
			// 
			this.tmrStatus.Interval = 1000;
			this.tmrStatus.Tick += new System.EventHandler(this.TmrStatusTick);
			// 
			// myToolTip
			// 
			this.myToolTip.IsBalloon = true;
			// 
			// mnuDet
			// 
			this.mnuDet.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.mnuPing});
			this.mnuDet.Name = "mnuDet";
			this.mnuDet.Size = new System.Drawing.Size(99, 26);
			this.mnuDet.Opening += new System.ComponentModel.CancelEventHandler(this.MnuDetOpening);
			// 
			// mnuPing
			// 
			this.mnuPing.Name = "mnuPing";
			this.mnuPing.Size = new System.Drawing.Size(98, 22);
			this.mnuPing.Text = "Ping";
			this.mnuPing.Click += new System.EventHandler(this.MnuPingClick);
			// 
			// FrmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(586, 473);
			this.Controls.Add(this.splitMain);
			this.Controls.Add(this.statusText);
			this.Controls.Add(this.menuStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.MainMenuStrip = this.menuStrip1;
			this.MinimumSize = new System.Drawing.Size(602, 512);
			this.Name = "FrmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "alvoFen - REP OnLine";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmMainFormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmMainFormClosed);
			this.Load += new System.EventHandler(this.FrmMainLoad);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.statusText.ResumeLayout(false);
			this.statusText.PerformLayout();
			this.splitMain.Panel1.ResumeLayout(false);
			this.splitMain.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
			this.splitMain.ResumeLayout(false);
			this.splitStat.Panel1.ResumeLayout(false);
			this.splitStat.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitStat)).EndInit();
			this.splitStat.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.grdDet)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pctBloq)).EndInit();
			this.mnuDet.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		private System.Windows.Forms.ToolStripMenuItem mnuSair;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.Label lblBloq;
		private System.Windows.Forms.PictureBox pctBloq;
		private System.Windows.Forms.ToolStripMenuItem mnuViewLogs;
		private System.Windows.Forms.ToolStripMenuItem mnuViewStatus;
		private System.Windows.Forms.ToolStripMenuItem mnuVisualizar;
		private System.Windows.Forms.ToolStripMenuItem mnuSobre;
		private System.Windows.Forms.ToolStripStatusLabel stripStatusLabel;
		private System.Windows.Forms.ToolStripStatusLabel stripStatusCom;
		private System.Windows.Forms.StatusStrip statusText;
		private System.Windows.Forms.ContextMenuStrip mnuDet;
		private System.Windows.Forms.ToolStripMenuItem mnuPing;
		private System.Windows.Forms.ListBox lstLog;
		private System.Windows.Forms.Button btnContLog;
		private System.Windows.Forms.Button btnPararLog;
		private System.Windows.Forms.ComboBox cboBloqLog;
		private System.Windows.Forms.ToolStripMenuItem mnuAtivar;
		private System.Windows.Forms.DataGridView grdDet;
		private System.Windows.Forms.ToolStripMenuItem mnuDesativar;
		private System.Windows.Forms.Button btnFecharDet;
		private System.Windows.Forms.ImageList imgCom;
		private System.Windows.Forms.ImageList imgStatus;
		private System.Windows.Forms.ListView lstView;
		private System.Windows.Forms.ToolStripMenuItem mnuComunicacao;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn6;
		private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn7;
		private System.Windows.Forms.ToolTip myToolTip;
		/// <summary>
		/// Drives all periodic refreshing through TmrStatusTick.
		/// </summary>
		private System.Windows.Forms.Timer tmrStatus;
		private System.Windows.Forms.SplitContainer splitStat;
		private System.Windows.Forms.SplitContainer splitMain;
	}
}
