/*
 * Runs a polling loop that keeps one time clock, reached through the Controlid.RepCid library, in
 * step with database tables: employer data, daylight-saving dates, users with badges and
 * fingerprint templates, and punch records. RunAsync first activates the link. It then cycles
 * through a full status read, one pending tbCMDBloq command, a punch capture and one step of a
 * staged list-sync cycle, with at most one device action every 3 seconds and a periodic ping after
 * each action. Every device operation creates its own RepCid object, opens it through
 * RepCID_AbrirConexaoAsync, which spaces out retries after a failure, and closes it in a finally
 * block. State carried between turns lives in fields: the people list cidPessoas, the punch buffer
 * cidAFD, timer stamps taken from Environment.TickCount, and cidAuxErro, through which command
 * handlers report failure to ComandoPendenteAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Controlid;

namespace alvoFen
{
    /// <summary>
    /// Keeps one time clock (iDAccess or iDX model) in step with the database. A fresh RepCid
    /// connection is opened and closed per operation.
    /// </summary>
    class PollingControlID : Polling
    {
        /// <summary>
        /// Address handed to both connect calls. It is the configured IP, or the host name when no
        /// usable IP exists, with ":port" appended on iDAccess when the port is not the default.
        /// RunAsync sets it once before the loop, so later changes to myBloq do not reach it.
        /// </summary>
        private string ipTratado = "";

        /// <summary>
        /// Device serial from LerInfo. After each successful status read it is compared with
        /// myBloq.RepSerie, and a mismatch moves the link to st_DadosInvalido.
        /// </summary>
        private string cidNumeroREP = "";
        /// <summary>
        /// Current NSR reported by LerInfo, padded to 9 digits. Punch capture does not read this
        /// field; it starts from myAFD.RepBcoNsr instead.
        /// </summary>
        private string cidUltNSR = "";
        /// <summary>
        /// Model/version text from GetModeloVersao. Every status read asks for it again while it is
        /// still empty, and the value is copied to myBloq.Firmware for display.
        /// </summary>
        private string cidModelo = "";

        /// <summary>
        /// CNPJ last read from the device, padded to 14 digits. It is compared with myBloq.EmpCNPJ,
        /// and an all-zero value means the device holds no employer.
        /// </summary>
        private string cidCNPJ = "";
        /// <summary>
        /// The other employer fields are overwritten on each successful employer read: CEI padded
        /// to 12 digits, company name trimmed and padded with spaces to 150 characters. cidCPF is
        /// filled only by the iDAccess read.
        /// </summary>
        private string cidCEI = "";
        private string cidRazaoSocial = "";
        private string cidEndereco = "";
        private string cidCPF = "";

        /// <summary>
        /// Either MODELO_IDX or MODELO_IDACCESS, chosen from myBloq.Program at the start of
        /// RunAsync. It decides which RepCid call family is used to connect, read and write users,
        /// and read the employer, and whether templates travel with the user record or are written
        /// separately.
        /// </summary>
        private int modeloFabrica;
        private bool temHOST;
        
        /// <summary>
        /// TickCount of the latest connection attempt that has not yet succeeded. It is kept on
        /// failure to space out retries and cleared to 0 on success.
        /// </summary>
        private int cidUltFalhaAtivacao;
        /// <summary>
        /// TickCount at the start of the last device action in RunAsync; the 3-second gap between
        /// actions is measured from it.
        /// </summary>
        private int cidEsperaMin;
        /// <summary>
        /// Position in the RunAsync action cycle, one of the ACAO_ values below.
        /// </summary>
        private int cidAcaoAtual;
        /// <summary>
        /// TickCount of the last full status request. A value of 0 lets the next ACAO_INICIO turn
        /// read at once, which is why activation and an employer send reset it.
        /// </summary>
        private int cidUltPediuStatus;
        /// <summary>
        /// Set once daylight-saving dates have been requested, so later status reads skip them.
        /// ComandoPendenteAsync clears it after an employer is sent, so the dates are read again.
        /// </summary>
        private bool cidJaPediuHVerao;

        private DateTime cidDtVeraoIni;
        private DateTime cidDtVeraoFim;

        private int cidTipoDocumento;
        /// <summary>
        /// Becomes true once an employer read returns a CNPJ that is not all zeros. Status reads
        /// stop asking for the employer from then on, so the device is not queried for it again in
        /// this run.
        /// </summary>
        private bool cidTemEmpregador;
        /// <summary>
        /// Counts shown in myBloq.Funcionarios and myBloq.Digitais. Some routines derive them from
        /// tbEnvDigi rows and others from what the device returned, so the last routine to run sets
        /// what is displayed.
        /// </summary>
        private int cidQteUsers;
        private int cidQteTmpls;
        /// <summary>
        /// Error text of the command being handled. ComandoPendenteAsync clears it before dispatch
        /// and turns any non-empty value into command status 3 with this text as the message.
        /// </summary>
        private string cidAuxErro = "";

        /// <summary>
        /// Set after the device accepts an employer. ComandoPendenteAsync then sends the action
        /// cycle back to ACAO_INICIO for a fresh status read.
        /// </summary>
        private bool cidAuxEnviouEmp;

        /// <summary>
        /// Working list of people shared by the list cycle and the bulk commands. A device read
        /// clears and refills it; database reads append to it or mark its entries; each entry's
        /// AcaoLista tells the send step what to do with that person.
        /// </summary>
        private System.Collections.Generic.List<Pessoa> cidPessoas = new System.Collections.Generic.List<Pessoa>();
        /// <summary>
        /// Raw AFD lines read from the device, waiting to be parsed by
        /// RepCID_CapturarMarcacoesAsync.
        /// </summary>
        private System.Collections.Generic.List<string> cidAFD = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Values for modeloFabrica. MODELO_IDACCESS is the default; any other numeric Program
        /// selects MODELO_IDX.
        /// </summary>
        private const int MODELO_IDX = 1;
        private const int MODELO_IDACCESS = 2;

        // tbCMDBloq command numbers, the same that PollingMADIS handles.
        private const int CMD_STATUS = 1;
        private const int CMD_ENVIAREMPREGADOR = 21;
        private const int CMD_ENVIARDATAHORA = 22;
        private const int CMD_ENVIARUMFUNC = 23;
        private const int CMD_ENVIARTODOSFUNC = 24;
        private const int CMD_ENVIARCONFIG = 25;
        private const int CMD_OBTERFUNCIONARIOS = 26;
        private const int CMD_APAGARSELECIONADOS = 27;
        private const int CMD_APAGARCREDENCIAIS = 30;
        private const int CMD_APAGARSUPERVISORES = 31;
        private const int CMD_APAGARDIGITAIS = 32;
        private const int CMD_IMPORTARDIGITAIS = 40;
        private const int CMD_IMPORTANOVASDIGITAIS = 41;
        /// <summary>
        /// Handled exactly like CMD_ENVIARTODOSFUNC: the full list of enabled people is sent.
        /// </summary>
        private const int CMD_ENVIARAUTORIZADOS = 44;
        private const int CMD_OBTERAFD = 80;
        private const int CMD_REPOSICIONARAFD = 89;

        /// <summary>
        /// States of cidAcaoAtual. RunAsync runs one state per permitted turn, so each state costs
        /// at least one 3-second slot.
        /// </summary>
        private const int ACAO_INICIO = 0;
        private const int ACAO_VERCMD = 1;
        private const int ACAO_CAPMARCACAO = 2;
        private const int ACAO_LISTA = 3;
        /// <summary>
        /// Current step of the list cycle, one of the PASSO_LISTA_ values. A step that reports an
        /// unfinished batch or a failed read leaves it unchanged, so the same step runs again on
        /// the next list turn.
        /// </summary>
        private int cidPassoLista;
        /// <summary>
        /// Time of the last successful full device read. A default value forces a new full read on
        /// the next list turn.
        /// </summary>
        private DateTime cidUltDtListaTotal;

        /// <summary>
        /// Steps of ProcessarPassoListaAsync, numbered in the order they normally run.
        /// </summary>
        private const int PASSO_LISTA_LERPISREP = 0;
        private const int PASSO_LISTA_LERDIGREP = 1;
        private const int PASSO_LISTA_LERBCO = 2;
        private const int PASSO_LISTA_COMPARAR = 3;
        private const int PASSO_LISTA_INCDIGI = 4;
        private const int PASSO_LISTA_ENVIAR = 5;

        /// <summary>
        /// TickCount of the last ping made by RepCID_VerStatusREPAsync; 0 forces a ping on the next
        /// turn.
        /// </summary>
        private int cidUltStatus;
        /// <summary>
        /// Consecutive failed list reads. It is reset on a successful read in the list cycle and
        /// when it passes 30.
        /// </summary>
        private int cidTentativasListaREP;
        /// <summary>
        /// TickCount of the last punch capture, stamped at the start of each attempt; 0 makes the
        /// next ACAO_CAPMARCACAO turn capture at once.
        /// </summary>
        private int cidUltCapMc;
        /// <summary>
        /// Set by RepCID_EnviarPISAsync when templates went to the device with this user. It
        /// decides whether the tbEnvDigi row gets tipo_envio 2 or 1.
        /// </summary>
        private bool cidEnviouDigital;

        /// <summary>
        /// Work continues only while the link is connected or connecting. Every loop checks this to
        /// stop quickly.
        /// </summary>
        private async Task<bool> ContinuaRunAsync()
        {
            // Comunicacao.Status is compared with two states. Task.FromResult only wraps the bool,
            // so callers get an already completed task and never wait here.
            return await Task.FromResult(Comunicacao.Status.Equals(Comunicacao.CONECTADO_OK) ||
                                   Comunicacao.Status.Equals(Comunicacao.CONECTANDO));
        }

        /// <summary>
        /// Main loop for one device. It keeps running while the link is connected or connecting.
        /// Activation is retried while the status is st_Ativacao or st_Derrubado. With
        /// st_DadosInvalido no device work runs at all, though the loop and TaskPingAsync continue
        /// until the link stops.
        /// </summary>
        public override async void RunAsync()
        {
            // Starting in activation makes the first permitted turn try to connect.
            this.status = st_Ativacao;
            // Default model used when Program is missing, non-numeric or equal to 2.
            this.modeloFabrica = MODELO_IDACCESS;

            try
            {
                if (myBloq.Program != null)
                {
                    // Any numeric Program other than 2 selects the iDX model. A missing or
                    // non-numeric value keeps iDAccess.
                    int program = int.Parse(myBloq.Program);
                    if (program != MODELO_IDACCESS)
                        this.modeloFabrica = MODELO_IDX;
                }
            }
            catch { }

            this.temHOST = false;
            // The host name is used only when no usable IP is set. It also replaces myBloq.Ip, so
            // later displays show the host.
            if (myBloq.Ip.Length == 0 || myBloq.Ip.Equals("0.0.0.0"))
            {
                if (myBloq.Host != null && myBloq.Host.Length > 0)
                    this.temHOST = true;
            }

            this.ipTratado = myBloq.Ip;
            if (this.temHOST)
            {
                this.ipTratado = myBloq.Host;
                myBloq.Ip = myBloq.Host;
            }
            if (modeloFabrica == MODELO_IDACCESS)
            {
                int porta = myBloq.Porta;
                // iDAccess addresses carry the port only when it differs from 1818. For example,
                // port 2000 gives "host:2000".
                if (porta != 1818)
                    this.ipTratado = (this.ipTratado + ":" + myBloq.Porta).Trim();
            }

            // Loop flag. It turns false only through ContinuaRunAsync at the end of a pass;
            // exceptions inside a turn never end the loop.
            Boolean bOk = true;

            // Name of the current stage, handed to ErroAsync when an exception escapes a turn, so
            // the log says whether activation or command work failed.
            String passo = "Início";

            // Both values start at zero, so the first connected turn runs a full status read
            // without waiting for the 5-minute gate.
            this.cidAcaoAtual = ACAO_INICIO;
            this.cidUltPediuStatus = 0;

            // Starting at "now" makes the first pass wait the 3-second gap.
            this.cidEsperaMin = Environment.TickCount;

            while (bOk)
            {
                await TaskPingAsync();

                // One device action per 3 seconds at most; TaskPingAsync runs on every pass
                // regardless.
                if (this.cidEsperaMin == 0 || Polling.DifSegundos(this.cidEsperaMin) >= 3)
                {
                    // The stamp is renewed before the action, so the 3 seconds are measured
                    // between action starts. A slow action that takes longer than that lets the
                    // next one follow immediately.
                    this.cidEsperaMin = Environment.TickCount;

                    try
                    {

                        // The same branch handles the first connect and every reconnect after the
                        // link was marked down.
                        if (this.status.Equals(st_Ativacao) || this.status.Equals(st_Derrubado))
                        {
                            passo = "Ativação";
                            // A connection is tried only when AguardarParaAtivar(5) returns false.
                            if (!this.AguardarParaAtivar(5))
                            {
                                if (!(await this.RepCID_AtivarConexaoAsync()))
                                {
                                    // A failed attempt leaves the status at st_Derrubado, so the
                                    // next permitted turn tries again, subject to the 30-second
                                    // spacing inside RepCID_AbrirConexaoAsync.
                                    this.status = st_Derrubado;
                                }
                                else
                                {
                                    // Activation resets every timer so status, marks and the list
                                    // cycle run right away. The list cycle also starts again from
                                    // the device read.
                                    this.Ativou();
                                    this.cidUltStatus = 0;
                                    this.cidUltPediuStatus = 0;
                                    this.cidUltDtListaTotal = new DateTime();
                                    this.cidTentativasListaREP = 0;
                                    this.cidUltCapMc = 0;
                                    this.cidPassoLista = 0;
                                }
                            }
                        }
                        else if (!this.status.Equals(st_DadosInvalido))
                        {
                            passo = "Comandos";
                            // Action cycle: INICIO → VERCMD → CAPMARCACAO → LISTA → VERCMD.
                            // ComandoPendenteAsync chooses what follows VERCMD.
                            switch (this.cidAcaoAtual)
                            {
                                // The action stays here until a status read succeeds; the status
                                // read itself moves cidAcaoAtual to ACAO_VERCMD.
                                case ACAO_INICIO:
                                    await this.RepCID_PedirStatusCompletoAsync();
                                    break;

                                case ACAO_VERCMD:
                                    // ComandoPendenteAsync sets the following action itself, which
                                    // can be ACAO_INICIO, ACAO_VERCMD or ACAO_CAPMARCACAO.
                                    await this.ComandoPendenteAsync();
                                    break;

                                case ACAO_CAPMARCACAO:
                                    // Automatic capture runs at most every 30 minutes. An operator
                                    // command captures at any time.
                                    if (this.cidUltCapMc == 0 || Polling.DifMinutos(this.cidUltCapMc) > 30)
                                    {
                                        await this.RepCID_CapturarMarcacoesAsync();
                                    }
                                    // The list step follows whether or not a capture ran on this
                                    // turn.
                                    this.cidAcaoAtual = ACAO_LISTA;
                                    break;

                                case ACAO_LISTA:
                                    await this.ProcessarPassoListaAsync();
                                    // After one list step the cycle returns to command polling, so
                                    // a long list sync is spread over many turns with commands
                                    // checked between its steps.
                                    this.cidAcaoAtual = ACAO_VERCMD;
                                    break;

                                default:
                                    // An unknown action value restarts the cycle from the status
                                    // read.
                                    this.cidAcaoAtual = ACAO_INICIO;
                                    break;
                            }
                            // Runs after every action; the method itself limits real pings to one
                            // every 5 minutes.
                            await this.RepCID_VerStatusREPAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with the stage name and the loop carries on with
                        // the next pass.
                        await this.ErroAsync(ex.Message, passo);
                    }
                }

                // Only this check ends the loop; it runs on every pass, including passes where the
                // 3-second gate skipped the device.
                bOk = await ContinuaRunAsync();
                if (!bOk)
                {
                    // The shutdown state is set before the closing steps below run.
                    this.status = st_Desativando;
                }
            }

            // "OFF" is logged after the loop ends, even on a stop during activation.
            await this.TxCMDAsync("OFF");
            // Desativou runs before the last status save, so the saved row reflects the
            // deactivation.
            this.Desativou();
            try
            {
                // Errors from the final save are swallowed so the method still returns after the
                // loop.
                await this.GravarStatusBloqAsync();
            }
            catch { }

        }

        /// <summary>
        /// Only Ok returns true. A busy device is logged as a reply, not as an error.
        /// </summary>
        private async Task<bool> RepCID_DescErroAsync(RepCid.ErrosRep erro)
        {
            // Ok needs no log entry; every other code produces exactly one message before false is
            // returned.
            if (erro == RepCid.ErrosRep.Ok)
            {
            }
            else if (erro == RepCid.ErrosRep.ServerErro)
            {
                await this.ErroAsync("Erro de conexão!");
            }
            else if (erro == RepCid.ErrosRep.ServerLogErro)
            {
                await this.ErroAsync("Erro de autenticação!");
            }
            else if (erro == RepCid.ErrosRep.StatusInvalido)
            {
                await this.RxCMDAsync("REP ocupado!");
            }
            else
            {
                await this.ErroAsync("RepCid.dll: Erro não especificado!");
            }

            // A busy device still yields false, so callers treat it like any other failed connect.
            return (erro == RepCid.ErrosRep.Ok);
        }

        /// <summary>
        /// Opens and closes once, only to prove the device answers.
        /// </summary>
        private async Task<bool> RepCID_AtivarConexaoAsync()
        {
            Boolean rst = false;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    // ON is logged before connecting, even when the attempt then fails or is
                    // skipped by the 30-second spacing.
                    await this.TxCMDAsync("ON");
                    rst = await this.RepCID_AbrirConexaoAsync(cidRep);
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }

            }
            catch
            {
            }
            // Any exception, including one from creating the RepCid object, yields false and
            // leaves activation for a later turn.
            return rst;
        }

        private async Task<bool> RepCID_AbrirConexaoAsync(Controlid.RepCid cidRep)
        {
            bool rst = false;
            try
            {
                // Connection attempts are spaced at least 30 seconds apart after a failure. Inside
                // that window the call returns false without touching the device. The stamp clears
                // only on success, and callers check for 0 to tell a healthy link.
                if (this.cidUltFalhaAtivacao == 0 || Polling.DifSegundos(this.cidUltFalhaAtivacao) > 30)
                {
                    this.cidUltFalhaAtivacao = Environment.TickCount;

                    // iDAccess connects with the address alone, which may already carry ":port";
                    // the other model takes address and port as separate arguments.
                    if (this.modeloFabrica == MODELO_IDACCESS)
                    {
                        rst = await this.RepCID_DescErroAsync(cidRep.iDClass_Conectar(this.ipTratado, "admin", "7070"));
                    }
                    else
                    {
                        rst = await this.RepCID_DescErroAsync(cidRep.Conectar(this.ipTratado, myBloq.Porta, 0));
                    }

                    if (rst)
                    {
                        // Zero means "last attempt succeeded". Several callers check this before
                        // logging a step name.
                        this.cidUltFalhaAtivacao = 0;
                    }
                }
            }
            catch
            {
                // A library exception is reported as a connection error. The failure stamp set
                // above stays, so the next attempt waits 30 seconds.
                await this.RepCID_DescErroAsync(RepCid.ErrosRep.ServerErro);
            }
            return rst;
        }

        /// <summary>
        /// Errors while disconnecting are swallowed, so the finally blocks that call this never
        /// throw and never hide the result they are closing around.
        /// </summary>
        private void RepCID_FecharConexao(Controlid.RepCid cidRep)
        {
            try
            {
                cidRep.Desconectar();
            }
            catch { }
        }

        private async Task<Boolean> RepCID_PedirStatusCompletoAsync()
        {
            Boolean rst = false;
            // The full status is read at most every 5 minutes. An early call returns false, so the
            // action stays at ACAO_INICIO until then.
            if (this.cidUltPediuStatus != 0 && DifMinutos(this.cidUltPediuStatus) < 5)
            {
                return false;
            }

            // Stamped before the attempt, so a failed read also waits 5 minutes before the next
            // try. Meanwhile RunAsync keeps calling this method on every turn and gets false back.
            this.cidUltPediuStatus = Environment.TickCount;

            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    // Status is logged before each connect, whether or not the connection then
                    // opens.
                    await this.TxCMDAsync("Status");
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        String numeroREP;
                        UInt32 DatIniHVerao, DatFimHVerao, DatIniAVST, DatFimAVST, QtdeRelogioAjustado, NSRAtual;
                        try
                        {
                            await this.TxCMDAsync("Status.LerInfo");
                            // The final result is the employer read when the employer is still
                            // unknown; otherwise it is this info read. The later optional reads do
                            // not change it.
                            rst = cidRep.LerInfo(out numeroREP, out DatIniHVerao, out DatFimHVerao, 
                                out DatIniAVST, out DatFimAVST, out QtdeRelogioAjustado, out NSRAtual);                            
                            if (rst)
                            {
                                // The serial is padded to 17 digits so it can be compared with
                                // RepSerie below.
                                this.cidNumeroREP = Util.FmtZeros(numeroREP, 17);
                                // The NSR is padded to 9 digits, the same width used for the NSR
                                // field when AFD lines are split during capture.
                                this.cidUltNSR = Util.FmtZeros(NSRAtual.ToString(), 9);
                                await this.RxCMDAsync();
                            }
                        }
                        catch { }

                        try
                        {
                            // Daylight-saving dates are read once. The flag is cleared only after
                            // an employer has been sent.
                            if (!cidJaPediuHVerao)
                            {
                                await this.TxCMDAsync("Status.LerConfigHVerao");

                                // The flag is set before the read, so a failed or throwing read is
                                // not repeated until an employer send clears the flag.
                                cidJaPediuHVerao = true;
                                Int32 diaInicial, mesInicial, anoInicial, diaFinal, mesFinal, anoFinal;
                                if (cidRep.LerConfigHVerao(out anoInicial, out mesInicial, out diaInicial, out anoFinal, out mesFinal, out diaFinal)) {
                                    // A year of zero means no period is configured. It is skipped
                                    // so that DateTime is not built from zeros.
                                    if(anoInicial > 0 && anoFinal > 0)
                                    {
                                        cidDtVeraoIni = new DateTime(anoInicial, mesInicial, diaInicial);
                                        cidDtVeraoFim = new DateTime(anoFinal, mesFinal, diaFinal);
                                        if ((!Util.IsNull(cidDtVeraoIni)) && (!Util.IsNull(cidDtVeraoFim)))
                                        {
                                            // The period is shown as two dd/MM/yyyy dates, for
                                            // example "15/10/2023 a 18/02/2024".
                                            myBloq.HorVerao = cidDtVeraoIni.ToString("dd/MM/yyyy") + " a " + cidDtVeraoFim.ToString("dd/MM/yyyy");
                                        }
                                        await this.RxCMDAsync();
                                    }
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            // The model/version is read only while it is still unknown.
                            if ((this.cidModelo == null) || (this.cidModelo.Length == 0))
                            {
                                await this.TxCMDAsync("Status.GetModeloVersao");
                                // When this read fails the model stays empty, and the next status
                                // read tries again.
                                if (cidRep.GetModeloVersao(out this.cidModelo))
                                {
                                    await this.RxCMDAsync();
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            // The employer is read until a non-zero CNPJ is found.
                            if (!this.cidTemEmpregador)
                            {
                                await this.TxCMDAsync("Status.LerEmpregador");
                                if (this.modeloFabrica == MODELO_IDACCESS)
                                {
                                    rst = cidRep.iDClass_LerEmpregador(out this.cidCNPJ, out this.cidTipoDocumento,
                                        out this.cidCEI, out this.cidRazaoSocial, out this.cidEndereco, out this.cidCPF);
                                }
                                else
                                {
                                    rst = cidRep.LerEmpregador(out this.cidCNPJ, out this.cidTipoDocumento,
                                        out this.cidCEI, out this.cidRazaoSocial, out this.cidEndereco);
                                }
                                if (rst)
                                {
                                    // Values are trimmed before padding, so stray spaces from the
                                    // device do not break the comparison with the database CNPJ
                                    // below.
                                    this.cidCNPJ = Util.FmtZeros(this.cidCNPJ.Trim(), 14);
                                    this.cidCEI = Util.FmtZeros(this.cidCEI.Trim(), 12);
                                    this.cidRazaoSocial = this.cidRazaoSocial.Trim().PadRight(150, ' ');
                                    // An all-zero CNPJ means the device has no employer yet.
                                    this.cidTemEmpregador = !this.cidCNPJ.Equals("00000000000000");
                                    await this.RxCMDAsync();
                                }
                            }
                        }
                        catch { }

                        // The counts shown for the device come from tbEnvDigi rows for this
                        // device, not from the device itself.
                        using var conn = new MyConnection();

                        cidQteUsers = await conn.SQLGetIntAsync("SELECT count(0) as qte FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq, false);
                        if (Banco.Banco309)
                        {
                            // With Banco.Banco309 set there is no tipo_envio to count, so the
                            // template total is shown as 0.
                            cidQteTmpls = 0;
                        }
                        else
                        {
                            cidQteTmpls = await conn.SQLGetIntAsync("SELECT count(0) as qte FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND tipo_envio=2", false);
                            // One tbEnvDigi row with tipo_envio 2 stands for two templates; for
                            // example, 4 rows report 8.
                            cidQteTmpls *= 2;
                        }

                        myBloq.Funcionarios = cidQteUsers;
                        myBloq.Digitais = cidQteTmpls;

                        // Firmware shows the model/version text, which may still be empty if that
                        // read failed.
                        myBloq.Firmware = cidModelo;
                    }

                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }

            }
            catch
            {
            }

            if (rst)
            {
                // A successful read moves on to command polling even when a check below sets an
                // error state. With st_DadosInvalido, however, RunAsync stops all further device
                // work, so the cycle does not actually continue.
                this.cidAcaoAtual = ACAO_VERCMD;

                // Checks run in order: employer present, CNPJ matches, serial matches. The first
                // mismatch sets the state and stops the rest.
                if (!this.cidTemEmpregador)
                {
                    this.status = st_SemEmpregador;
                }
                else if (!myBloq.EmpCNPJ.Equals(this.cidCNPJ))
                {
                    await myLog.LogErroAsync("CNPJ " + this.cidCNPJ + " diferente de " + myBloq.EmpCNPJ);
                    this.status = st_DadosInvalido;
                }
                else if (!myBloq.RepSerie.Equals(this.cidNumeroREP))
                {
                    await myLog.LogErroAsync("Série " + this.cidNumeroREP + " diferente de " + myBloq.RepSerie);
                    this.status = st_DadosInvalido;
                }
                else if (this.status.Equals(st_SemEmpregador) ||
                    this.status.Equals(st_Derrubado))
                {
                    // Only these two states are promoted to st_Ativado; any other current status,
                    // such as st_Ativado itself, is left as it is.
                    this.status = st_Ativado;
                }
            }
            return await Task.FromResult(rst);
        }

        /// <summary>
        /// Used after a rejected call to tell "device refused" from "device gone".
        /// </summary>
        private bool RepCID_TesteComunicacao(Controlid.RepCid cidRep)
        {
            try
            {
                String Modelo;
                // Any successful reply counts; the model text itself is discarded.
                return cidRep.GetModeloVersao(out Modelo);
            }
            catch
            {
            }
            return false;
        }

        private async Task<Boolean> RepCID_EnviarDataHoraAsync()
        {
            Boolean rst = false;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    await this.TxCMDAsync("DataHora");
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        var dt = await Banco.DataHoraAtualAsync();
                        rst = cidRep.GravarDataHora(dt);
                        if (rst)
                        {
                            await this.RxCMDAsync();
                        }
                        else
                        {
                            // A rejected write becomes the command's error text, so the command is
                            // recorded with status 3.
                            this.cidAuxErro = "Falha de conexão!";
                        }
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }

            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
            }
            return rst;
        }

        private async Task<Boolean> RepCID_EnviarConfiguracaoAsync()
        {
            Boolean rst = false;
            try
            {
                this.cidAuxErro = "Configuração inválida";
                // A rejected or missing daylight-saving configuration leaves "Configuração
                // inválida" as the command's error.
                rst = true;

                // DatasHVeraoBloqAsync must return true before the device is contacted; the dates
                // sent are then taken from dtIniVerao and dtFimVerao.
                if (await this.DatasHVeraoBloqAsync())
                {
                    Controlid.RepCid cidRep = new Controlid.RepCid();
                    try
                    {
                        await this.TxCMDAsync("Configuração");
                        if (await this.RepCID_AbrirConexaoAsync(cidRep))
                        {
                            int ai = dtIniVerao.Year; int mi = dtIniVerao.Month; int di = dtIniVerao.Day;
                            int af = dtFimVerao.Year; int mf = dtFimVerao.Month; int df = dtFimVerao.Day;
                            // The write result comes back through the out parameter and replaces
                            // the true assigned above.
                            cidRep.GravarConfigHVerao(ai, mi, di, af, mf, df, out rst);
                            await this.RxCMDAsync();

                            if (rst)
                            {
                                // The cached period and the displayed text change only after the
                                // device accepts the new dates, and only then is the default error
                                // cleared.
                                this.cidDtVeraoIni = this.dtIniVerao;
                                this.cidDtVeraoFim = this.dtFimVerao;
                                myBloq.HorVerao = this.cidDtVeraoIni.ToString("dd/MM/yyyy") + " a " + this.cidDtVeraoFim.ToString("dd/MM/yyyy");
                                this.cidAuxErro = "";
                            }
                        }
                    }
                    finally
                    {
                        this.RepCID_FecharConexao(cidRep);
                    }

                }

            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
            }
            return rst;
        }

        private async Task<Boolean> RepCID_EnviarEmpregadorAsync()
        {
            Boolean rst = false;
            try
            {
                this.cidAuxErro = "";

                // Only the CNPJ document type is sent; the CPF field used by the iDAccess read has
                // no counterpart in this write.
                int TipoDocumento = 1;// CNPJ
                String Documento = myBloq.EmpCNPJ;
                String CEI = myBloq.EmpCEI;
                String RazaoSocial = myBloq.EmpRazao;
                String Endereco = myBloq.EmpEndereco;

                // Fields are checked before connecting. The first invalid one becomes the error.
                if ((Documento == null) || (Documento.Length != 14) || Documento.Equals("00000000000000"))
                {
                    this.cidAuxErro = "CNPJ inválido!";
                }
                else if ((RazaoSocial == null) || (RazaoSocial.Length == 0))
                {
                    this.cidAuxErro = "Razão social inválida!";
                }
                else if ((Endereco == null) || (Endereco.Length == 0))
                {
                    this.cidAuxErro = "Endereço inválido!";
                }
                else
                {
                    Controlid.RepCid cidRep = new Controlid.RepCid();
                    try
                    {
                        await this.TxCMDAsync("Empregador");
                        if(await this.RepCID_AbrirConexaoAsync(cidRep))
                        {
                            // The call's return value only decides whether the reply is logged;
                            // whether the device accepted the employer is read from rst.
                            if (cidRep.GravarEmpregador(Documento, TipoDocumento, CEI, RazaoSocial, Endereco, out rst))
                            {
                                await this.RxCMDAsync();
                            }
                            if (!rst)
                            {
                                this.cidAuxErro = "O REP rejeitou o comando!";
                            }
                            else
                            {
                                // Forces a full status re-read on the next turn.
                                this.cidAuxEnviouEmp = true;
                            }
                        }
                    }
                    finally
                    {
                        this.RepCID_FecharConexao(cidRep);
                    }

                }

            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
            }
            return await Task.FromResult(rst);
        }

        /// <summary>
        /// Reads the next user from the list prepared by CarregarUsuarios and converts it to one
        /// shape for both models. iDAccess supplies a badge number and the templates themselves;
        /// the other model supplies only a template count, so templates stays null and cracha stays
        /// 0.
        /// </summary>
        private Boolean RepCID_LerUsuarioTratado(Controlid.RepCid cidRep, out long idPass,
            out String pis,
            out String nome,
            out long cracha,
            out String senha,
            out String barras,
            out long rfid,
            out int privilegios,
            out int ndig,
            out String[] templates)
        {
            Boolean rst = false;
            // Every out value gets a default first, so a failed or throwing read still hands back
            // defined values.
            pis = "";
            nome = "";
            idPass = 0;
            cracha = 0;
            senha = "";
            barras = "";
            rfid = 0;
            privilegios = 0;
            ndig = 0;
            templates = null;
            try
            {
                long nNPis = 0;
                int ncPassagem = 0;

                // Both branches return the PIS as a number, which is then turned into a 12-digit
                // string for comparison with database PIS values.
                if (this.modeloFabrica == MODELO_IDACCESS)
                {
                    rst = cidRep.iDClass_LerUsuario(out nNPis,
                        out nome,
                        out cracha,
                        out ncPassagem,
                        out senha,
                        out barras,
                        out rfid,
                        out privilegios,
                        out templates);
                    pis = Util.FmtZeros(nNPis.ToString(), 12);
                    if (templates != null)
                        ndig = templates.Length;
                }
                else
                {
                    int lrfid = 0;
                    rst = cidRep.LerUsuario(out nNPis,
                        out nome,
                        out ncPassagem,
                        out senha,
                        out barras,
                        out lrfid,
                        out privilegios,
                        out ndig);
                    rfid = lrfid;
                }

                pis = Util.FmtZeros(nNPis.ToString(), 12);
                // The passage code from the device becomes the id_pass used for every later
                // database lookup of this person.
                idPass = ncPassagem;
                // The device returned no code, so the newest id_pass in tbFunc with the same PIS
                // is used. If there is none, the result stays 0.
                if (idPass == 0)
                {
                    String sql = "SELECT TOP 1 id_pass FROM tbFunc WHERE doc_pis = '" + pis + "' ORDER BY id_pass DESC";
                    idPass = Banco.SQLGet64Int(sql);
                }
                // A barcode of "0" means none and is stored as empty.
                if (barras.Equals("0"))
                    barras = "";

                // The inner try only guards the RFID arithmetic; a failure there keeps the other
                // values read.
                try
                {
                    if (rfid < 0)
                    {
                        // A negative RFID is folded into positive range by negating it and adding
                        // a fixed offset. For example, -5 becomes 1652787789.
                        rfid = (rfid * -1) + 1652787784;
                    }
                }
                catch { }
            }
            catch
            { }
            return rst;
        }

        private async Task<bool> RepCID_ObterListaPessoasAsync()
        {
            // rst starts true, and every failure path below sets it to false.
            bool rst = true;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    // The step name is logged only while the last connect succeeded.
                    if (this.cidUltFalhaAtivacao == 0)
                    {
                        await this.TxCMDAsync("Obter lista");
                    }
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        int qtde;
                        // CarregarUsuarios reports the number of users in qtde; the loop below
                        // then reads exactly that many, one at a time.
                        rst = cidRep.CarregarUsuarios(true, out qtde);
                        if (rst)
                        {
                            long idPass;
                            String pis;
                            String nome;
                            long cracha;
                            String senha;
                            String barras;
                            long rfid;
                            int privilegios;
                            int ndig;
                            String[] templates;
                            txPassoTot = qtde;
                            txPassoAtu = 0;
                            // The list is cleared only after the device confirmed the user load,
                            // so a failed connect or load keeps the previous list.
                            this.cidPessoas.Clear();
                            int contaF = 0;
                            // The device hands out users one by one after CarregarUsuarios. A
                            // single failed read aborts the rest and marks the whole list as
                            // failed.
                            while (contaF++ < qtde)
                            {
                                if (this.RepCID_LerUsuarioTratado(cidRep, out idPass,
                                    out pis,
                                    out nome,
                                    out cracha,
                                    out senha,
                                    out barras,
                                    out rfid,
                                    out privilegios,
                                    out ndig,
                                    out templates))
                                {
                                    Pessoa pessoa = new Pessoa();
                                    pessoa.IdPass = idPass;
                                    // SEM_ACAO is the state CompararListaAsync treats as not yet
                                    // compared, so every freshly read person will be compared.
                                    pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                    pessoa.Pis = pis;
                                    pessoa.Nome = nome;
                                    pessoa.Cracha = cracha;
                                    pessoa.Barras = barras;
                                    pessoa.Rfid = rfid;
                                    // A person with neither barcode nor RFID needs no badge
                                    // removal.
                                    pessoa.DelCrachaOk = (pessoa.Barras.Trim().Length == 0) && (pessoa.Rfid.Equals(0));
                                    // A password that does not parse as an int stays 0; for
                                    // example "" or "12a" both give 0.
                                    pessoa.Senha = 0;
                                    try
                                    {
                                        pessoa.Senha = int.Parse(senha);
                                    }
                                    catch { }
                                    pessoa.Privilegios = privilegios;
                                    pessoa.NumDigitais = ndig;
                                    pessoa.Templates.Clear();
                                    if ((templates != null) && (templates.Length > 0))
                                    {
                                        for (int t = 0; t < templates.Length; t++)
                                        {
                                            pessoa.Templates.Add(templates[t]);
                                        }
                                    }
                                    // The announced count is raised to the number of templates
                                    // actually returned.
                                    if (pessoa.Templates.Count > pessoa.NumDigitais)
                                        pessoa.NumDigitais = pessoa.Templates.Count;

                                    // People who came back without templates are left for
                                    // RepCID_ObterTemplatePessoasAsync, which skips everyone with
                                    // TemplateOk true.
                                    pessoa.TemplateOk = (pessoa.Templates.Count > 0);

                                    this.cidPessoas.Add(pessoa);
                                }
                                else
                                {
                                    rst = false;
                                    break;
                                }
                                // A stop request breaks out early; the check after the loop then
                                // marks the read as failed.
                                if (!await this.ContinuaRunAsync())
                                {
                                    break;
                                }
                                txPassoAtu++;
                            }
                        }
                        else
                        {
                            rst = false;
                        }
                    }
                    else
                    {
                        rst = false;
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }
            }
            catch
            {
                rst = false;
            }

            // A stop request marks the read as failed even when every user was read, so callers
            // never act on a list taken while shutting down.
            if (!await this.ContinuaRunAsync())
            {
                rst = false;
            }
            if (!rst)
            {
                // After more than 30 consecutive failures the counter resets and success is
                // reported, so the list step advances instead of retrying forever. In that case
                // the people list may be partial or empty.
                if (++this.cidTentativasListaREP > 30)
                {
                    this.cidTentativasListaREP = 0;
                    rst = true;  
                }
            }
            else
            {
                // On success the displayed user count becomes the number of people read from the
                // device.
                this.cidQteUsers = this.cidPessoas.Count;
                myBloq.Funcionarios = this.cidQteUsers;
            }
            return await Task.FromResult(rst);
        }

        /// <summary>
        /// Fills in templates for people whose user read returned none. For each such person,
        /// CarregarTemplatesUsuario loads the templates by PIS and LerTemplateStr hands them back
        /// one at a time, all over one connection.
        /// </summary>
        private async Task<Boolean> RepCID_ObterTemplatePessoasAsync()
        {
            Boolean rst = true;
            int totDigi = 0;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    await this.TxCMDAsync("Obter templates");
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        txPassoTot = this.cidPessoas.Count;
                        foreach(Pessoa pessoa in this.cidPessoas)
                        {
                            try
                            {
                                if (!pessoa.TemplateOk)
                                {
                                    // Only people whose templates are not yet complete are read.
                                    // An error on one person skips that person.
                                    long lPis = long.Parse(pessoa.Pis);
                                    Int32 ndigi = 0;
                                    if (cidRep.CarregarTemplatesUsuario(lPis, out ndigi))
                                    {
                                        int nLido = 0;
                                        // Reads exactly ndigi templates; for example ndigi 2 calls
                                        // LerTemplateStr twice unless a call fails first.
                                        while (nLido++ < ndigi)
                                        {
                                            string templateB64 = "";
                                            if (cidRep.LerTemplateStr(out templateB64))
                                            {
                                                pessoa.Templates.Add(templateB64);
                                                pessoa.NumDigitais = pessoa.Templates.Count;
                                            }
                                            else
                                            {
                                                rst = false;
                                                break;
                                            }
                                        }
                                        // A person counts as complete only when every announced
                                        // template was read.
                                        pessoa.TemplateOk = (pessoa.NumDigitais == ndigi);
                                    }
                                    else
                                    {
                                        // A failed template load stops the whole pass. People not
                                        // yet reached keep TemplateOk false, so a retry of this
                                        // pass picks them up.
                                        rst = false;
                                        break;
                                    }
                                }
                                // totDigi adds every person's count, including people whose
                                // templates came with the user read.
                                totDigi += pessoa.NumDigitais;
                            }
                            catch
                            {
                            }
                            if (!await this.ContinuaRunAsync())
                            {
                                break;
                            }
                            txPassoAtu++;
                        }
                    }
                    else
                    {
                        rst = false;
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }
            }
            catch
            {
                rst = false;
            }

            if (!await this.ContinuaRunAsync())
            {
                rst = false;
            }
            // The total is published only when the whole pass succeeded.
            if (rst)
            {
                cidQteTmpls = totDigi;
                myBloq.Digitais = cidQteTmpls;
            }
            return await Task.FromResult(rst);
        }

        private async Task<Boolean> RepCID_ObterFunBloqAsync()
        {
            // Handles the get-employees command. It reads users and templates from the device,
            // then rewrites tbFunBloq for this device from that list.
            Boolean rst = false;

            try
            {
                int tentativas = 0;
                // Three tries, 10 seconds apart. The same pattern is used by the other bulk
                // commands.
                while (tentativas++ < 3)
                {
                    rst = await this.RepCID_ObterListaPessoasAsync();
                    if (rst)
                        break;
                        
                    // Waits 10 seconds after every failed try, including the last one, before the
                    // outcome is judged.
                    await Task.Delay(10000);
                }

                if (!rst)
                {
                    this.cidAuxErro = "Falha de conexão!";
                }
                else if (this.cidPessoas.Count > 0)
                {
                    // Templates are read only when the device returned at least one user.
                    tentativas = 0;
                    while (tentativas++ < 3)
                    {
                        rst = await this.RepCID_ObterTemplatePessoasAsync();
                        if (rst)
                            break;
                        
                        await Task.Delay(10000);
                    }
                }

                if (!rst)
                {
                    this.cidAuxErro = "Falha de conexão!";
                }
                else if (this.cidPessoas.Count > 0 && await this.ContinuaRunAsync() && this.cidPessoas != null)
                {
                    using MyConnection conn = new MyConnection();
                    // The device snapshot replaces every earlier row for this device.
                    conn.SQLExecute("DELETE FROM tbFunBloq WHERE id_bloq=" + myBloq.IdBloq, false);
                    txPassoTot = this.cidPessoas.Count;
                    foreach (Pessoa pessoa in this.cidPessoas)
                    {
                        try
                        {
                            // An empty or all-zero PIS is not stored.
                            if (pessoa.Pis != null && pessoa.Pis.Length > 0 && !pessoa.Pis.Equals("000000000000"))
                            {
                                string nome = pessoa.Nome;
                                // Names are cut to 100 characters before they are inserted.
                                if (nome.Length > 100)
                                {
                                    nome = nome.Substring(0, 100);
                                }
                                // Privilegios above 0 is stored as Administrador, otherwise Comum.
                                // The cracha column gets the RFID when it is positive, else the
                                // barcode. Single quotes in text values are doubled so they
                                // survive the SQL string.
                                string sql = "INSERT INTO tbFunBloq (id_bloq, data, excluir, id_pass, nome, nivel, cracha, pis) VALUES (" +
                                    myBloq.IdBloq + ", GETDATE(),0, " + pessoa.IdPass + ", '" +
                                    nome.Replace("'", "''") + "', '" +
                                    (pessoa.Privilegios > 0 ? "Administrador" : "Comum") + "',  '" +
                                    (pessoa.Rfid > 0 ? pessoa.Rfid.ToString() : pessoa.Barras.Replace("'", "''")) + "',  '" +
                                    Util.FmtZeros(pessoa.Pis, 12) + "')";
                                conn.SQLExecute(sql, false);
                            }
                        }
                        catch { }
                        // Progress advances for every person, including those skipped for an empty
                        // PIS.
                        txPassoAtu++;
                    }

                }
                // Once the device list was read, the command counts as done even if some inserts
                // failed. Any failure shows through cidAuxErro.
                rst = true;
            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
            }

            if (!await this.ContinuaRunAsync())
            {
                // A stop during the command replaces any earlier error text with the closed-link
                // message, so the command is recorded as failed.
                this.cidAuxErro = "Comunicação fechada!";
            }
            return rst;
        }

        private async Task<bool> RepCID_DelPISAsync(Controlid.RepCid cidRep, String pis, long idPass, MyConnection conn)
        {
            // Removes one user and their templates from the device by PIS, then clears this
            // device's tbEnvDigi and tbFunBloq rows for that person. The caller keeps cidRep open
            // across many calls.
            Boolean rst = false;
            long imPis = 0;
            try
            {
                imPis = long.Parse(pis);
            }
            catch
            {
            }
            // A PIS that does not parse to a positive number is skipped.
            if (imPis > 0)
            {
                try
                {
                    // Success is judged by the device still answering afterwards. Database rows
                    // are removed only then, by id_pass when known, else by PIS.
                    cidRep.ApagarTemplatesUsuario(imPis, out rst);
                    cidRep.RemoverUsuario(imPis, out rst);
                    rst = this.RepCID_TesteComunicacao(cidRep);
                }
                catch
                {
                }
                try
                {
                    if (rst)
                    {
                        if (idPass > 0)
                        {
                            conn.SQLExecute("DELETE FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass, false);
                            conn.SQLExecute("DELETE FROM tbFunBloq WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass, false);
                        }
                        else
                        {
                            // Without an id_pass, tbEnvDigi rows are found through tbFunc people
                            // whose doc_pis matches, while tbFunBloq is matched on its own pis
                            // column.
                            conn.SQLExecute("DELETE FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq +
                                " AND id_pass IN (SELECT f.id_pass FROM tbFunc f WHERE f.doc_pis = '" + pis + "')", false);
                            conn.SQLExecute("DELETE FROM tbFunBloq WHERE id_bloq = " + myBloq.IdBloq + " AND pis = '" + pis + "'", false);
                        }
                    }
                }
                catch { }
            }
            return await Task.FromResult(rst);
        }

        private async Task<Boolean> RepCID_ApagarSelFunBloqAsync()
        {
            // Deletes from the device every person flagged excluir=1 in tbFunBloq for this device.
            // Each deletion goes through RepCID_DelPISAsync, which also removes the matching
            // database rows, all over one connection.
            Boolean rst = true;
            try
            {
                MyDataTable tb = await Banco.SQLSelectAsync("SELECT id_pass, pis FROM tbFunBloq WHERE id_bloq=" + 
                    myBloq.IdBloq + " AND excluir=1 ORDER BY pis");
                // A null table leaves rst true, so the command is recorded as done with nothing
                // deleted.
                if(tb != null)
                {
                    Controlid.RepCid cidRep = new Controlid.RepCid();
                    using MyConnection conn = new MyConnection();
                    try
                    {
                        await this.TxCMDAsync("Del. lista.");
                        if(await this.RepCID_AbrirConexaoAsync(cidRep))
                        {
                            // The reply is logged once the connection opens, before any deletion
                            // runs.
                            await this.RxCMDAsync();

                            // The loop ends early when the link is going down. rst stays true
                            // then, but the final check sets the closed message.
                            while (await this.ContinuaRunAsync() && tb.Read())
                            {
                                long imIdPass = 0;
                                String sPis = "";
                                long imPis = 0;
                                try
                                {
                                    imIdPass = tb.Get64Int("id_pass");
                                    sPis = tb.GetStr("pis");
                                    imPis = long.Parse(sPis);
                                }
                                catch
                                {
                                }
                                // Rows with unreadable or zero PIS are skipped. The first device
                                // failure stops the rest.
                                if (imPis > 0)
                                {
                                    if(await this.RepCID_DelPISAsync(cidRep, sPis, imIdPass, conn))
                                    {
                                        await this.RxCMDAsync("");
                                    }
                                    else
                                    {
                                        this.cidAuxErro = "Falha de conexão!";
                                        rst = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        this.RepCID_FecharConexao(cidRep);
                    }

                }
            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
                rst = false;
            }

            if (!await this.ContinuaRunAsync())
            {
                this.cidAuxErro = "Comunicação fechada!";
            }
            return rst;
        }

        private async Task<bool> RepCID_EnviarPISAsync(Controlid.RepCid cidRep,
            long idPass,
            String pis,
            String nome,
            long cracha,
            String senha,
            String barras,
            long rfid,
            int privilegios,
            System.Collections.Generic.List<string> templates,
            Boolean delecaoDeCracha,
            MyConnection conn)
        {
            // Writes one user to the device through cidRep, which the caller keeps open. The flag
            // starts false so it reflects only this call.
            cidEnviouDigital = false;
            Boolean rst = false;
            // When IniCrachaEBio is off, biometrics win: anyone sent with templates gets no
            // barcode and no RFID.
            if (!Banco.IniCrachaEBio)
            {
                if ((templates != null) && (templates.Count > 0))
                {
                    barras = "";
                    rfid = 0;
                }
                else if (barras.Equals("0"))
                    barras = "";
            }
            // The PIS must parse as a number; otherwise long.Parse throws to the caller before
            // anything is sent.
            long iPis = long.Parse(pis);
            int codigo = 0;
            try
            {
                // The id is passed to the device as an int. A value that does not fit leaves the
                // code at 0.
                codigo = int.Parse(idPass.ToString());
            }
            catch { }
            if (this.modeloFabrica == MODELO_IDACCESS)
            {
                // The template list is copied into an array for the iDAccess call; with no
                // templates, null is passed.
                string[] listaTemplates = null;
                if ((templates != null) && (templates.Count > 0))
                {
                    listaTemplates = new string[templates.Count];
                    for (int t = 0; t < templates.Count; t++)
                    {
                        listaTemplates[t] = templates[t];
                    }
                }

                cidRep.iDClass_GravarUsuario(iPis,
                    nome,
                    cracha,
                    codigo,
                    senha,
                    barras,
                    rfid,
                    privilegios,
                    listaTemplates,
                    out rst);
                    
                // Retry ladder on rejection. First the full record. Then without the barcode, if
                // one was given. Then also without RFID, if one was given. The first accepted
                // attempt wins.
                if (!rst)
                {
                    if (barras.Length > 0)
                    {
                        cidRep.iDClass_GravarUsuario(iPis,
                            nome,
                            cracha,
                            codigo,
                            senha,
                            "",
                            rfid,
                            privilegios,
                            listaTemplates,
                            out rst);
                    }
                    if ((!rst) && (rfid > 0))
                    {
                        cidRep.iDClass_GravarUsuario(iPis,
                            nome,
                            cracha,
                            codigo,
                            senha,
                            "",
                            0,
                            privilegios,
                            listaTemplates,
                            out rst);
                    }
                }
                // On iDAccess the templates travel inside the user record, so an accepted write
                // means they reached the device.
                cidEnviouDigital = (rst) && (templates != null) && (templates.Count > 0);
            }
            else
            {
                // The RFID is converted to int through its text; a value beyond int range throws
                // to the caller.
                cidRep.GravarUsuario(iPis,
                    nome,
                    codigo,
                    senha,
                    barras,
                    int.Parse(rfid.ToString()),
                    privilegios,
                    out rst);
                // The same three-step retry as on iDAccess, without templates, which this model
                // writes separately below.
                if (!rst)
                {
                    if (barras.Length > 0)
                    {
                        cidRep.GravarUsuario(iPis,
                            nome,
                            codigo,
                            senha,
                            "",
                            int.Parse(rfid.ToString()),
                            privilegios,
                            out rst);
                    }
                    if ((!rst) && (rfid > 0))
                    {
                        cidRep.GravarUsuario(iPis,
                            nome,
                            codigo,
                            senha,
                            "",
                            0,
                            privilegios,
                            out rst);
                    }
                }
            }
            // When removing a badge, a rejected write still counts as success if the device still
            // answers. The record may simply have had no badge to remove.
            if (delecaoDeCracha && (!rst))
            {
                rst = this.RepCID_TesteComunicacao(cidRep);
            }
            if (rst)
            {
                await this.RxCMDAsync("");
                // Null templates, as passed by badge removal, leave the templates already on the
                // device untouched.
                if (templates != null)
                {
                    Boolean bDelTemplatesOk;
                    if (this.modeloFabrica != MODELO_IDACCESS)
                    {
                        // On the non-iDAccess model, templates are written separately. Old ones
                        // are erased first, and nothing is written if the erase fails.
                        cidRep.ApagarTemplatesUsuario(iPis, out bDelTemplatesOk);
                        if (bDelTemplatesOk)
                        {
                            for (int iD = 0; iD < templates.Count; iD++)
                            {
                                cidRep.GravarTemplateUsuarioStr(iPis, templates[iD], out this.cidEnviouDigital);
                            }
                            // The flag ends true whenever templates were present and the erase
                            // succeeded, whatever each single template write returned.
                            this.cidEnviouDigital = templates.Count > 0;
                        }

                        // Administrators get their user record written once more after their
                        // templates.
                        if (privilegios > 0)
                        {
                            // The result of this rewrite lands in bDelTemplatesOk and does not
                            // change rst.
                            cidRep.GravarUsuario(iPis,
                                nome,
                                codigo,
                                senha,
                                barras,
                                int.Parse(rfid.ToString()),
                                privilegios,
                                out bDelTemplatesOk);
                        }
                    }
                }

                // Bookkeeping happens only for people with a known id_pass. The pending include
                // row is removed, and the sent row is recorded. tipo_envio 2 means biometrics went
                // along, 1 means they did not; older schemas without tipo_envio just refresh the
                // date.
                if (idPass > 0)
                {
                    String sSql = "DELETE FROM tbIncDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass;
                    conn.SQLExecute(sSql, false);

                    sSql = "INSERT INTO tbEnvDigi (id_bloq, id_pass, data) VALUES (" + myBloq.IdBloq + ", " + idPass + ", GETDATE())";
                    conn.SQLExecute(sSql, false);

                    if (Banco.Banco309)
                    {
                        sSql = "UPDATE tbEnvDigi SET data=GETDATE() WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass;
                        conn.SQLExecute(sSql, false);
                    }
                    else 
                    {
                        if (this.cidEnviouDigital)
                        {
                            sSql = "UPDATE tbEnvDigi SET tipo_envio=2, data=GETDATE() WHERE id_bloq = " +
                                myBloq.IdBloq + " AND id_pass = " + idPass;
                        }
                        else
                        {
                            sSql = "UPDATE tbEnvDigi SET tipo_envio=1, data=GETDATE() WHERE id_bloq = " + 
                                myBloq.IdBloq + " AND id_pass = " + idPass;
                        }
                        conn.SQLExecute(sSql, false);
                    }
                    
                }
            }
            return rst;
        }

        private async Task<bool> RepCID_ApagarCrachaPessoasAsync()
        {
            // Rewrites each person whose badge is still on the device with an empty barcode and
            // RFID 0, over one connection for the whole list. cidPessoas must already hold the
            // device list, as RepCID_ApagarCredenciaisAsync arranges.
            Boolean rst = true;

            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    await this.TxCMDAsync("Del. crachás");
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        using MyConnection conn = new MyConnection();

                        txPassoTot = this.cidPessoas.Count;
                        foreach (Pessoa pessoa in this.cidPessoas)
                        {
                            try
                            {
                                // Only people with a badge still on the device are rewritten.
                                // Their templates are not touched because null is passed.
                                if (!pessoa.DelCrachaOk)
                                {
                                    if(await this.RepCID_EnviarPISAsync(cidRep,
                                        pessoa.IdPass,
                                        pessoa.Pis,
                                        pessoa.Nome,
                                        pessoa.Cracha,
                                        pessoa.Senha.ToString(),
                                        "",
                                        0,
                                        pessoa.Privilegios,
                                        null,
                                        true,
                                        conn))
                                    {
                                        // The local entry is updated too, so a retry of this pass
                                        // skips people already done.
                                        pessoa.DelCrachaOk = true;
                                        pessoa.Barras = "";
                                        pessoa.Rfid = 0;
                                        pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                    }
                                }
                            }
                            catch { }

                            if (!await this.ContinuaRunAsync())
                            {
                                break;
                            }
                            txPassoAtu++;
                        }
                    }
                    else
                    {
                        rst = false;
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }

            }
            catch
            {
                rst = false;
            }

            if (!await this.ContinuaRunAsync())
            {
                rst = false;
            }
            return await Task.FromResult(rst);
        }

        private async Task<Boolean> RepCID_ApagarCredenciaisAsync()
        {
            // Two phases with up to three tries each: read the device users, then strip their
            // badges.
            Boolean rst = true;
            try
            {
                int tentativas = 0;
                while (tentativas++ < 3)
                {
                    rst = await this.RepCID_ObterListaPessoasAsync();
                    if (rst)
                        break;

                    await Task.Delay(10000);
                }

                if (!rst)
                {
                    this.cidAuxErro = "Falha de conexão!";
                }
                else if (this.cidPessoas.Count > 0)
                {
                    tentativas = 0;
                    while (tentativas++ < 3)
                    {
                        rst = await this.RepCID_ApagarCrachaPessoasAsync();
                        if (rst)
                            break;

                        await Task.Delay(10000);
                    }

                }
            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
                rst = false;
            }

            if (!await this.ContinuaRunAsync())
            {
                this.cidAuxErro = "Comunicação fechada!";
            }
            return rst;
        }

        private async Task<Boolean> RepCID_ApagarTemplatePessoasAsync()
        {
            // Erases templates person by person over the device list and lowers the template count
            // by the number erased.
            Boolean rst = true;
            int totDel = 0;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    await this.TxCMDAsync("Del. templates");
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        using MyConnection conn = new MyConnection();

                        txPassoTot = this.cidPessoas.Count;
                        foreach (Pessoa pessoa in this.cidPessoas)
                        {
                            try
                            {
                                // Each person's templates are erased once. A rejected erase still
                                // counts if the device answers.
                                if (!pessoa.DelDigiOk)
                                {
                                    long lPis = long.Parse(pessoa.Pis);
                                    cidRep.ApagarTemplatesUsuario(lPis, out rst);
                                    if (!rst)
                                    {
                                       rst = this.RepCID_TesteComunicacao(cidRep);
                                    }
                                    if (rst)
                                    {
                                        pessoa.DelDigiOk = true;
                                        // Uses NumDigitais from the template read; for example,
                                        // people with 2 and 1 templates lower the total by 3.
                                        totDel += pessoa.NumDigitais;
                                        // Without Banco309, the tbEnvDigi rows go back to
                                        // tipo_envio 1, which records the person as sent without
                                        // biometrics.
                                        if (!Banco.Banco309)
                                        {
                                            if (pessoa.IdPass > 0)
                                            {
                                                conn.SQLExecute("UPDATE tbEnvDigi SET tipo_envio = 1 WHERE id_bloq = " +
                                                    myBloq.IdBloq + " AND id_pass = " + pessoa.IdPass, false);
                                            }
                                            else
                                            {
                                                conn.SQLExecute("UPDATE tbEnvDigi SET tipo_envio = 1 WHERE id_bloq = " +
                                                    myBloq.IdBloq + " AND id_pass IN (SELECT f.id_pass FROM tbFunc f WHERE f.doc_pis = '" + pessoa.Pis + "')", false);
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }

                            if (!await this.ContinuaRunAsync())
                            {
                                break;
                            }
                            txPassoAtu++;
                        }
                    }
                    else
                    {
                        rst = false;
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }

            }
            catch
            {
                rst = false;
            }

            if (!await this.ContinuaRunAsync())
            {
                rst = false;
            }
            if (rst)
            {
                // The template total never goes below zero.
                if (cidQteTmpls > totDel)
                {
                    cidQteTmpls -= totDel;
                }
                else
                {
                    cidQteTmpls = 0;
                }
                myBloq.Digitais = cidQteTmpls;
            }
            return await Task.FromResult(rst);
        }

        private async Task<Boolean> RepCID_ApagarDigitaisAsync()
        {
            // Three phases with up to three tries each: read the device users, read their
            // templates so the counts are known, then erase the templates.
            Boolean rst = true;
            try
            {
                int tentativas = 0;
                while (tentativas++ < 3)
                {
                    rst = await this.RepCID_ObterListaPessoasAsync();
                    if (rst)
                        break;

                    await Task.Delay(10000);
                }

                if (!rst)
                {
                    this.cidAuxErro = "Falha de conexão!";
                }
                else if (this.cidPessoas.Count > 0)
                {
                    tentativas = 0;
                    while (tentativas++ < 3)
                    {
                        rst = await this.RepCID_ObterTemplatePessoasAsync();
                        if (rst)
                            break;

                        await Task.Delay(10000);
                    }

                }

                if (!rst)
                {
                    this.cidAuxErro = "Falha de conexão!";
                }
                else if (this.cidPessoas.Count > 0 && await this.ContinuaRunAsync())
                {
                    tentativas = 0;
                    while (tentativas++ < 3)
                    {
                        rst = await this.RepCID_ApagarTemplatePessoasAsync();
                        if (rst)
                            break;

                        await Task.Delay(10000);
                    }

                }
            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
                rst = false;
            }

            if (!await this.ContinuaRunAsync())
            {
                this.cidAuxErro = "Comunicação fechada!";
            }
            return rst;
        }

        private async Task<Boolean> RepCID_ApagarSupervisoresAsync()
        {
            Boolean rst = false;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    await this.TxCMDAsync("Del. supervisores");
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        // One ApagarAdmins call covers the whole device. Its result comes back in
                        // rst, and a rejection becomes the command error.
                        cidRep.ApagarAdmins(out rst);
                        if (rst)
                        {
                            await this.RxCMDAsync();
                        }
                        else
                        {
                            this.cidAuxErro = "Falha de conexão!";
                        }
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }

            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
            }
            return await Task.FromResult(rst);
        }

        private async Task<Pessoa> BuscarTemplatesBcoAsync(MyConnection myConn, Pessoa pessoa)
        {
            // Fills pessoa.Templates from this person's tbDigitais rows of format 5, taken in
            // ordem order, keeping at most two.
            pessoa.Templates.Clear();
            String sql = "SELECT * FROM tbDigitais WHERE id_pass = " + pessoa.IdPass +
                " AND formato=5 ORDER BY ordem";
            MyDataTable tb = await myConn.SQLSelectAsync(sql);
            if(tb != null)
            {
                String sx1 = "";
                String sx2 = "";
                while (tb.Read())
                {
                    String s1 = tb.GetStr("digital");
                    String s2 = tb.GetStr("digital_ex");
                    // Text longer than 2500 characters is stored split between digital and
                    // digital_ex; the two halves are joined here.
                    if ((s1 != null) && (s2 != null) && (s2.Length > 0))
                    {
                        s1 += s2;
                    }
                    // Stored templates may start with the 7-character marker "#CIDRP#". The marker
                    // is removed before sending.
                    if (s1.Contains("#CIDRP#"))
                    {
                        // Only two templates are kept. The first row fills slot one, and every
                        // later row overwrites slot two, so with more rows the last one wins.
                        if (sx1.Length == 0)
                        {
                            sx1 = s1.Substring(7);
                        }
                        else
                        {
                            sx2 = s1.Substring(7);
                        }
                    }
                    else
                    {
                        if (sx1.Length == 0)
                        {
                            sx1 = s1;
                        }
                        else
                        {
                            sx2 = s1;
                        }
                    }
                }
                if (sx1.Length > 0)
                {
                    pessoa.Templates.Add(sx1);
                }
                if (sx2.Length > 0)
                {
                    pessoa.Templates.Add(sx2);
                }
            }
            // With no rows, or a null table, the person ends with zero templates and TemplateOk
            // false.
            pessoa.NumDigitais = pessoa.Templates.Count;
            pessoa.TemplateOk = (pessoa.NumDigitais > 0);
            return pessoa;
        }

        /// <summary>
        /// Returns null when the person is not enabled. The barcode comes from id_colab when
        /// positive, else from the badge. The RFID equals the badge number. Levels 2 and 3 become
        /// administrators.
        /// </summary>
        private async Task<Pessoa> BuscarPessoaBcoAsync(long idPass, MyConnection conn)
        {
            Pessoa pessoa = null;
            String sql = await SelectFuncionarioHabilitadoAsync(conn, idPass);
            MyDataTable tb = await conn.SQLSelectAsync(sql);
            if(tb.Read())
            {
                pessoa = new Pessoa();
                pessoa.IdPass = idPass;
                pessoa.AcaoLista = Pessoa.SEM_ACAO;
                // PIS is padded to 12 digits, the same format RepCID_LerUsuarioTratado produces,
                // so device and database entries compare as equal strings.
                pessoa.Pis = Util.FmtZeros(tb.GetStr("doc_pis").ToString(), 12);
                pessoa.Nome = tb.GetStr("nome");
                pessoa.Cracha = tb.GetLong("cracha");
                int id_colab = tb.GetInt("id_colab");
                if (id_colab > 0)
                {
                    // FormatarCracha applies myBloq.BarrasPadrao to the chosen number.
                    pessoa.Barras = this.FormatarCracha(myBloq.BarrasPadrao, id_colab.ToString());
                }
                else
                {
                    pessoa.Barras = this.FormatarCracha(myBloq.BarrasPadrao, pessoa.Cracha.ToString());
                }
                // A formatted barcode of "0" means none.
                if (pessoa.Barras.Equals("0"))
                    pessoa.Barras = "";
                pessoa.Rfid = pessoa.Cracha;
                // DelCrachaOk starts true only when there is neither barcode nor RFID, so only
                // people with a credential enter the badge-removal pass.
                pessoa.DelCrachaOk = (pessoa.Barras.Trim().Length == 0) && (pessoa.Rfid.Equals(0));
                pessoa.Senha = tb.GetInt("senha");
                int nivel = tb.GetInt("nivel");
                if (nivel == 2 || nivel == 3)
                {
                    pessoa.Privilegios = 1;
                }
                else
                {
                    pessoa.Privilegios = 0;
                }
                pessoa.Templates.Clear();
                pessoa.NumDigitais = 0;
                pessoa = await this.BuscarTemplatesBcoAsync(conn, pessoa);
            }
            return pessoa;
        }

        private async Task<Boolean> RepCID_EnviarUmFuncionarioAsync(long idPass)
        {
            // Sends one database person by id_pass. The person needs an RFID or at least one
            // template; a barcode alone is not enough.
            Boolean rst = true;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    await this.TxCMDAsync("Env. PIS");
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        using MyConnection conn = new MyConnection();
                        Pessoa pessoa = await this.BuscarPessoaBcoAsync(idPass, conn);
                        if (pessoa != null)
                        {
                            if ((pessoa.Rfid > 0) || (pessoa.Templates.Count > 0))
                            {
                                if (!await this.RepCID_EnviarPISAsync(cidRep,
                                    pessoa.IdPass,
                                    pessoa.Pis,
                                    pessoa.Nome,
                                    pessoa.Cracha,
                                    pessoa.Senha.ToString(),
                                    pessoa.Barras,
                                    pessoa.Rfid,
                                    pessoa.Privilegios,
                                    pessoa.Templates,
                                    false,
                                    conn))
                                {
                                    rst = false;
                                    this.cidAuxErro = "Falha ao enviar PIS!";
                                }
                                else
                                {
                                    pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                    await this.RxCMDAsync();
                                }
                            }
                            else
                            {
                                rst = false;
                                this.cidAuxErro = "Sem crachá e sem biometria!";
                            }
                        }
                        else
                        {
                            rst = false;
                            this.cidAuxErro = "Não localizado ou sem permissão!";
                        }
                    }
                    else
                    {
                        rst = false;
                        // Each failure path sets cidAuxErro, which becomes the command's message.
                        this.cidAuxErro = "Falha de conexão!";
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }
            }
            catch
            {
                rst = false;
                this.cidAuxErro = "Falha de conexão!";
            }
            return rst;
        }

        private Boolean DeveAlterarDadosPessoa(Pessoa bcoPessoa, Pessoa repPessoa)
        {
            // When exactly one side is null, a rewrite is always requested.
            if(bcoPessoa != null && repPessoa == null)
            {
                return true;
            }
            if (bcoPessoa == null && repPessoa != null)
            {
                return true;
            }

            long rfid = bcoPessoa.Rfid;
            String barras = bcoPessoa.Barras;
            // The same credential rule as RepCID_EnviarPISAsync is applied before comparing. When
            // IniCrachaEBio is off and the database has templates, barcode and RFID are expected
            // to be empty on the device.
            if (!Banco.IniCrachaEBio)
            {
                if ((bcoPessoa.Templates != null) && (bcoPessoa.Templates.Count > 0))
                {
                    barras = "";
                    rfid = 0;
                }
                else if (barras.Equals("0"))
                    barras = "";
            }
            // A person needs rewriting when the barcode, RFID or template count differs from the
            // device.
            Boolean alterar = !(repPessoa.Barras.Equals(barras) &&
                repPessoa.Rfid.Equals(rfid) &&
                (repPessoa.Templates.Count == bcoPessoa.Templates.Count));
            if (!alterar)
            {
                // The badge number is compared only when both sides have a positive value. A zero
                // on either side never forces a rewrite by itself.
                if (repPessoa.Cracha > 0 && bcoPessoa.Cracha > 0)
                {
                    alterar = !(repPessoa.Cracha.Equals(bcoPessoa.Cracha));
                }
            }
            if (!alterar)
            {
                // With two templates on each side, the comparison ignores order. A rewrite happens
                // only when one of the device's templates matches neither database template.
                if ((repPessoa.Templates.Count == 2) &&
                    (repPessoa.Templates.Count == bcoPessoa.Templates.Count))
                {
                    // For example, device [A,B] against database [B,A] gives no rewrite, while
                    // device [A,C] against database [A,B] does, since C matches neither database
                    // template.
                    alterar = (!(repPessoa.Templates[0].Equals(bcoPessoa.Templates[0])) &&
                        (!(repPessoa.Templates[0].Equals(bcoPessoa.Templates[1]))));
                    if (!alterar)
                    {
                        alterar = (!(repPessoa.Templates[1].Equals(bcoPessoa.Templates[0])) &&
                        (!(repPessoa.Templates[1].Equals(bcoPessoa.Templates[1]))));
                    }
                }
            }
            return alterar;
        }

        private async Task<Boolean> ObterAutorizadosBcoAsync()
        {
            using MyConnection myConn = new MyConnection();
            // The empty-list check is taken once before the loop, so on an empty start every row
            // is appended without any lookup.
            Boolean bListaVazia = (this.cidPessoas.Count == 0);
            String sql = await this.SelectFuncionariosHabilitadosAsync(myConn, false);
            MyDataTable tb = await myConn.SQLSelectAsync(sql);
            if(tb != null)
            {
                while (tb.Read())
                {
                    Pessoa pessoa = new Pessoa();
                    pessoa.IdPass = tb.Get64Int("id_pass"); 
                    // Database people start as ACAO_ENVIAR. When merged into an existing device
                    // entry, that entry is marked for sending only if a difference is found.
                    pessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                    pessoa.Pis = Util.FmtZeros(tb.GetStr("doc_pis").ToString(), 12);
                    pessoa.Nome = tb.GetStr("nome");
                    pessoa.Cracha = tb.GetLong("cracha");
                    int id_colab = tb.GetInt("id_colab");
                    if (id_colab > 0)
                    {
                        pessoa.Barras = this.FormatarCracha(myBloq.BarrasPadrao, id_colab.ToString());
                    }
                    else
                    {
                        pessoa.Barras = this.FormatarCracha(myBloq.BarrasPadrao, pessoa.Cracha.ToString());
                    }
                    if (pessoa.Barras.Equals("0"))
                        pessoa.Barras = "";
                    pessoa.Rfid = pessoa.Cracha;
                    pessoa.DelCrachaOk = (pessoa.Barras.Trim().Length == 0) && (pessoa.Rfid.Equals(0));
                    pessoa.Senha = tb.GetInt("senha");
                    int nivel = tb.GetInt("nivel");
                    if (nivel == 2 || nivel == 3)
                    {
                        pessoa.Privilegios = 1;
                    }
                    else
                    {
                        pessoa.Privilegios = 0;
                    }
                    pessoa.Templates.Clear();
                    pessoa.NumDigitais = 0;
                    pessoa = await this.BuscarTemplatesBcoAsync(myConn, pessoa);
                    try
                    {
                        // With an empty list, every database person is added as "to send".
                        // Otherwise only changed or missing people are marked.
                        if (bListaVazia)
                        {
                            this.cidPessoas.Add(pessoa);
                        }
                        else
                        {
                            // People are matched by id_pass. First throws when nothing matches,
                            // and the empty catch turns that into null, which leads to appending
                            // the person.
                            var qrys = this.cidPessoas.Where(p => p.IdPass.Equals(pessoa.IdPass)).Select(p => p);
                            Pessoa rPessoa = null;
                            if (qrys != null)
                            {
                                try
                                {
                                    rPessoa = qrys.First();
                                }
                                catch { }
                            }
                            if (rPessoa != null)
                            {
                                // With IniManterBioREP on, device templates are kept for people
                                // with none in the database, so they are not erased.
                                if (Banco.IniManterBioREP)
                                {
                                    if (pessoa.Templates.Count == 0)
                                    {
                                        if (rPessoa.Templates.Count > 0)
                                        {
                                            pessoa.Templates.Add(rPessoa.Templates[0]);
                                        }
                                        if (rPessoa.Templates.Count > 1)
                                        {
                                            pessoa.Templates.Add(rPessoa.Templates[1]);
                                        }
                                    }
                                }
                                if (this.DeveAlterarDadosPessoa(pessoa, rPessoa))
                                {
                                    rPessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                                    // A zero badge from the database does not overwrite the badge
                                    // already held by the device entry.
                                    if (pessoa.Cracha > 0)
                                    {
                                        rPessoa.Cracha = pessoa.Cracha;
                                    }
                                    rPessoa.Barras = pessoa.Barras;
                                    rPessoa.Rfid = pessoa.Rfid;
                                    rPessoa.Templates.Clear();
                                    if (pessoa.Templates.Count > 0)
                                        rPessoa.Templates.Add(pessoa.Templates[0]);
                                    if (pessoa.Templates.Count > 1)
                                        rPessoa.Templates.Add(pessoa.Templates[1]);
                                }
                            }
                            else
                            {
                                this.cidPessoas.Add(pessoa);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Always returns true; a null table adds nobody.
            return true;
        }

        private async Task<Boolean> RepCID_EnviarTodosFuncionariosAsync()
        {
            // Sends every enabled database person to the device over one connection; a person
            // whose write is rejected keeps the sending mark.
            bool rst = true;
            try
            {
                // Starting from an empty list makes every enabled person AcaoLista 1, so everyone
                // is sent.
                this.cidPessoas.Clear();

                await this.ObterAutorizadosBcoAsync();

                if (this.cidPessoas.Count > 0)
                {
                    Controlid.RepCid cidRep = new Controlid.RepCid();
                    try
                    {
                        // The step is logged through RxCMDAsync before the connect.
                        await this.RxCMDAsync("Env. funcionários");
                        if(await this.RepCID_AbrirConexaoAsync(cidRep))
                        {
                            TxPassoTot = this.cidPessoas.Count;
                            using MyConnection conn = new MyConnection();
                            foreach (Pessoa pessoa in this.cidPessoas)
                            {
                                if (!await this.ContinuaRunAsync())
                                {
                                    break;
                                }
                                if (pessoa.AcaoLista == Pessoa.ACAO_ENVIAR)
                                {
                                    if(await this.RepCID_EnviarPISAsync(cidRep,
                                        pessoa.IdPass,
                                        pessoa.Pis,
                                        pessoa.Nome,
                                        pessoa.Cracha,
                                        pessoa.Senha.ToString(),
                                        pessoa.Barras,
                                        pessoa.Rfid,
                                        pessoa.Privilegios,
                                        pessoa.Templates,
                                        false,
                                        conn))
                                    {
                                        pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                    }
                                }
                                txPassoAtu++;
                            }


                        }
                    }
                    finally
                    {
                        this.RepCID_FecharConexao(cidRep);
                    }
                }
            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
                rst = false;
            }
            
            if (!await this.ContinuaRunAsync())
            {
                this.cidAuxErro = "Comunicação fechada!";
            }
            if (rst)
            {
                // After a full send, the list cycle restarts with a full device read.
                this.cidUltDtListaTotal = new DateTime();
                this.cidPassoLista = PASSO_LISTA_LERPISREP;
            }
            return rst;
        }

        private async Task<Boolean> ComandoPendenteAsync()
        {
            Boolean rst = false;
            // At most one pending command is fetched and handled per call.
            BloqCMD bloqCMD = await BloqCMD.ComandoPendenteAsync(myBloq.IdBloq);
            if (bloqCMD != null)
            {
                this.cidAuxErro = "";
                cidAuxEnviouEmp = false;
                try
                {
                    rst = await this.ProcessarComandoPendenteAsync(bloqCMD);
                }
                catch (Exception ex)
                {
                    this.cidAuxErro = ex.Message;
                    await this.ErroAsync(this.cidAuxErro);
                }
                // A command's outcome is taken from cidAuxErro, not from the return value. Status
                // 3 means failed, with the message; status 2 means done.
                if (this.cidAuxErro.Length > 0)
                {
                    bloqCMD.Status = 3;
                    bloqCMD.MsgRet = this.cidAuxErro;
                    await myLog.LogInfoAsync(this.cidAuxErro);
                }
                else
                {
                    bloqCMD.Status = 2;
                }
                // The outcome is saved even when the handler threw, with the exception message as
                // the error.
                await bloqCMD.GravarAsync();
            }
            // After an employer is sent, the full status is read again, including daylight-saving
            // dates. Without an employer, only commands are polled.
            if (this.cidAuxEnviouEmp)
            {
                this.cidAuxEnviouEmp = false;
                cidAcaoAtual = ACAO_INICIO;
                this.cidUltPediuStatus = 0;
                this.cidJaPediuHVerao = false;
            }
            else if (this.status.Equals(st_SemEmpregador))
            {
                this.cidAcaoAtual = ACAO_VERCMD;
            }
            else
            {
                this.cidAcaoAtual = ACAO_CAPMARCACAO;
            }
            return await Task.FromResult(rst);
        }

        private async Task<bool> RepCID_GravarDigitaisPessoa(MyConnection myConn, Pessoa pessoa, Boolean apenasNovas)
        {
            // Stores up to two device templates for one person in tbDigitais as format 5 with
            // ordem 1 and 2, then queues them for other devices. Errors are swallowed and true is
            // always returned.
            try
            {
                // Nothing is stored unless the first template is longer than 30 characters.
                // Shorter strings are not taken as templates.
                if ((pessoa != null) && (pessoa.IdPass > 0) && (pessoa.Templates != null) &&
                    (pessoa.Templates.Count > 0) && (pessoa.Templates[0].Length > 30))
                {
                    String sql = "";
                    Boolean pular = false;
                    if (apenasNovas)
                    {
                        sql = "SELECT TOP 1 id_pass FROM tbDigitais WHERE id_pass = " +
                            pessoa.IdPass + " AND formato = 5";
                        // In "new only" mode, anyone who already has a format-5 template is
                        // skipped entirely, second template included.
                        if (await myConn.SQLExistsAsync(sql))
                        {
                            pular = true;
                        }
                    }
                    if (!pular)
                    {
                        String template1 = pessoa.Templates[0];
                        // Quality and finger values are fixed per slot; the device does not supply
                        // them.
                        int qualidade1 = 60;
                        int dedo1 = 4;

                        String template2 = "";
                        if (pessoa.Templates.Count > 1)
                        {
                            template2 = pessoa.Templates[1];
                        }
                        int qualidade2 = 61;
                        int dedo2 = 7;

                        String sTemplate1 = template1;
                        String sTemplateEx1 = "";
                        // Templates are split at 2500 characters into digital and digital_ex. For
                        // example, a 3100-character template stores 2500 + 600.
                        if (sTemplate1.Length > 2500)
                        {
                            sTemplateEx1 = sTemplate1.Substring(2500, sTemplate1.Length - 2500);
                            sTemplate1 = sTemplate1.Substring(0, 2500);
                        }
                        // Single quotes are doubled after the split, so each stored half is
                        // escaped on its own.
                        sTemplate1 = sTemplate1.Replace("'", "''");
                        sTemplateEx1 = sTemplateEx1.Replace("'", "''");

                        // The Banco309 insert leaves out the qualidade and dedo columns.
                        if (Banco.Banco309)
                        {
                            sql = "INSERT INTO tbDigitais (id_pass, formato, ordem, digital, digital_ex) VALUES (" +
                                pessoa.IdPass +
                                ", 5, 1," +
                                "'" + sTemplate1 + "'" +
                                ",'" + sTemplateEx1 + "'" +
                                ")";
                        }
                        else
                        {
                            sql = "INSERT INTO tbDigitais (id_pass, formato, ordem, qualidade, digital, digital_ex, dedo) VALUES (" +
                                pessoa.IdPass +
                                ", 5, 1," + qualidade1 + "," +
                                "'" + sTemplate1 + "'" +
                                ",'" + sTemplateEx1 + "'" +
                                "," + dedo1 +
                                ")";
                        }                             
                        // The insert is tried first. When it throws, the existing row with the
                        // same id_pass, format and order is updated instead.
                        try
                        {
                            myConn.SQLExecute(sql);
                        }
                        catch
                        {
                            sql = "UPDATE tbDigitais SET digital ='" + sTemplate1 + "', digital_ex ='" + sTemplateEx1 + "' WHERE id_pass = " +
                                    pessoa.IdPass + " AND formato=5 AND ordem=1";
                            myConn.SQLExecute(sql, false);
                        }

                        // The second template is stored only when it is longer than 30 characters,
                        // the same threshold as the first.
                        if (template2.Length > 30)
                        {
                            String sTemplate2 = template2;
                            String sTemplateEx2 = "";
                            if (sTemplate2.Length > 2500)
                            {
                                sTemplateEx2 = sTemplate2.Substring(2500, sTemplate2.Length - 2500);
                                sTemplate2 = sTemplate2.Substring(0, 2500);
                            }
                            sTemplate2 = sTemplate2.Replace("'", "''");
                            sTemplateEx2 = sTemplateEx2.Replace("'", "''");

                            if (Banco.Banco309)
                            {
                                sql = "INSERT INTO tbDigitais (id_pass, formato, ordem, digital, digital_ex) VALUES (" +
                                    pessoa.IdPass +
                                    ", 5, 2," +
                                    "'" + sTemplate2 + "'" +
                                    ",'" + sTemplateEx2 + "'" +
                                    ")";
                            }
                            else
                            {
                                sql = "INSERT INTO tbDigitais (id_pass, formato, ordem, qualidade, digital, digital_ex, dedo) VALUES (" +
                                    pessoa.IdPass +
                                    ", 5, 2," + qualidade2 + "," +
                                    "'" + sTemplate2 + "'" +
                                    ",'" + sTemplateEx2 + "'" +
                                    "," + dedo2 +
                                    ")";
                            }
                            try
                            {
                                myConn.SQLExecute(sql);
                            }
                            catch
                            {
                                sql = "UPDATE tbDigitais SET digital ='" + sTemplate2 + "', digital_ex ='" + sTemplateEx2 + "' WHERE id_pass = " +
                                    pessoa.IdPass + " AND formato=5 AND ordem=2";
                                myConn.SQLExecute(sql, false);
                            }
                        }

                        // A template stored here is queued in tbIncDigi for every other device
                        // with id_modelo 22, unless it is already queued there.
                        sql = "INSERT INTO tbIncDigi (id_pass, id_bloq) SELECT " + pessoa.IdPass + ", id_bloq FROM tbBloq WHERE id_modelo = 22 AND id_bloq <> " +
                                myBloq.IdBloq +
                                " AND NOT EXISTS(select d.id_pass from tbIncDigi d where d.id_pass=" + pessoa.IdPass + " AND d.id_bloq=tbBloq.id_bloq)";
                        myConn.SQLExecute(sql, false);
                    }
                }
            }
            catch { }
            return true;
        }

        private async Task<bool> RepCID_ImportarDigitaisAsync(Boolean apenasNovas)
        {
            // Copies device templates into tbDigitais: read the users, read their templates, then
            // store each person through RepCID_GravarDigitaisPessoa. With apenasNovas true, people
            // who already have format-5 templates are skipped.
            Boolean rst = true;
            try
            {
                int tentativas = 0;
                while (tentativas++ < 3)
                {
                    rst = await this.RepCID_ObterListaPessoasAsync();
                    if (rst)
                        break;

                    await Task.Delay(10000);
                }

                if (!rst)
                {
                    this.cidAuxErro = "Falha de conexão!";
                }
                else if (this.cidPessoas.Count > 0)
                {
                    tentativas = 0;
                    while (tentativas++ < 3)
                    {
                        rst = await this.RepCID_ObterTemplatePessoasAsync();
                        if (rst)
                            break;

                        await Task.Delay(10000);
                    }

                }

                if (!rst)
                {
                    this.cidAuxErro = "Falha de conexão!";
                }
                else if (this.cidPessoas.Count > 0 && await this.ContinuaRunAsync())
                {
                    await this.TxCMDAsync("Copiando digitais");

                    txPassoTot = this.cidPessoas.Count;
                    using MyConnection myConn = new MyConnection();

                    TxPassoTot = this.cidPessoas.Count;

                    foreach(Pessoa pessoa in this.cidPessoas)
                    {
                        if (!await this.ContinuaRunAsync())
                        {
                            break;
                        }
                        await this.RepCID_GravarDigitaisPessoa(myConn, pessoa, apenasNovas);
                        txPassoAtu++;
                    }

                }
            }
            catch
            {
                this.cidAuxErro = "Falha de conexão!";
                rst = false;
            }

            if (!await this.ContinuaRunAsync())
            {
                this.cidAuxErro = "Comunicação fechada!";
            }
            return rst;
        }

        private async Task<Boolean> ProcessarComandoPendenteAsync(BloqCMD bloqCMD)
        {
            Boolean rst = false;
            
            // Handlers report failure only through cidAuxErro. This method always returns false.
            this.cidAuxErro = "";
            this.cidAuxEnviouEmp = false;

            await bloqCMD.AtualizarAsync();

            switch (bloqCMD.Comando)
            {
                // Status only reports the current link state; it does not contact the device.
                case CMD_STATUS:
                    await myLog.LogInfoAsync("Comando: Status");
                    if (this.status.Equals(Polling.st_DadosInvalido))
                    {
                        this.cidAuxErro = "Dados inválidos!";
                    }
                    else if (this.status.Equals(Polling.st_Derrubado))
                    {
                        this.cidAuxErro = "Sem comunicação...";
                    }
                    break;

                case CMD_ENVIARDATAHORA:
                    await myLog.LogInfoAsync("Comando: Envio de data/hora");
                    await this.RepCID_EnviarDataHoraAsync();
                    break;

                case CMD_ENVIARUMFUNC:
                    await myLog.LogInfoAsync("Comando: Enviar um funcionário ID:" + bloqCMD.Param1);
                    // Param1 carries the id_pass of the person to send.
                    await this.RepCID_EnviarUmFuncionarioAsync(bloqCMD.Param1);
                    break;

                case CMD_ENVIARTODOSFUNC:
                case CMD_ENVIARAUTORIZADOS:
                    await myLog.LogInfoAsync("Comando: Enviar todos os funcionários");
                    await this.RepCID_EnviarTodosFuncionariosAsync();
                    break;

                case CMD_ENVIARCONFIG:
                    await myLog.LogInfoAsync("Comando: Configuração");
                    await this.RepCID_EnviarConfiguracaoAsync();
                    break;

                case CMD_OBTERFUNCIONARIOS:
                    await myLog.LogInfoAsync("Comando: Obter funcionários");
                    await this.RepCID_ObterFunBloqAsync();
                    break;

                case CMD_APAGARSELECIONADOS:
                    await myLog.LogInfoAsync("Comando: Apagar selecionados");
                    await this.RepCID_ApagarSelFunBloqAsync();
                    break;

                case CMD_APAGARCREDENCIAIS:
                    await myLog.LogInfoAsync("Comando: Apagar credenciais");
                    await this.RepCID_ApagarCredenciaisAsync();
                    break;

                case CMD_APAGARSUPERVISORES:
                    await myLog.LogInfoAsync("Comando: Apagar supervisores");
                    await this.RepCID_ApagarSupervisoresAsync();
                    break;

                case CMD_APAGARDIGITAIS:
                    await myLog.LogInfoAsync("Comando: Apagar digitais");
                    await this.RepCID_ApagarDigitaisAsync();
                    break;

                case CMD_IMPORTARDIGITAIS:
                    await myLog.LogInfoAsync("Comando: Imp. todas digitais");
                    await this.RepCID_ImportarDigitaisAsync(false);
                    break;

                case CMD_IMPORTANOVASDIGITAIS:
                    await myLog.LogInfoAsync("Comando: Imp. digitais novas");
                    await this.RepCID_ImportarDigitaisAsync(true);
                    break;

                case CMD_OBTERAFD:
                    await myLog.LogInfoAsync("Comando: Cap. marcações/logs");
                    // Unlike the automatic capture, this runs regardless of the 30-minute
                    // interval. It also restarts that interval.
                    await this.RepCID_CapturarMarcacoesAsync();
                    break;

                case CMD_REPOSICIONARAFD:
                    {
                        await myLog.LogInfoAsync("Comando: Reposicionar ponteiro desde: " + bloqCMD.Param2);
                        // Param2 is the starting point handed to myAFD.ReposicionarPonteiroAsync.
                        if (!await myAFD.ReposicionarPonteiroAsync(bloqCMD.Param2))
                        {
                            this.cidAuxErro = "Falha ao reposicionar ponteiro";
                        }
                    }
                    break;

                case CMD_ENVIAREMPREGADOR: 
                    await myLog.LogInfoAsync("Comando: Enviar empregador");
                    await this.RepCID_EnviarEmpregadorAsync();
                    break;

                default:
                    this.cidAuxErro = "Comando desconhecido";
                    break;

            }
            return rst;
        }

        private async Task<Boolean> CompararListaAsync()
        {
            // Checks device people not yet compared against enabled database people and marks each
            // one to keep, send or remove. With 250 unchecked people, turns handle 101, 101 and
            // 48, and only the third returns true.
            Boolean rst = true;
            try
            {
                using var conn = new MyConnection();
                int conta = 0;
                this.TxPassoTot = this.cidPessoas.Count;
                // Progress is capped at 100 to match the batch size.
                if (this.TxPassoTot > 100)
                    this.TxPassoTot = 100;
                if(this.TxPassoTot > 0)
                {
                    await myLog.LogInfoAsync("Verif. lista");
                }
                foreach (Pessoa pessoa in this.cidPessoas)
                {
                    if (!await this.ContinuaRunAsync())
                    {
                        break;
                    }
                    // AcaoLista states used by the list cycle. 0 means not yet compared. 3 means
                    // compared and equal. 1 means to be written to the device. 2 means to be
                    // removed from the device.
                    if (pessoa.AcaoLista == Pessoa.SEM_ACAO)
                    {
                        pessoa.AcaoLista = Pessoa.VERIFICADO;
                        try
                        {
                            // The lookup uses both id_pass and PIS; the id_pass found in the
                            // database is then used for the full read.
                            String sql = await this.SelectFuncionarioHabilitadoAsync(conn, pessoa.IdPass, pessoa.Pis);
                            long idPass = 0;
                            MyDataTable tb = await conn.SQLSelectAsync(sql);
                            if (tb.Read())
                            {
                                idPass = tb.Get64Int("id_pass");
                            }
                            Pessoa bcoPessoa = null;
                            if (idPass > 0)
                            {
                                bcoPessoa = await this.BuscarPessoaBcoAsync(idPass, conn);
                            }
                            if (bcoPessoa == null)
                            {
                                // A device user who is not enabled in the database is marked for
                                // removal.
                                pessoa.AcaoLista = Pessoa.ACAO_EXCLUIR;
                            }
                            else
                            {
                                // When IniManterBioREP is on and the database has no templates,
                                // the device's templates are adopted. They are also saved to the
                                // database, so the comparison does not then ask for them to be
                                // erased.
                                if (Banco.IniManterBioREP)
                                {
                                    if (bcoPessoa.Templates.Count == 0)
                                    {
                                        if (pessoa.Templates.Count > 0)
                                        {
                                            bcoPessoa.Templates.Add(pessoa.Templates[0]);
                                        }
                                        if (pessoa.Templates.Count > 1)
                                        {
                                            bcoPessoa.Templates.Add(pessoa.Templates[1]);
                                        }
                                        if (bcoPessoa.Templates.Count > 0)
                                        {
                                            await this.RepCID_GravarDigitaisPessoa(conn, bcoPessoa, true);
                                        }
                                    }
                                }
                                if (this.DeveAlterarDadosPessoa(bcoPessoa, pessoa))
                                {
                                    pessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                                    pessoa.Barras = bcoPessoa.Barras;
                                    pessoa.Rfid = bcoPessoa.Rfid;
                                    pessoa.Templates.Clear();
                                    if (bcoPessoa.Templates.Count > 0)
                                    {
                                        pessoa.Templates.Add(bcoPessoa.Templates[0]);
                                    }
                                    if (bcoPessoa.Templates.Count > 1)
                                    {
                                        pessoa.Templates.Add(bcoPessoa.Templates[1]);
                                    }
                                }
                            }
                            // Comparing settles any pending include for this person, so the row is
                            // removed.
                            if (idPass > 0)
                            {
                                conn.SQLExecute("DELETE FROM tbIncDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass);
                            }
                            bcoPessoa = null;
                        }
                        catch { }
                        this.txPassoAtu++;
                        // Work is done in batches of about 100 people. A false result makes
                        // ProcessarPassoListaAsync stay on the compare step and continue with the
                        // still-unchecked people on its next turn.
                        if ((++conta > 100))
                        {
                            rst = false;
                            break;
                        }
                    }
                }
                // Progress is shown as complete at the end of each batch.
                this.txPassoAtu = this.TxPassoTot;
            }
            catch(Exception ex)
            {
                await this.ErroAsync("Verif. lista: " + ex.Message);
            }
            return rst;
        }

        private async Task<Boolean> ProcessarIncDigiAsync()
        {
            // Two phases share one counter: first apply queued includes from tbIncDigi, then mark
            // people who are no longer enabled for removal. For example, 60 includes and 40
            // removals make 100, so the step runs again.
            Boolean rst = true;
            int conta = 0;
            try
            {
                using var conn = new MyConnection();
                // The newest queued rows come first, at most 100 per turn.
                String sql = "SELECT TOP 100 id_pass FROM tbIncDigi WHERE id_bloq = " + myBloq.IdBloq + " ORDER BY data DESC";
                MyDataTable tb = await conn.SQLSelectAsync(sql);
                if (tb.Read())
                {
                    this.TxPassoTot = 100;
                    await myLog.LogInfoAsync("Verif. inc. digi.");
                    do
                    {
                        long idPass = tb.Get64Int("id_pass");
                        // The queue row is removed before processing, so a person that fails here
                        // is not retried from tbIncDigi.
                        conn.SQLExecute("DELETE FROM tbIncDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass);
                        Pessoa bcoPessoa = await this.BuscarPessoaBcoAsync(idPass, conn);
                        if (bcoPessoa != null)
                        {
                            IEnumerable<Pessoa> qry = this.cidPessoas.Where(p => p.IdPass.Equals(idPass)).Select(p => p);
                            Pessoa repPessoa = null;
                            if (qry != null)
                            {
                                try
                                {
                                    repPessoa = qry.First();
                                }
                                catch { }
                            }
                            if (repPessoa == null)
                            {
                                // A queued person who is not on the device list is appended for
                                // sending.
                                bcoPessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                                this.cidPessoas.Add(bcoPessoa);
                            }
                            else
                            {
                                // People already marked for sending are left alone; their data was
                                // just taken from the database.
                                if (repPessoa.AcaoLista != Pessoa.ACAO_ENVIAR)
                                {
                                    if (Banco.IniManterBioREP)
                                    {
                                        if (bcoPessoa.Templates.Count == 0)
                                        {
                                            if (repPessoa.Templates.Count > 0)
                                            {
                                                bcoPessoa.Templates.Add(repPessoa.Templates[0]);
                                            }
                                            if (repPessoa.Templates.Count > 1)
                                            {
                                                bcoPessoa.Templates.Add(repPessoa.Templates[1]);
                                            }
                                        }
                                    }
                                    if (this.DeveAlterarDadosPessoa(bcoPessoa, repPessoa))
                                    {
                                        repPessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                                        repPessoa.Barras = bcoPessoa.Barras;
                                        repPessoa.Rfid = bcoPessoa.Rfid;
                                        repPessoa.Templates.Clear();
                                        if (bcoPessoa.Templates.Count > 0)
                                            repPessoa.Templates.Add(bcoPessoa.Templates[0]);
                                        if (bcoPessoa.Templates.Count > 1)
                                            repPessoa.Templates.Add(bcoPessoa.Templates[1]);
                                    }
                                }
                            }
                        }
                        conta++;
                        this.txPassoAtu++;

                    } while (tb.Read() && await this.ContinuaRunAsync());
                }
                this.txPassoAtu = this.TxPassoTot;
            }
            catch (Exception ex)
            {
                await this.ErroAsync("Verif. inc. digi.: " + ex.Message);
            }

            try
            {
                if (await this.ContinuaRunAsync())
                {
                    using var conn = new MyConnection();
                    // People recorded as sent to this device but no longer enabled are marked for
                    // removal. Someone not in the device list is added as a removal entry only
                    // when a PIS of at least 10 characters is found.
                    String sql = "SELECT TOP 100 id_pass FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq +
                        " AND id_pass NOT IN (";
                    sql += await this.SelectFuncionariosHabilitadosAsync(conn, true);
                    sql += ")";
                    MyDataTable tb = await conn.SQLSelectAsync(sql);
                    if (tb.Read())
                    {
                        this.TxPassoTot = 100;
                        await myLog.LogInfoAsync("Verif. del. digi.");
                        do
                        {
                            long idPass = tb.Get64Int("id_pass");
                            if (idPass > 0)
                            {
                                // The tbEnvDigi row is deleted here; the device removal itself
                                // happens later, in the send step.
                                conn.SQLExecute("DELETE FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass);
                                IEnumerable<Pessoa> qry = this.cidPessoas.Where(p => p.IdPass.Equals(idPass)).Select(p => p);
                                Pessoa repPessoa = null;
                                if (qry != null)
                                {
                                    try
                                    {
                                        repPessoa = qry.First();
                                    }
                                    catch { }
                                }
                                if (repPessoa == null)
                                {
                                    String pis = "";
                                    String nome = "";
                                    sql = "SELECT TOP 1 f.doc_pis, p.nome FROM tbPass p INNER JOIN tbFunc f ON p.id_pass = f.id_pass WHERE p.id_pass = " + idPass;
                                    MyDataTable tbx = await conn.SQLSelectAsync(sql);
                                    if (tbx.Read())
                                    {
                                        pis = tbx.GetStr("doc_pis");
                                        nome = tbx.GetStr("nome");
                                    }
                                    if ((pis != null) && (pis.Length >= 10))
                                    {
                                        Pessoa pessoa = new Pessoa();
                                        pessoa.AcaoLista = Pessoa.ACAO_EXCLUIR;
                                        pessoa.IdPass = idPass;
                                        pessoa.Pis = pis;
                                        pessoa.Nome = nome;
                                        // DelCrachaOk true keeps this removal entry out of the
                                        // badge-removal pass.
                                        pessoa.DelCrachaOk = true;
                                        this.cidPessoas.Add(pessoa);
                                    }
                                }
                                else
                                {
                                    repPessoa.AcaoLista = Pessoa.ACAO_EXCLUIR;
                                }
                                repPessoa = null;
                            }
                            conta++;
                            this.txPassoAtu++;
                        } while (tb.Read() && await this.ContinuaRunAsync());
                    }
                    this.txPassoAtu = this.TxPassoTot;

                }
            }
            catch (Exception ex)
            {
                await this.ErroAsync("Verif. del. digi.: " + ex.Message);
            }


            // `conta` counts both phases together. A total of 100 or more returns false, so the
            // step runs again for the rest.
            if (conta >= 100)
            {
                rst = false;
            }
            return rst;
        }

        private async Task<bool> ProcessarPassoListaAsync()
        {
            Boolean rst = true;

            switch (this.cidPassoLista)
            {
                // Step order of the list cycle: read device users, read device templates, read the
                // database, compare, apply queued changes, then send. The full device read repeats
                // at most every 8 hours; otherwise the cycle jumps straight to queued changes.
                case PASSO_LISTA_LERPISREP:
                    // A default DateTime in cidUltDtListaTotal is many hours in the past, so a
                    // reset always forces a full read.
                    if (Util.IsNull(this.cidUltDtListaTotal) ||
                        Math.Abs((System.DateTime.Now - this.cidUltDtListaTotal).TotalHours) > 8)
                    {
                        // On a failed read the step stays put and is retried on the next turn.
                        if (await RepCID_ObterListaPessoasAsync())
                        {
                            this.cidTentativasListaREP = 0;
                            this.cidUltDtListaTotal = System.DateTime.Now;
                            this.cidPassoLista = PASSO_LISTA_LERDIGREP;
                        }
                    }
                    else
                    {
                        // Within 8 hours of the last full read, only queued includes and removals
                        // are applied before sending.
                        this.cidPassoLista = PASSO_LISTA_INCDIGI;
                    }
                    break;

                case PASSO_LISTA_LERDIGREP:
                    // The result of the template read is not checked; the cycle moves on either
                    // way.
                    await RepCID_ObterTemplatePessoasAsync();
                    this.cidPassoLista = PASSO_LISTA_LERBCO;
                    break;

                case PASSO_LISTA_LERBCO:
                    await ObterAutorizadosBcoAsync();
                    this.cidPassoLista = PASSO_LISTA_COMPARAR;
                    break;

                case PASSO_LISTA_COMPARAR:
                    if (await CompararListaAsync())
                    {
                        this.cidPassoLista = PASSO_LISTA_INCDIGI;
                    }
                    break;
                
                case PASSO_LISTA_INCDIGI:
                    if (await ProcessarIncDigiAsync())
                    {
                        this.cidPassoLista = PASSO_LISTA_ENVIAR;
                    }
                    break;

                // After a complete send the cycle starts over; otherwise it keeps sending in
                // batches.
                case PASSO_LISTA_ENVIAR:
                    if (await this.RepCID_EnviarListaFuncionariosAsync())
                    {
                        this.cidPassoLista = PASSO_LISTA_LERPISREP;
                    }
                    else
                    {
                        this.cidPassoLista = PASSO_LISTA_ENVIAR;
                    }
                    break;

                default:
                    this.cidPassoLista = PASSO_LISTA_LERPISREP;
                    break;
            }
            // Always true; progress is tracked in cidPassoLista.
            return rst;
        }

        private async Task<Boolean> RepCID_EnviarListaFuncionariosAsync()
        {
            // Sends or removes the people marked in cidPessoas, at most 100 per call, then
            // refreshes the displayed counts from tbEnvDigi. With 230 pending people, calls handle
            // 100, 100 and 30, and only the third returns true.
            Boolean rst = true;
            // The list is scanned for pending work first, so no connection is opened when nothing
            // is marked.
            bool temPendente = false;
            if(this.cidPessoas.Count > 0)
            {
                foreach (Pessoa pessoa in this.cidPessoas)
                {
                    if (!await this.ContinuaRunAsync())
                    {
                        break;
                    }
                    if ((pessoa.AcaoLista == Pessoa.ACAO_ENVIAR)||(pessoa.AcaoLista == Pessoa.ACAO_EXCLUIR))
                    {
                        temPendente = true;
                        break;
                    }
                }
            }
            try
            {
                if (temPendente && (this.cidPessoas.Count > 0))
                {
                    Controlid.RepCid cidRep = new Controlid.RepCid();
                    using MyConnection conn = new MyConnection();
                    try
                    {
                        if (cidUltFalhaAtivacao == 0)
                        {
                            await this.RxCMDAsync("Proc. lista");
                        }
                        if(await this.RepCID_AbrirConexaoAsync(cidRep))
                        {
                            int contaTotal = 0;
                            TxPassoTot = this.cidPessoas.Count;
                            if (TxPassoTot > 100)
                                TxPassoTot = 100;
                            foreach (Pessoa pessoa in this.cidPessoas)
                            {
                                if (!await this.ContinuaRunAsync())
                                {
                                    break;
                                }
                                // The action is cleared before sending. A failed send is not
                                // retried until the person is compared again in a later cycle.
                                int acaoLista = pessoa.AcaoLista;
                                pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                if (acaoLista == Pessoa.ACAO_ENVIAR)
                                {
                                    
                                    // The send result is not checked; the person already lost the
                                    // mark above.
                                    await this.RepCID_EnviarPISAsync(cidRep,
                                        pessoa.IdPass,
                                        pessoa.Pis,
                                        pessoa.Nome,
                                        pessoa.Cracha,
                                        pessoa.Senha.ToString(),
                                        pessoa.Barras,
                                        pessoa.Rfid,
                                        pessoa.Privilegios,
                                        pessoa.Templates,
                                        false,
                                        conn);
                                    contaTotal++;
                                }
                                else if (acaoLista == Pessoa.ACAO_EXCLUIR)
                                {
                                    await RepCID_DelPISAsync(cidRep, pessoa.Pis, pessoa.IdPass, conn);
                                    contaTotal++;
                                }

                                txPassoAtu++;

                                // At most 100 sends or removals per turn. A false result keeps the
                                // list cycle on the send step.
                                if (contaTotal >= 100)
                                {
                                    rst = false;
                                    break;
                                }
                            }

                        }
                        else
                        {
                            rst = false;
                        }
                    }
                    finally
                    {
                        this.RepCID_FecharConexao(cidRep);
                    }
                    try
                    {

                        // Totals come from tbEnvDigi rows, not from the device. The template count
                        // assumes two per person sent with biometrics; for example, 3 such rows
                        // give 6.
                        cidQteUsers = await conn.SQLGetIntAsync("SELECT count(0) as qte FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq, false);
                        if (Banco.Banco309)
                        {
                            cidQteTmpls = 0;
                        }
                        else
                        {
                            cidQteTmpls = await conn.SQLGetIntAsync("SELECT count(0) as qte FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND tipo_envio=2", false);
                            cidQteTmpls *= 2;
                        }

                        myBloq.Funcionarios = cidQteUsers;
                        myBloq.Digitais = cidQteTmpls;

                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                await this.ErroAsync("Proc. lista: " + ex.Message);
            }
            return rst;
        }

        private async Task<bool> RepCID_VerStatusREPAsync()
        {
            // Pings at most once every 5 minutes; between pings the method returns at once.
            if ((this.cidUltStatus == 0) || (DifMinutos(this.cidUltStatus) > 5))
            {
                this.cidUltStatus = Environment.TickCount;
                try
                {
                    Controlid.RepCid cidRep = new Controlid.RepCid();
                    try
                    {
                        await this.TxCMDAsync("Ping");
                        if(await this.RepCID_AbrirConexaoAsync(cidRep))
                        {
                            await this.RxCMDAsync();
                        }
                    }
                    finally
                    {
                        this.RepCID_FecharConexao(cidRep);
                    }
                }
                catch { }
                // With no reply for more than 30 minutes the link is marked down, which sends
                // RunAsync back to activation.
                if ((UltTickRX != 0) &&
                    (Polling.DifMinutos(UltTickRX) > 30))
                {
                    status = Polling.st_Derrubado;
                }
                // The status row is saved after every ping, whether or not the device answered.
                await this.GravarStatusBloqAsync();
            }
            return true;
        }

        private async Task<Boolean> RepCID_ObterAFDAsync()
        {
            // A leftover list from an earlier call is reused without contacting the device. The
            // list is cleared only at the end of RepCID_CapturarMarcacoesAsync.
            if (this.cidAFD.Count > 0)
                return true;
            bool rst = true;
            try
            {
                Controlid.RepCid cidRep = new Controlid.RepCid();
                try
                {
                    if(await this.RepCID_AbrirConexaoAsync(cidRep))
                    {
                        int nsr = 0;
                        try
                        {
                            nsr = int.Parse(myAFD.RepBcoNsr);
                        }
                        catch { }

                        // Reads start one past the last NSR the database has stored. For example,
                        // a stored "000000041" asks for NSR 42. A missing or non-numeric value
                        // parses as 0, so reading starts at NSR 1.
                        rst = cidRep.BuscarAFD(++nsr);
                        if (rst)
                        {
                            await this.RxCMDAsync();
                            String dados = "";
                            // LerAFD returns one line per call until it reports false.
                            while (cidRep.LerAFD(out dados))
                            {
                                this.cidAFD.Add(dados);
                            }
                        }

                    }
                    else
                    {
                        rst = false;
                    }
                }
                finally
                {
                    this.RepCID_FecharConexao(cidRep);
                }
            }
            catch
            {
                rst = false;
            }
            if (!await this.ContinuaRunAsync())
            {
                rst = false;
            }
            return await Task.FromResult(rst);
        }

        private async Task<Boolean> RepCID_CapturarMarcacoesAsync()
        {
            // The time is stamped before the attempt. A failed capture therefore still waits the
            // 30-minute interval used by RunAsync.
            this.cidUltCapMc = Environment.TickCount;

            Boolean rst = true;
            try
            {
                var conn = new alvoFen.MyConnection();

                // The AFD helper is prepared on this connection before any device read.
                await myAFD.IniciarAFDAsync(conn);

                // The read result is not used; whatever lines are in the buffer are processed.
                await this.RepCID_ObterAFDAsync();

                if (this.cidAFD.Count > 0)
                {
                    await TxCMDAsync("Cap. marcações/logs");

                    this.TxPassoTot = this.cidAFD.Count;
                    foreach (string dados in this.cidAFD)
                    {
                        this.txPassoAtu++;
                        // Lines of 9 characters or fewer are skipped without a log entry.
                        if (dados.Length > 9)
                        {
                            // Record layout as read here: NSR in characters 0–8, record type at 9,
                            // date at 10–17 and time at 18–21. When fewer than 22 characters are
                            // present, date and time fall back to all zeros.
                            String NSR = dados.Substring(0, 9);
                            String tipoReg = dados.Substring(9, 1);

                            String sData = "00000000";
                            String sHora = "0000";
                            if (dados.Length >= 21)
                            {
                                sData = dados.Substring(10, 8);
                                sHora = dados.Substring(18, 4);
                            }

                            // dtData keeps only the date part, with the time set to 0000.
                            DateTime dtData = AFD.AfdDataHora(sData, "0000");
                            DateTime dtMarc = AFD.AfdDataHora(sData, sHora);
                            // Only type-3 records go through SetAFDR3Async. Every other record
                            // type is logged, and only on the iDAccess model; on the other model,
                            // non-punch records are skipped.
                            if (!tipoReg.Equals(AFD.AFD_R3))
                            {
                                if (this.modeloFabrica == MODELO_IDACCESS)
                                {
                                    String tipoEvento = "0";
                                    String textoRegLog = "";
                                    if (tipoReg.Equals(AFD.AFD_R2_TROCA_REL))
                                    {
                                        // The free text is taken only when the record is long
                                        // enough. A short record keeps an empty text instead of
                                        // throwing.
                                        if (dados.Length >= 314)
                                        {
                                            textoRegLog = dados.Substring(37, 276);
                                        }
                                    }
                                    else if (tipoReg.Equals(AFD.AFD_R4_AJU_REL))
                                    {
                                        // The adjusted date and time, at offsets 22 and 30, are
                                        // formatted as the log text.
                                        textoRegLog = AFD.AfdDataHora(dados.Substring(22, 8), dados.Substring(30, 4)).ToString("dd/MM/yyyy HH:mm:ss");
                                    }
                                    else if (tipoReg.Equals(AFD.AFD_R5_SERV_TECNICO))
                                    {
                                        tipoEvento = dados.Substring(22, 1);
                                        // Service-record codes are remapped: "I" becomes "0", "E"
                                        // becomes "2", and any other letter becomes "1".
                                        if (tipoEvento.Equals("I"))
                                        {
                                            tipoEvento = "0";
                                        }
                                        else if (tipoEvento.Equals("E"))
                                        {
                                            tipoEvento = "2";
                                        }
                                        else
                                        {
                                            tipoEvento = "1";
                                        }
                                        if (dados.Length >= 88)
                                        {
                                            textoRegLog = dados.Substring(23, 64);
                                        }
                                    }
                                    else if (tipoReg.Equals(AFD.AFD_R6_LOGS))
                                    {
                                        // Log codes 01 to 06 get a fixed text; any other code
                                        // keeps an empty text.
                                        tipoEvento = dados.Substring(22, 2);
                                        if (tipoEvento.Equals("01"))
                                        {
                                            textoRegLog = "Abertura do REP por manutenção ou violação";
                                        }
                                        else if (tipoEvento.Equals("02"))
                                        {
                                            textoRegLog = "Retorno de energia";
                                        }
                                        else if (tipoEvento.Equals("03"))
                                        {
                                            textoRegLog = "Introdução de dispositivo externo na Porta Fiscal";
                                        }
                                        else if (tipoEvento.Equals("04"))
                                        {
                                            textoRegLog = "Retirada de dispositivo externo na Porta Fiscal";
                                        }
                                        else if (tipoEvento.Equals("05"))
                                        {
                                            textoRegLog = "Emissão da Relação Instantânea de Marcações";
                                        }
                                        else if (tipoEvento.Equals("06"))
                                        {
                                            textoRegLog = "Erro de impressão";
                                        }
                                    }
                                    // A record is logged only when Util.IsNull reports that dtMarc
                                    // holds a value.
                                    if (!Util.IsNull(dtMarc))
                                        await myAFD.SetAFDLogAsync(conn, dtMarc, NSR, tipoReg, tipoEvento, textoRegLog);
                                }
                            }
                            else
                            {
                                // Type-3 records carry a 12-character field at offset 22. A
                                // shorter record throws here, and the outer catch ends the whole
                                // capture with a failure message.
                                String pis = dados.Substring(22, 12);

                                // The first record the database refuses stops the loop. Records
                                // after it are left for a later capture.
                                if (!await myAFD.SetAFDR3Async(conn, myLog, dtData, dtMarc, NSR, pis))
                                {
                                    this.cidAuxErro = "Falha ao capturar!";
                                    rst = false;
                                    break;
                                }
                            }
                        }
                    }
                    this.txPassoAtu = this.TxPassoTot;

                }
            }
            catch (Exception ex)
            {
                this.cidAuxErro = "Falha ao capturar! " + ex.Message;
                await this.ErroAsync(this.cidAuxErro);
                rst = false;
            }
            // The buffer is always emptied, even after a failure, so the next capture fetches
            // fresh from the device.
            this.cidAFD.Clear();
            return await Task.FromResult(rst);
        }
    }
}
