/*
 * Drives one clock device over the WatchComm library. RunAsync activates a connection, then loops
 * until the shared communication status leaves the connected states, running one step of a fixed
 * cycle each pass: a full status request, a pending database command, punch capture, fingerprint
 * import, and an employee-list sync, followed by a throttled status check. Each top-level device
 * step opens its own connection through RepMD_AbrirConexaoAsync and closes it in a finally block,
 * while helpers such as RepMD_EnviarPISAsync and RepMD_DelPISAsync work on a connection handed to
 * them. The steps share state through fields: mdAcaoAtual and mdPassoLista pick the next step,
 * tick-count fields throttle each step, mdPessoas queues employees to send or delete, and
 * mdPessoasRep and mdAFD buffer data read from the clock. mdAuxErro carries each command's result
 * text back to ComandoPendenteAsync, which stores it on the command row.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using System.IO;
using System.Linq;
using org.pelravio.dmplight.watchComm.api;
using org.pelravio.dmplight.watchComm.business;
using org.pelravio.dmplight.watchComm.impl;
using org.pelravio.dmplight.watchComm.impl.printpoint;

namespace alvoFen.Controller
{
    /// <summary>
    /// Members not declared here, such as status, myBloq, myLog, myAFD, TxCMDAsync, RxCMDAsync, the
    /// txPasso progress counters and the DifSegundos/DifMinutos helpers, are used as they come from
    /// Polling.
    /// </summary>
    class PollingMADIS : Polling
    {
        /// <summary>
        /// Endpoint actually dialed. It holds the clock's IP, or its Host text when no IP is set,
        /// and RunAsync fills it before any connection is made.
        /// </summary>
        private string ipTratado = "";
        /// <summary>
        /// Port actually dialed. RunAsync uses 3000 when the configured port is zero or negative,
        /// and with a host it may swap that default for 443, 80 or 0.
        /// </summary>
        private int portaTratada = 3000;

        /// <summary>
        /// Model ids compared with myBloq.IdModelo in RunAsync. MODELO_ANTIGO and MODELO_0705 clear
        /// modeloInmetro; the other three, and any id not listed, set it.
        /// </summary>
        private const int MODELO_ANTIGO = 7;
        private const int MODELO_0705 = 24;
        private const int MODELO_EVO = 28;
        private const int MODELO_ECO = 30;
        private const int MODELO_0706 = 33;

        //Ações==========================================================================
        const int ACAO_INICIO = 0;      //início
        /// <summary>
        /// Step values held in mdAcaoAtual. After the first successful status request the cycle
        /// runs VERCMD, CAPMARCACAO, CAPDIGI and LISTA, then returns to VERCMD.
        /// </summary>
        const int ACAO_VERCMD = 1;      //ver cmd pendente
        const int ACAO_CAPMARCACAO = 2; //cap marcações
        const int ACAO_CAPDIGI = 3;     //cap digitais
        const int ACAO_LISTA = 4;       //processar lista

        //===============================================================================
        private int modeloFabrica;
        /// <summary>
        /// Also selects the WatchComm overloads that pass myBloq.RepCPF and the INMETRO_REP
        /// protocol that needs the RSA key.
        /// </summary>
        private bool modeloInmetro;     //Modelo é Inmetro
        private bool temHOST;
        /// <summary>
        /// Key, exponent, login and password read by RepMD_LerChaveRSA from a per-serial text file.
        /// The key and exponent must both be present to open an INMETRO_REP connection.
        /// </summary>
        private string mdChavePublicaRSA = "";
        private string mdExponenteRSA = "";
        private string mdLoginRSA = "";
        private string mdSenhaRSA = "";

        /// <summary>
        /// Serial number, last NSR, firmware, CNPJ, CEI and company name as last reported by the
        /// clock. After each full status request, serial and CNPJ are checked against myBloq.
        /// </summary>
        private string mdNumeroREP = "";
        private string mdUltNSR = "";
        private string mdModelo = "";
        private string mdCNPJ = "";
        private string mdCEI = "";
        private string mdRazaoSocial = "";

        /// <summary>
        /// Tick of the last connection attempt. A non-zero value blocks new attempts for 30
        /// seconds, and a successful open resets it to 0, so 0 also means no failure hold is
        /// active.
        /// </summary>
        private int mdUltFalhaAtivacao = 0;
        private int mdAcaoAtual = ACAO_INICIO;
        /// <summary>
        /// Tick of the last full status request. A value of 0 lets the next request run at once,
        /// which is why RunAsync and ComandoPendenteAsync reset it.
        /// </summary>
        private int mdUltPediuStatus = 0;

        /// <summary>
        /// Daylight-saving range reported by the clock or last sent to it. It is shown in
        /// myBloq.HorVerao.
        /// </summary>
        DateTime mdDtVeraoIni;
        DateTime mdDtVeraoFim;
        /// <summary>
        /// Tick of the last main-loop pass. RunAsync runs a gated pass only after 3 seconds have
        /// elapsed since this tick.
        /// </summary>
        private int mdEsperaMin;
        /// <summary>
        /// Tick of the last periodic status check. A value of 0 forces a check on the next pass,
        /// which RepMD_EnviarListaFuncionariosAsync relies on after sending.
        /// </summary>
        private int mdUltStatus = 0;
        /// <summary>
        /// Count of failed list reads since activation. The 31st failure makes the read report
        /// success once, and the count then restarts.
        /// </summary>
        private int mdTentativasListaREP = 0;
        /// <summary>
        /// Ticks of the last punch capture and fingerprint import. A value of 0 means the step has
        /// not been done since activation, so it runs on its next turn.
        /// </summary>
        private int mdUltCapMc = 0;
        private int mdUltCapDigi = 0;
        /// <summary>
        /// Two-step list cycle held in mdPassoLista: first gather changes from the database, then
        /// send them to the clock.
        /// </summary>
        const int PASSO_LISTA_INCDIGI = 0;
        const int PASSO_LISTA_ENVIAR = 1;
        private int mdPassoLista = 0;
        /// <summary>
        /// Time of the last database change scan. A default value forces the next scan; otherwise
        /// the scan is skipped within 8 hours.
        /// </summary>
        DateTime mdUltDtListaTotal;
        /// <summary>
        /// Roll state code mapped from the clock's bobbin status and copied to myBloq.Bobina.
        /// </summary>
        int mdBobina;

        /// <summary>
        /// Set once the clock reports a CNPJ other than all zeros. Once it is true the employer is
        /// not read again, and nothing in this class sets it back to false.
        /// </summary>
        private bool mdTemEmpregador;
        /// <summary>
        /// Result text of the command being run. Empty means success and any other text is stored
        /// on the command row; command 42 puts a data payload here instead of an error.
        /// </summary>
        private String mdAuxErro = "";
        /// <summary>
        /// Employee and fingerprint counts from the clock, copied to myBloq.Funcionarios and
        /// myBloq.Digitais.
        /// </summary>
        private int mdQteUsers;
        private int mdQteTmpls;
        /// <summary>
        /// Checked by ComandoPendenteAsync to restart the cycle at the full status request. It is
        /// reset before each command.
        /// </summary>
        private bool mdAuxEnviouEmp;
        /// <summary>
        /// Set by RepMD_EnviarPISAsync when its last send included fingerprints. It decides the
        /// tipo_envio written to tbEnvDigi.
        /// </summary>
        private bool mdEnviouDigital;

        /// <summary>
        /// Employees queued from the database, each with an AcaoLista of send, delete or none.
        /// RepMD_EnviarListaFuncionariosAsync and RepMD_EnviarTodosFuncionariosAsync act on this
        /// list.
        /// </summary>
        private List<Pessoa> mdPessoas = new List<Pessoa>();
        // People read from the clock (list and fingerprints), apart from the pending sends and deletes above.
        private List<Pessoa> mdPessoasRep = new List<Pessoa>();
        /// <summary>
        /// Punch lines read by RepMD_ObterAFDAsync, each laid out as NSR (9 chars), type code,
        /// ddMMyyyyHHmm (12 chars), then PIS. RepMD_CapturarMarcacoesAsync empties it after
        /// processing.
        /// </summary>
        private List<string> mdAFD = new List<string>();

        //============================================================================
        private async Task<Boolean> ContinuaRunAsync()
        {
            // Every long loop in the class polls this and stops when the shared communication
            // status is neither connected nor connecting.
            return await Task.FromResult(Comunicacao.Status.Equals(Comunicacao.CONECTADO_OK) || Comunicacao.Status.Equals(Comunicacao.CONECTANDO));
        }

        /// <summary>
        /// Runs the clock until the connection ends. It resolves model, endpoint and port and loads
        /// the RSA key, then loops; each gated pass either activates or runs one cycle step plus
        /// the status check. When ContinuaRunAsync turns false it sets the finishing status,
        /// reports OFF, calls Desativou and saves the status.
        /// </summary>
        public async override void RunAsync()
        {
            Boolean continua;
            String passo;
            Int32 i;
            //====================================
            status = st_Ativacao;    //Inicializando         

            // Defaults used for ids not listed below: MODELO_EVO with the INMETRO_REP protocol.
            modeloFabrica = PollingMADIS.MODELO_EVO;
            modeloInmetro = true;
            try
            {
                // Any exception while reading the model id leaves the defaults in place.
                i = myBloq.IdModelo;
                if (i.Equals(PollingMADIS.MODELO_ANTIGO))
                {
                    modeloFabrica = PollingMADIS.MODELO_ANTIGO;
                    modeloInmetro = false;
                }
                else if (i.Equals(PollingMADIS.MODELO_0705))
                {
                    modeloFabrica = PollingMADIS.MODELO_0705;
                    modeloInmetro = false;
                }
                else if (i.Equals(PollingMADIS.MODELO_EVO))
                {
                    modeloFabrica = PollingMADIS.MODELO_EVO;
                    modeloInmetro = true;
                }
                else if (i.Equals(PollingMADIS.MODELO_ECO))
                {
                    modeloFabrica = PollingMADIS.MODELO_ECO;
                    modeloInmetro = true;
                }
                else if (i.Equals(PollingMADIS.MODELO_0706))
                {
                    modeloFabrica = PollingMADIS.MODELO_0706;
                    modeloInmetro = true;
                }
            }
            catch { }

            // The host is used only when no usable IP is configured, so a set IP always wins over
            // the host.
            temHOST = false;
            if (myBloq.Ip.Length == 0 || myBloq.Ip.Equals("0.0.0.0"))
            {
                if ((myBloq.Host != null) && myBloq.Host.Length > 0)
                {
                    temHOST = true;
                }
            }

            // ipTratado starts as the IP. With a host it is replaced below, and myBloq.Ip is
            // overwritten with the host text as well.
            ipTratado = myBloq.Ip;
            if (myBloq.Porta <= 0)
            {
                portaTratada = 3000;
            }
            else
            {
                portaTratada = myBloq.Porta;
            }

            if (temHOST)
            {
                ipTratado = myBloq.Host;
                myBloq.Ip = myBloq.Host;
                // Only a port left at the 3000 default is guessed from the host text. HTTPS is
                // tested first because any text containing HTTPS also contains HTTP. Example: a
                // host containing HTTPS with configured port 0 becomes 3000, then 443; a host with
                // neither word gets port 0.
                if (portaTratada == 3000)
                {
                    if (ipTratado.ToUpper().Contains("HTTPS"))
                    {
                        portaTratada = 443;
                    }
                    else if (ipTratado.ToUpper().Contains("HTTP"))
                    {
                        portaTratada = 80;
                    }
                    else
                    {
                        portaTratada = 0;
                    }
                }
            }

            //============================================================================
            continua = true;
            passo = "Início";
            mdAcaoAtual = ACAO_INICIO;
            mdUltPediuStatus = 0;

            // Starts the 3-second gate from now, so the first gated pass comes about 3 seconds
            // after start.
            mdEsperaMin = System.Environment.TickCount;

            // The key is read once per run, so a changed key file takes effect only when RunAsync
            // starts again.
            RepMD_LerChaveRSA();
            while (continua)
            {
                await TaskPingAsync();         
                // Only this block is gated. TaskPingAsync and the continue check run on every
                // iteration.
                if (mdEsperaMin == 0 || Polling.DifSegundos(mdEsperaMin) >= 3)
                {
                    mdEsperaMin = System.Environment.TickCount;
                    try
                    {
                        // Activation runs while the status is the initial or the dropped one. Any
                        // other status except invalid configuration runs the command cycle.
                        if (status.Equals(st_Ativacao) || status.Equals(st_Derrubado))
                        {
                            passo = "Ativação";
                            // When AguardarParaAtivar(5) returns true, the activation attempt is
                            // left for a later pass.
                            if (!AguardarParaAtivar(5))
                            {
                                if (await RepMD_AtivarConexaoAsync())
                                {
                                    // Resets the timers and counters so capture, fingerprint
                                    // import, status checks and the database scan all run on their
                                    // next turn, and the list cycle restarts at its scan step.
                                    Ativou();
                                    mdUltStatus = 0;
                                    mdUltPediuStatus = 0;
                                    mdUltDtListaTotal = new DateTime();
                                    mdTentativasListaREP = 0;
                                    mdUltCapMc = 0;
                                    mdUltCapDigi = 0;
                                    mdPassoLista = 0;
                                }
                                else if (!status.Equals(st_DadosInvalido))
                                {
                                    // Falls back to status 3, which routes the next pass back into
                                    // activation; status 5 (no RSA key) stays, so the clock stops.
                                    status = st_Derrubado; //Aguardando comunicação...
                                }
                            }
                        }
                        else if (!status.Equals(st_DadosInvalido))     //5=Verifique configuração
                        {
                            // One cycle step runs per pass, then the periodic status check, which
                            // has its own 5-minute throttle.
                            passo = "Comandos";
                            switch (mdAcaoAtual)
                            {
                                case ACAO_INICIO:
                                    // The cycle stays on ACAO_INICIO until a full status request
                                    // succeeds. The request is throttled to once every 5 minutes,
                                    // so in between this step returns without contacting the
                                    // clock.
                                    await RepMD_PedirStatusCompletoAsync();
                                    break;
                                case ACAO_VERCMD:
                                    // Runs at most one pending database command, then chooses the
                                    // next step.
                                    await ComandoPendenteAsync();
                                    break;
                                case ACAO_CAPMARCACAO:
                                    // Punch capture runs at most once every 30 minutes. A command
                                    // 80 can still force a capture at any time.
                                    if (mdUltCapMc == 0 || Polling.DifMinutos(mdUltCapMc) > 30)
                                    {
                                        await RepMD_CapturarMarcacoesAsync();
                                    }
                                    mdAcaoAtual = ACAO_CAPDIGI;
                                    break;
                                case ACAO_CAPDIGI:
                                    if (Banco.IniManterBioREP)
                                    {
                                        // Automatic import of new fingerprints runs only when
                                        // Banco.IniManterBioREP is set, and at most every 180
                                        // minutes.
                                        if (mdUltCapDigi == 0 || Polling.DifMinutos(mdUltCapDigi) > 180)
                                        {
                                            await RepMD_ImportarDigitaisAsync(true);
                                        }
                                    }
                                    mdAcaoAtual = ACAO_LISTA;
                                    break;
                                case ACAO_LISTA:
                                    // Runs one step of the scan/send list cycle per round of the
                                    // command cycle.
                                    await ProcessarPassoListaAsync();
                                    mdAcaoAtual = ACAO_VERCMD;
                                    break;
                                default:
                                    // Unknown step values restart the cycle at the full status
                                    // request.
                                    mdAcaoAtual = ACAO_INICIO;
                                    break;
                            }
                            await RepMD_VerStatusREPAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing step is logged with its phase name and the loop carries on at
                        // the next gated pass.
                        await ErroAsync(ex.Message, passo);
                    }
                }
                // Checked after every iteration, whether the gated block ran or not.
                continua = await ContinuaRunAsync();
                if (!continua)
                {
                    status = st_Desativando; //Finalizando
                }
            }
            // Reported once the loop ends, before Desativou and the final status save.
            await TxCMDAsync("OFF");
            Desativou();
            try
            {
                await GravarStatusBloqAsync();
            }
            catch { }
        }

        /// <summary>
        /// Loads key, exponent, login and password from CHAVE&lt;serial&gt;.txt in the working
        /// directory, one value per line. Key and exponent are kept as read, while login and
        /// password are trimmed. A missing or short file leaves the later fields empty, and a
        /// missing login or password makes both fall back to fixed literal values.
        /// </summary>
        private void RepMD_LerChaveRSA()
        {
            try
            {
                // Cleared first so that values from an earlier read do not survive when the file
                // is gone or unreadable.
                mdChavePublicaRSA = "";
                mdExponenteRSA = "";
                mdLoginRSA = "";
                mdSenhaRSA = "";

                String arq = Directory.GetCurrentDirectory() + "\\CHAVE" + myBloq.RepSerie + ".txt";
                if (File.Exists(arq))
                {
                    using (StreamReader sr = File.OpenText(arq))
                    {
                        String s = "";
                        if ((s = sr.ReadLine()) != null)
                        {
                            mdChavePublicaRSA = s;
                            if ((s = sr.ReadLine()) != null)
                            {
                                mdExponenteRSA = s;
                                if ((s = sr.ReadLine()) != null)
                                {
                                    mdLoginRSA = s.Trim();
                                    if ((s = sr.ReadLine()) != null)
                                    {
                                        mdSenhaRSA = s.Trim();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            if (mdLoginRSA == null || mdLoginRSA.Equals("") || mdSenhaRSA == null || mdSenhaRSA.Equals(""))
            {
                mdLoginRSA = "login";
                mdSenhaRSA = "senha";
            }
        }
        /// <summary>
        /// Activation test. It reports ON, opens a connection and closes it again at once, so
        /// success only means the clock accepted the open. A failure outside the open itself is
        /// logged as a WatchComm.dll error and returns false.
        /// </summary>
        private async Task<Boolean> RepMD_AtivarConexaoAsync()
        {
            Boolean rst = false;

            try
            {
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("ON");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        rst = true;
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch
            {
                await ErroAsync("Erro ao iniciar WatchComm.dll");
            }
            return rst;
        }
        //----------------------------------------------------------------
        private async Task<WatchComm> RepMD_AbrirConexaoAsync(WatchComm mdRep)
        {
            // Returns an opened WatchComm or null. The instance passed in is never reused: it is
            // replaced on success and set to null otherwise. The passo text records which stage
            // threw, for RepMD_TratarErroAsync to log.
            Boolean rst = false;
            String passo = "1";

            try
            {
                // After a failed attempt no new attempt is made for 30 seconds, and null comes
                // back at once. Example: a command 10 seconds after a failed open gets null and
                // reports a connection failure without trying to connect.
                if (mdUltFalhaAtivacao == 0 || Polling.DifSegundos(mdUltFalhaAtivacao) > 30)
                {
                    // Stamped before the attempt and cleared only on success, so any failure or
                    // exception keeps the 30-second hold.
                    mdUltFalhaAtivacao = System.Environment.TickCount;
                    passo = "2";
                    // An IP must answer a ping before TCP is tried. A host text skips the ping; a
                    // failed ping leaves rst false and returns null.
                    if (temHOST || Polling.PingHost(ipTratado))
                    {
                        TCPComm tcpComm = new TCPComm(ipTratado, portaTratada);
                        tcpComm.SetTimeOut(15000);
                        passo = "3";
                        // Protocol choice: INMETRO_REP with RSA credentials when modeloInmetro is
                        // set, PRINTPOINT for MODELO_0705, and PRINTPOINT_MRP for the rest.
                        // MODELO_0705 is tested on myBloq.IdModelo itself, not on modeloFabrica.
                        if (modeloInmetro)
                        {
                            passo = "4";
                            // Without key or exponent the clock is marked as invalid
                            // configuration. In that state the main loop neither activates nor
                            // runs commands.
                            if (mdChavePublicaRSA == null || mdChavePublicaRSA.Equals("") || mdExponenteRSA == null || mdExponenteRSA.Equals(""))
                            {
                                await ErroAsync("Chave RSA não encontrada!");
                                status = st_DadosInvalido; //Verifique configuração
                            }
                            else
                            {
                                passo = "5";
                                mdRep = new WatchComm(WatchProtocolType.INMETRO_REP, tcpComm, 1, "", WatchConnectionType.NEW_PROCESS, "01.00.0000", mdChavePublicaRSA, mdExponenteRSA, mdLoginRSA, mdSenhaRSA);
                                //===================================================
                                mdRep.MonitoringSendReceiveMessageEvent += new WatchComm.MonitoringSendReceiveMessage(MonitoringSendReceiveMessageListenerClient);
                                //===================================================
                                passo = "6";
                                mdRep.OpenConnection();
                                rst = true;
                            }
                        }
                        else if (myBloq.IdModelo.Equals(PollingMADIS.MODELO_0705))
                        {
                            passo = "10";
                            mdRep = new WatchComm(WatchProtocolType.PRINTPOINT, tcpComm, 1, "", WatchConnectionType.NEW_PROCESS, "01.00.0000");
                            //===================================================
                            mdRep.MonitoringSendReceiveMessageEvent += new WatchComm.MonitoringSendReceiveMessage(MonitoringSendReceiveMessageListenerClient);
                            //===================================================
                            passo = "11";
                            mdRep.OpenConnection();
                            rst = true;
                        }
                        else
                        {
                            passo = "20";
                            mdRep = new WatchComm(WatchProtocolType.PRINTPOINT_MRP, tcpComm, 1, "", WatchConnectionType.NEW_PROCESS, "01.00.0000");
                            //===================================================
                            mdRep.MonitoringSendReceiveMessageEvent += new WatchComm.MonitoringSendReceiveMessage(MonitoringSendReceiveMessageListenerClient);
                            //===================================================
                            passo = "21";
                            mdRep.OpenConnection();
                            rst = true;
                        }
                    }
                    if (rst)
                    {
                        mdUltFalhaAtivacao = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                await RepMD_TratarErroAsync(ex, passo);
            }
            // Every failure path returns null, even when an instance was built before the
            // exception.
            if (!rst)
            {
                mdRep = null;
            }
            return mdRep;
        }
        /// <summary>
        /// Subscribed to each connection's send/receive monitoring event. The messages are
        /// discarded.
        /// </summary>
        private void MonitoringSendReceiveMessageListenerClient(MonitoringSendReceiveType monitoringSendReceiveType, String monitoring)
        {
        }
        /// <summary>
        /// Accepts null and swallows close errors, so it can sit in finally blocks without
        /// replacing the exception already in flight.
        /// </summary>
        private void RepMD_FecharConexao(WatchComm mdRep)
        {
            try
            {
                if (mdRep != null)
                {
                    mdRep.CloseConnection();
                }
            }
            catch { }
        }
        /// <summary>
        /// Light status check, run at most every 5 minutes. It reports Ping and refreshes NSR,
        /// counts, daylight-saving range and roll state into myBloq, then saves the status row.
        /// Errors are swallowed and the method returns true in every case.
        /// </summary>
        private async Task<Boolean> RepMD_VerStatusREPAsync()
        {

            if (mdUltStatus == 0 || Polling.DifMinutos(mdUltStatus) > 5)
            {
                // Stamped before the attempt, so a failed check also waits the full 5 minutes.
                mdUltStatus = System.Environment.TickCount;
                try
                {
                    WatchComm mdRep = null;
                    try
                    {
                        await TxCMDAsync("Ping");
                        mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                        if (mdRep != null)
                        {
                            var printPointStatus = mdRep.GetPrintPointStatus();
                            if (printPointStatus != null)
                            {
                                // The NSR is formatted to 9 characters by Util.FmtZeros.
                                mdUltNSR = Util.FmtZeros(printPointStatus.FinallyNSR.ToString(), 9);
                                mdQteUsers = printPointStatus.EmployeesOccupation;
                                mdQteTmpls = printPointStatus.FingerPrintOccupation * 2;     //Junta as 2 digitais
                                mdDtVeraoIni = printPointStatus.DSTStart;
                                mdDtVeraoFim = printPointStatus.DSTEnd;
                                // An empty range is shown when either date is unset.
                                if (!Util.IsNull(mdDtVeraoIni) && !Util.IsNull(mdDtVeraoFim))
                                {
                                    myBloq.HorVerao = mdDtVeraoIni.ToString("dd/MM/yyyy") + " a " + mdDtVeraoFim.ToString("dd/MM/yyyy");
                                }
                                else
                                {
                                    myBloq.HorVerao = "";
                                }
                                // Roll codes stored in myBloq.Bobina: 1 installed, with or without
                                // counter; 3 missing; 2 low; 0 unknown.
                                switch (printPointStatus.BobbinState)
                                {
                                    case BobbinStateType.INSTALLED:
                                    case BobbinStateType.INSTALLED_WITH_COUNTER:
                                        mdBobina = Bloq.BOBINA_OK;
                                        break;
                                    case BobbinStateType.NOT_INSTALLED:
                                        mdBobina = Bloq.BOBINA_SEMPAPEL;
                                        break;
                                    case BobbinStateType.FEW:
                                        mdBobina = Bloq.BOBINA_POUCOPAPEL;
                                        break;
                                    default:
                                        mdBobina = Bloq.BOBINA_SEMINFO;
                                        break;
                                }

                                myBloq.Funcionarios = mdQteUsers;
                                myBloq.Digitais = mdQteTmpls;
                                myBloq.Bobina = mdBobina;
                            }
                            await RxCMDAsync();
                        }
                    }
                    finally
                    {
                        RepMD_FecharConexao(mdRep);
                    }
                }
                catch { }
                // When nothing has been received for over 30 minutes the status drops, which sends
                // the main loop back to activation. A UltTickRX of 0 means nothing received yet
                // and never triggers the drop.
                if (UltTickRX != 0 && Polling.DifMinutos(UltTickRX) > 30)
                {
                    status = st_Derrubado; //Aguardando comunicação...
                }
                // Saved on every check, whether the clock answered or not.
                await GravarStatusBloqAsync();
            }
            return true;
        }
        /// <summary>
        /// Builds the log text. By default it is the exception message; for an
        /// InvalidMessageException of that exact type, not a subclass, it is the mapped text plus
        /// field and parameter numbers when either is above zero. It returns false in every case.
        /// </summary>
        private async Task<Boolean> RepMD_TratarErroAsync(Exception ex, String passo)
        {
            String errTit = "WatchComm.dll Erro: " + ex.Message;
            try
            {
                if (ex.GetType().Equals(typeof(InvalidMessageException)))
                {
                    InvalidMessageException imex = (InvalidMessageException)ex;
                    errTit = RepMD_ConverteEnumErroPrintPoint(imex.InvalidMessageType);
                    if (imex.FieldNumber > 0 || imex.ParameterNumber > 0)
                    {
                        errTit += " Campo: " + imex.FieldNumber;
                        errTit += " Parâmetro: " + imex.ParameterNumber;
                    }
                }
            }
            catch { }
            await ErroAsync(errTit, passo);
            return false;
        }
        /// <summary>
        /// Maps library error codes to Portuguese texts used in logs. Codes not listed come back as
        /// the prefix plus the numeric value, so code 123 would read WatchComm.dll Erro: 123.
        /// </summary>
        private String RepMD_ConverteEnumErroPrintPoint(InvalidMessageType invalidMessageType)
        {
            switch (invalidMessageType)
            {
                //Erros REP + MRP
                case InvalidMessageType.MRP_MODULE_ERROR_CAPACITY_EM_UFS: return "A capacidade do módulo biométrico foi excedida.";
                case InvalidMessageType.MRP_MODULE_ERROR_MEMORY: return "O módulo biométrico retornou erro.";
                //Erros REP
                case InvalidMessageType.REP_ERROR_BIG_RECORD: return "Cartão com mais dígitos que o programado.";
                case InvalidMessageType.REP_ERROR_DUPLICATE_FINGERPRINT: return "Digital duplicada.";
                case InvalidMessageType.REP_EQUIPMENT_ENABLE: return "O equipamento já está ativado.";
                case InvalidMessageType.REP_EQUIPMENT_NOT_VIOLATED: return "O equipamento não está violado.";
                case InvalidMessageType.REP_EQUIPMENT_PROHIBITED: return "O equipamento não foi ativado.";
                case InvalidMessageType.REP_EQUIPMENT_WITHOUT_EMPLOYER: return "O equipamento está sem empregador.";
                case InvalidMessageType.REP_FINGERPRINT_ERROR: return "Falha no módulo biométrico.";
                case InvalidMessageType.REP_INVALID_FIELD: return "Campo não fornecido.";
                case InvalidMessageType.REP_INVALID_FUNCTION: return "Função não permitida.";
                case InvalidMessageType.REP_INVALID_PARAMETERS: return "Dados inválidos.";
                case InvalidMessageType.REP_INVALID_REGISTER: return "Digital inválida.";
                case InvalidMessageType.REP_INVALID_TYPE: return "Contrasenha inválida.";
                case InvalidMessageType.REP_NON_STANDARD_MESSAGE: return "Protocolo inválido.";
                case InvalidMessageType.REP_NON_STANDARD_MODULE_ERROR: return "A MRP retornou erro.";
                case InvalidMessageType.REP_NON_STANDARD_NO_MEMORY: return "Memória cheia.";
                case InvalidMessageType.REP_NON_STANDARD_UNKNOWN_FUNCTION: return "Função desconhecida.";
                case InvalidMessageType.RPT_NON_STANDARD_NO_DATA_AVAILABLE: return "Não existem dados para serem transmitidos.";
                case InvalidMessageType.RPT_NON_STANDARD_MEPAM_FINGER_ERASING: return "Processando limpeza de digitais.";
                case InvalidMessageType.RPT_NON_STANDARD_MEPAM_ACESSS_LIST_ERASING: return "Processando limpeza de credenciais.";
                case InvalidMessageType.RPT_NON_STANDARD_MEPAM_WAITING_FOR_DATE_CHANGED: return "Aguardando atualização de Data e Hora.";
                case InvalidMessageType.RPT_NON_STANDARD_LIST_EMPTY: return "Tamanho da Lista não Inicializada.";

                //Erros Horus USB MRP
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_INVALID_COMMAND: return "Função desconhecida.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_INVALID_PARAMETERS: return "Dados inválidos.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_NO_MEMORY: return "Memória cheia.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_PENDING_REP_RESPONSE: return "REP Ocupado.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_RECORD_BIG: return "Cartão com muitos dígitos.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_ERROR_MEMORY_ALLOCATION: return "Erro de alocação de memória.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_INVALID_FINGERPRINT: return "Biometria inválida.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_DUPLIC_FINGERPRINT: return "Biometria duplicada.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_INVALID_FIELD: return "Campo não disponível.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_INVALID_PROTOCOL: return "Protocolo inválido.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_DISABLED_RESPONSE: return "Equipamento sem ativação.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_ENABLED_RESPONSE: return "Equipamento já ativado.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_INVALID_FUNCTION: return "Função não permitida.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_NOT_EMPLOYER_RESPONSE: return "Equipamento sem empregador.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_NOT_VIOLATED_RESPONSE: return "Equipamento não violado.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_INVALID_REGISTER: return "Erro de contrasenha.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_FINGERPRINT_FULL: return "Módulo biométrico cheio.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_FINGERPRINT_ERROR: return "Erro no módulo biométrico.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_MRP_ERROR: return "Erro na MRP.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_NO_DATA: return "Sem dados.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_MEPAM_ERASE_FINGERPRINT_ERROR: return "Processo de apagamento de biometria em execução.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_MEPAM_ERASE_ADM_ERROR: return "Processo de apagamento de credenciais em execução.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_SD_CARD_ERROR: return "Falha no SDCard.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_MEPAM_WAITING_FOR_DATE_CHANGED: return "Aguardando alteração de data e hora.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_UNSET_SERIAL_NUMBER_ERROR: return "Número de fabricação não inicializado.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_CHANGE_MRP_ERROR: return "MRP trocada.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_RANDOM_NUMBER_ERROR: return "Número randômico não recebido.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_READ_SERIAL_NUMBER_ERROR: return "Falha ao ler o número de fabricação.";
                case InvalidMessageType.MRP_HORUS_NON_STANDARD_CABINET_VIOLATED: return "Gabinete violado.";
                //Erros Horus MRP
                case InvalidMessageType.MRP_NON_STANDARD_NO_DATA: return "MRP - Sem dados";
                case InvalidMessageType.MRP_NON_STANDARD_ERROR: return "MRP - Erro";
                case InvalidMessageType.MRP_NON_STANDARD_NO_SERIAL_NUMBER: return "MRP - Número de fabricação não configurado.";
                case InvalidMessageType.MRP_NON_STANDARD_NO_EMPLOYER: return "MRP - Empregador não configurado.";
                case InvalidMessageType.MRP_NON_STANDARD_REP_ALREADY_CONFIGURED: return "MRP - Número de fabricação já configurado.";
                case InvalidMessageType.MRP_NON_STANDARD_INVALID_DATA: return "MRP - Dados inválidos.";
                case InvalidMessageType.MRP_NON_STANDARD_READER_NOT_FOUND: return "MRP - Leitor não encontrado.";
                case InvalidMessageType.MRP_NON_STANDARD_REGISTRIES_COULD_NOT_BE_FOUND: return "MRP - Sem registros.";
                case InvalidMessageType.MRP_NON_STANDARD_NO_MEMORY: return "MRP - Memória cheia.";
                case InvalidMessageType.MRP_NON_STANDARD_WRITE_ERROR: return "MRP - Erro de escrita.";
                case InvalidMessageType.MRP_NON_STANDARD_READ_ERROR: return "MRP - Erro de leitura.";
                case InvalidMessageType.MRP_NON_STANDARD_NOT_FOUND: return "MRP - Não encontrado.";
                case InvalidMessageType.MRP_NON_STANDARD_INVALID_PARAMETER: return "MRP - Parâmetro inválido.";
                case InvalidMessageType.MRP_NON_STANDARD_RTC_ERROR: return "MRP - Erro no RTC.";
                case InvalidMessageType.MRP_NON_STANDARD_SD_CARD_ERROR: return "MRP - Erro no SDCard.";
                case InvalidMessageType.MRP_NON_STANDARD_ERROR_GENERIC_ERROR: return "MRP - Erro genérico.";

                //Erros Horus REP
                case InvalidMessageType.REP_NON_STANDARD_INITIALIZING: return "REP - Inicializando.";
                case InvalidMessageType.REP_NON_STANDARD_NO_DATA: return "REP - Sem dados.";
                case InvalidMessageType.REP_NON_STANDARD_ERROR: return "REP - Erro.";
                case InvalidMessageType.REP_NON_STANDARD_NO_SERIAL_NUMBER: return "REP - Número de fabricação não configurado.";
                case InvalidMessageType.REP_NON_STANDARD_NO_EMPLOYER: return "REP - Empregador não configurado.";
                case InvalidMessageType.REP_NON_STANDARD_INVALID_DATA: return "REP - Dados inválidos.";
                case InvalidMessageType.REP_NON_STANDARD_READ_ERROR: return "REP - Erro de leitura.";
                case InvalidMessageType.REP_NON_STANDARD_NOT_FOUND: return "REP - Não encontrado.";
                case InvalidMessageType.REP_NON_STANDARD_NO_CHANGES: return "REP - Sem alterações.";
                case InvalidMessageType.REP_NON_STANDARD_SAME_EMPLOYER: return "REP - Mesmo empregador.";
                case InvalidMessageType.REP_NON_STANDARD_EMPLOYER_NOT_FOUND: return "REP - Empregador não encontrado.";
                case InvalidMessageType.REP_NON_STANDARD_COMMUNICATION_WAITING: return "REP - Comunicação em espera.";
                case InvalidMessageType.REP_NON_STANDARD_ERROR_COMMUNICATION: return "REP - Erro de comunicação.";
                case InvalidMessageType.REP_NON_STANDARD_IN_PROCESS: return "REP - Em processo.";
                case InvalidMessageType.REP_NON_STANDARD_ERROR_GENERIC_ERROR: return "REP - Erro genérico.";
                case InvalidMessageType.REQUEST_SESSION_KEY: return "Chave AES falhou";
                case InvalidMessageType.LOGIN_NOT_AUTHORIZED: return "Login não autorizado";
                case InvalidMessageType.SAVE_LOGIN_FAILED: return "Salvar login falhou";
                case InvalidMessageType.NO_LOGGED_USER: return "Nenhum usuário logado";
                case InvalidMessageType.INVALID_MODEL: return "Modelo do equipamento inválido";
                case InvalidMessageType.WRONG_PASSWORD: return "Senha inválida";
                case InvalidMessageType.REQUEST_180_RECOGNITION: return "Reconhecimento biométrico 180° não permitido";
                //Erros Horus REP
                case InvalidMessageType.PIS_NOT_FOUND: return "Pis não cadastrado";
                case InvalidMessageType.SD_CARD_NOT_FUNCTION: return "MICROSD - Não está funcionando";
                case InvalidMessageType.SD_CARD_ERROR_ADDR_MEM: return "MICROSD - Memóraia ADDR inválida";
                case InvalidMessageType.SD_CARD_ERROR_MEM_OVERFLOW: return "MICROSD - Estouro de memória";
                case InvalidMessageType.SD_CARD_ERROR_ERASE_PAGE: return "MICROSD - Falha ao apagar página";
                case InvalidMessageType.SD_CARD_REGISTRIES_PAGE_WRITE_ERROR: return "MICROSD - Falha na escrita";
                case InvalidMessageType.SD_CARD_REGISTRIES_PAGE_READ_ERROR: return "MICROSD - Falha na leitura";
                case InvalidMessageType.SD_CARD_SECTOR_PAGE_READ_ERROR: return "MICROSD - Falha ao ler página";
                case InvalidMessageType.SD_CARD_COMPARE_PAGE_ERROR: return "MICROSD - Falha na comparação";
                case InvalidMessageType.SD_CARD_MOVE_PAGE_ERROR: return "MICROSD - Falha ao mover página";
                case InvalidMessageType.SD_CARD_INIT_REGISTRY_ERROR: return "MICROSD - Falha na inicialização";
                case InvalidMessageType.SD_CARD_SAVE_CONFIG_ERROR: return "MICROSD - Falha na leitura de configuração";
                case InvalidMessageType.SD_CARD_READ_SECTOR_ERROR: return "MICROSD - Setor danificado";
                case InvalidMessageType.INVALID_SEQUENTIAL_NUMBER_EVENT: return "Número sequencial do evento inválido";
                case InvalidMessageType.CABINET_SENSOR_NOT_INITIALIZED: return "Sensor de Gabinete não inicializado";
                case InvalidMessageType.CLIENT_CONNECTION_ACTIVE: return "Conexão client ativa";
                case InvalidMessageType.FW_KEY_INCORRECT: return "Chave do binário inválida";
                case InvalidMessageType.FW_INVALID_HEADER_CKSUM: return "Erro no checksum do cabeçalho do binário";
                case InvalidMessageType.FW_INVALID_PRODUCT_NAME_SIZE: return "Nome do projeto ou nome da placa excedeu o limite";
                case InvalidMessageType.FW_INVALID_BOARD_NAME: return "Nome da placa inválido";
                case InvalidMessageType.FW_INVALID_SIZE: return "Tamanho do binário excedeu o limite";
                case InvalidMessageType.FW_INVALID_SIGNATURE: return "Erro na assinatura do binário";
                case InvalidMessageType.FINGERPRINTS_QUANTITY_DIFFERENT: return "Quantidade diferente de templates entre a memória do equipamento e o módulo biométrico";
                default: return "WatchComm.dll Erro: " + (int)invalidMessageType;
            }
        }

        /// <summary>
        /// Full status request, run at most once per 5 minutes; inside that window it returns false
        /// without contacting the clock. It reads status data, then reads the employer until one
        /// has been found. Each read has its own catch, so success depends only on the connection
        /// opening. On success the cycle moves to ACAO_VERCMD and the status is set from the
        /// employer and serial checks.
        /// </summary>
        private async Task<Boolean> RepMD_PedirStatusCompletoAsync()
        {
            Boolean rst = false;
            if (mdUltPediuStatus != 0 && Polling.DifMinutos(mdUltPediuStatus) < 5)
            {
                return false;
            }

            // Stamped before the attempt, so a failed request also waits 5 minutes. RunAsync and
            // ComandoPendenteAsync set the field to 0 to skip that wait.
            mdUltPediuStatus = System.Environment.TickCount;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("Status");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        String passo = "1";
                        // Success is decided by the connection alone, so the reads below may still
                        // fail individually.
                        rst = true;
                        try
                        {
                            await TxCMDAsync("Status.LerInfo");
                            var printPointStatus = mdRep.GetPrintPointStatus();
                            if (printPointStatus != null)
                            {
                                // The serial is formatted to 17 characters. It must equal
                                // myBloq.RepSerie exactly, or the checks below set invalid
                                // configuration.
                                mdNumeroREP = Util.FmtZeros(printPointStatus.SerialNumber, 17);
                                mdUltNSR = Util.FmtZeros(printPointStatus.FinallyNSR.ToString(), 9);
                                mdModelo = printPointStatus.FirmwareVersion;
                                mdQteUsers = printPointStatus.EmployeesOccupation;
                                mdQteTmpls = printPointStatus.FingerPrintOccupation * 2;     //Junta as 2 digitais
                                mdDtVeraoIni = printPointStatus.DSTStart;
                                mdDtVeraoFim = printPointStatus.DSTEnd;
                                if (!Util.IsNull(mdDtVeraoIni) && !Util.IsNull(mdDtVeraoFim))
                                {
                                    myBloq.HorVerao = mdDtVeraoIni.ToString("dd/MM/yyyy") + " a " + mdDtVeraoFim.ToString("dd/MM/yyyy");
                                }
                                else
                                {
                                    myBloq.HorVerao = "";
                                }
                                // Same roll mapping as in RepMD_VerStatusREPAsync.
                                switch (printPointStatus.BobbinState)
                                {
                                    case BobbinStateType.INSTALLED:
                                    case BobbinStateType.INSTALLED_WITH_COUNTER:
                                        mdBobina = Bloq.BOBINA_OK;
                                        break;
                                    case BobbinStateType.NOT_INSTALLED:
                                        mdBobina = Bloq.BOBINA_SEMPAPEL;
                                        break;
                                    case BobbinStateType.FEW:
                                        mdBobina = Bloq.BOBINA_POUCOPAPEL;
                                        break;
                                    default:
                                        mdBobina = Bloq.BOBINA_SEMINFO;
                                        break;
                                }
                                await RxCMDAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            await RepMD_TratarErroAsync(ex, passo);
                        }

                        passo = "10";

                        try
                        {
                            // The employer is read only until one has been found. After that the
                            // stored CNPJ is reused for the checks below.
                            if (!mdTemEmpregador)
                            {
                                await TxCMDAsync("Status.LerEmpregador");
                                var printPointEmployerMessage = mdRep.InquiryEmployeer();
                                if (printPointEmployerMessage != null)
                                {
                                    // CNPJ is formatted to 14 characters and CEI to 12; the name
                                    // is trimmed and padded with spaces to 150.
                                    mdCNPJ = Util.FmtZeros(printPointEmployerMessage.CPF_CNPJ, 14);
                                    mdCEI = Util.FmtZeros(printPointEmployerMessage.CEI, 12);
                                    mdRazaoSocial = printPointEmployerMessage.Name.Trim().PadRight(150, ' ');
                                    // An all-zero 14-character CNPJ counts as no employer, so the
                                    // employer is requested again on the next full status request.
                                    mdTemEmpregador = !mdCNPJ.Equals("00000000000000");
                                    await RxCMDAsync();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            await RepMD_TratarErroAsync(ex, passo);
                        }

                        // Copied even when the status read failed; in that case values from an
                        // earlier read remain.
                        myBloq.Funcionarios = mdQteUsers;
                        myBloq.Digitais = mdQteTmpls;
                        myBloq.Firmware = mdModelo;
                        myBloq.Bobina = mdBobina;
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch (Exception ex)
            {
                await RepMD_TratarErroAsync(ex, "");
            }

            // Checks run in order: no employer, then CNPJ mismatch, then serial mismatch. Only
            // when all pass does a no-employer or dropped status move to communicating; other
            // statuses are left unchanged.
            if (rst)
            {
                mdAcaoAtual = ACAO_VERCMD;

                if (!mdTemEmpregador)
                {
                    status = st_SemEmpregador; //Sem empregador
                }
                else if (!myBloq.EmpCNPJ.Equals(mdCNPJ))
                {
                    await myLog.LogErroAsync("CNPJ " + mdCNPJ + " diferente de " + myBloq.EmpCNPJ);
                    status = st_DadosInvalido; //Verifique configuração
                }
                else if (!myBloq.RepSerie.Equals(mdNumeroREP))
                {
                    await myLog.LogErroAsync("Série " + mdNumeroREP + " diferente de " + myBloq.RepSerie);
                    status = st_DadosInvalido; //Verifique configuração
                }
                else if (status.Equals(st_SemEmpregador) || status.Equals(st_Derrubado))
                {
                    status = st_Ativado; //Comunicando
                }
            }
            return await Task.FromResult(rst);
        }

        /// <summary>
        /// Fetches one pending command for this clock, runs it and writes the outcome back. An
        /// empty mdAuxErro stores status 2; text of up to 1200 characters stores status 3, is kept
        /// as the message and is logged; longer text stores status 2 with the text as returned
        /// data. The next step is chosen even when no command was pending.
        /// </summary>
        private async Task<Boolean> ComandoPendenteAsync()
        {
            Boolean rst = false;
            BloqCMD bloqCMD = await BloqCMD.ComandoPendenteAsync(myBloq.IdBloq);
            if (bloqCMD != null)
            {
                mdAuxErro = "";
                mdAuxEnviouEmp = false;
                try
                {
                    rst = await ProcessarComandoPendenteAsync(bloqCMD);                    
                }
                catch (Exception ex)
                {
                    // An exception thrown out of a command becomes its error text and is also
                    // logged.
                    mdAuxErro = ex.Message;
                    await ErroAsync(mdAuxErro);
                }
                if (mdAuxErro.Length > 0)
                {
                    // The command 42 payload is at least 1202 characters long, so it lands in the
                    // status 2 branch as data.
                    if (mdAuxErro.Length > 1200)
                    {
                        bloqCMD.Status = 2;
                    }
                    else
                    {
                        bloqCMD.Status = 3;
                    }
                    bloqCMD.MsgRet = mdAuxErro;
                    if (bloqCMD.Status.Equals(3))
                    {
                        await myLog.LogInfoAsync(mdAuxErro);
                    }
                }
                else
                {
                    bloqCMD.Status = 2;
                }
                await bloqCMD.GravarAsync();
            }
            // With no employer the cycle keeps polling commands and skips the capture, fingerprint
            // and list steps. Otherwise it moves on to punch capture.
            if (mdAuxEnviouEmp)
            {
                mdAcaoAtual = ACAO_INICIO;
                mdUltPediuStatus = 0;
            }
            else if (status.Equals(st_SemEmpregador))
            {
                mdAcaoAtual = ACAO_VERCMD;
            }
            else
            {
                mdAcaoAtual = ACAO_CAPMARCACAO;
            }
            return await Task.FromResult(rst);
        }
        /// <summary>
        /// Refreshes the command row, then dispatches on its code. Each branch reports its outcome
        /// through mdAuxErro, which the caller stores; an unknown code sets an error text.
        /// </summary>
        private async Task<Boolean> ProcessarComandoPendenteAsync(BloqCMD bloqCMD)
        {
            Boolean rst = false;
            mdAuxErro = "";
            mdAuxEnviouEmp = false;
            await bloqCMD.AtualizarAsync();
            switch (bloqCMD.Comando)
            {
                case 1:
                    await myLog.LogInfoAsync("Comando: Status");
                    // The status command reports an error only when the clock is in invalid
                    // configuration or dropped. Otherwise it succeeds with an empty message.
                    if (status.Equals(st_DadosInvalido))
                    {
                        mdAuxErro = "Dados inválidos!";
                    }
                    else if (status.Equals(st_Derrubado))
                    {
                        mdAuxErro = "Sem comunicação...";
                    }
                    break;
                //CMD_DATAHORA
                case 22:
                    await myLog.LogInfoAsync("Comando: Envio de data/hora");
                    await RepMD_EnviarDataHoraAsync();
                    break;
                //CMD_ENVIARID
                case 23:
                    await myLog.LogInfoAsync("Comando: Enviar um funcionário ID:" + bloqCMD.Param1);
                    // Param1 is the person id, and Param2 equal to "1" also sends that person's
                    // fingerprints.
                    await RepMD_EnviarUmFuncionarioAsync(bloqCMD.Param1, bloqCMD.Param2 == "1");
                    break;
                //CMD_ENVIARLISTA
                case 24:
                // Codes 24 and 44 both send the full authorized list.
                case 44:
                    await myLog.LogInfoAsync("Comando: Enviar todos os funcionários");
                    await RepMD_EnviarTodosFuncionariosAsync();
                    break;
                //CMD_CONFIGREP
                case 25:
                    await myLog.LogInfoAsync("Comando: Configuração");
                    await RepMD_EnviarConfiguracaoAsync();
                    break;
                //CMD_OBTERLISTA
                case 26:
                    await myLog.LogInfoAsync("Comando: Obter funcionários");
                    await RepMD_ObterFunBloqAsync();
                    break;
                //CMD_APAGARID
                case 27:
                    await myLog.LogInfoAsync("Comando: Apagar selecionados");
                    await RepMD_ApagarSelFunBloqAsync();
                    break;
                case 30:
                    await myLog.LogInfoAsync("Comando: Apagar credenciais");
                    await RepMD_ApagarCredenciaisAsync();
                    break;
                //CMD_APAGARSUPER
                case 31:
                    await myLog.LogInfoAsync("Comando: Apagar supervisores");
                    await RepMD_ApagarSupervisoresAsync();
                    break;
                //CMD_APAGARDIGI
                case 32:
                    await myLog.LogInfoAsync("Comando: Apagar digitais");
                    await RepMD_ApagarDigitaisAsync();
                    break;
                //CMD_OBTERDIGITAIS
                case 40:
                    await myLog.LogInfoAsync("Comando: Imp. todas digitais");
                    await RepMD_ImportarDigitaisAsync(false);
                    break;
                //CMD_OBTERDIGINOVAS
                case 41:
                    await myLog.LogInfoAsync("Comando: Imp. digitais novas");
                    await RepMD_ImportarDigitaisAsync(true);
                    break;
                //CMD_OBTERDIGPIS
                case 42:
                    await myLog.LogInfoAsync("Comando: Imp. digitais do PIS");
                    // Param2 carries the PIS whose fingerprints come back as the command's data.
                    await RepMD_ImportarPISDigitaisAsync(bloqCMD.Param2);
                    break;
                //CMD_CAPTURARAFD
                case 80:
                    await myLog.LogInfoAsync("Comando: Cap. marcações/logs");
                    await RepMD_CapturarMarcacoesAsync();
                    break;
                //NSR0
                case 89:
                    await myLog.LogInfoAsync("Comando: Reposicionar ponteiro desde: " + bloqCMD.Param2);
                    // Param2 is handed to myAFD.ReposicionarPonteiroAsync as the starting point. A
                    // false result becomes the command's error.
                    if (!await myAFD.ReposicionarPonteiroAsync(bloqCMD.Param2))
                    {
                        mdAuxErro = "Falha ao reposicionar ponteiro";
                    }
                    break;
                default:
                    mdAuxErro = "Comando desconhecido";
                    break;
            }
            return rst;
        }

        /// <summary>
        /// Sets the clock's date and time from Banco.DataHoraAtualAsync rather than the local
        /// machine clock; Inmetro models also get myBloq.RepCPF. A failed open or an exception
        /// leaves Falha de conexão! in mdAuxErro.
        /// </summary>
        private async Task<Boolean> RepMD_EnviarDataHoraAsync()
        {
            Boolean rst = false;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("DataHora");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        DateTime timeNow = await Banco.DataHoraAtualAsync();
                        if (modeloInmetro)
                        {
                            mdRep.SetDateTime(timeNow, myBloq.RepCPF);
                        }
                        else
                        {
                            mdRep.SetDateTime(timeNow);
                        }
                        rst = true;
                        await RxCMDAsync();
                    }
                    else
                    {
                        mdAuxErro = "Falha de conexão!";
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch (Exception ex)
            {
                await RepMD_TratarErroAsync(ex, "");
                mdAuxErro = "Falha de conexão!";
            }
            return rst;
        }
        /// <summary>
        /// Sends three settings as one partial batch: the daylight-saving range when
        /// DatasHVeraoBloqAsync returns true, plus automatic line advance and automatic cut.
        /// mdAuxErro starts as Configuração inválida and is cleared only if still unchanged after
        /// sending. A rejected range therefore keeps its own message while the other settings still
        /// go out, and a failed open keeps the initial text.
        /// </summary>
        private async Task<Boolean> RepMD_EnviarConfiguracaoAsync()
        {

            Boolean rst = false;

            try
            {
                mdAuxErro = "Configuração inválida";
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("Configuração");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        if (await DatasHVeraoBloqAsync())
                        {
                            rst = false;
                            try
                            {
                                if (modeloInmetro)
                                {
                                    // dtIniVerao and dtFimVerao are not declared in this class;
                                    // they are read right after DatasHVeraoBloqAsync returned
                                    // true.
                                    mdRep.AddParcialConfiguration(ParcialConfigurationType.DST, dtIniVerao, dtFimVerao, myBloq.RepCPF);
                                }
                                else
                                {
                                    mdRep.AddParcialConfiguration(ParcialConfigurationType.DST, dtIniVerao, dtFimVerao);
                                }
                                rst = true;
                            }
                            catch
                            {
                                mdAuxErro = "Horário de verão inválido!";
                            }
                            // The displayed range changes only when the library accepted the new
                            // range.
                            if (rst)
                            {
                                await RxCMDAsync();
                                mdDtVeraoIni = dtIniVerao;
                                mdDtVeraoFim = dtFimVerao;
                                myBloq.HorVerao = mdDtVeraoIni.ToString("dd/MM/yyyy") + " a " + mdDtVeraoFim.ToString("dd/MM/yyyy");
                            }
                        }

                        // These settings are only queued by AddParcialConfiguration; they reach
                        // the clock together in SendParcialSettings.
                        mdRep.AddParcialConfiguration(ParcialConfigurationType.AUTO_ADVANCE_LINE, EPrintPointAdvanceSizeType.SMALL);
                        mdRep.AddParcialConfiguration(ParcialConfigurationType.AUTO_CUT, EPrintPointCutType.ON);
                        mdRep.SendParcialSettings();

                        rst = true;
                        if (mdAuxErro.Equals("Configuração inválida"))
                        {
                            mdAuxErro = "";
                        }
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch (Exception ex)
            {
                await RepMD_TratarErroAsync(ex, "");
                mdAuxErro = "Falha de conexão!";
            }
            return rst;
        }
        /// <summary>
        /// Copies the clock's employee list into tbFunBloq for this clock. If every read fails, the
        /// command reports a connection failure. An empty list leaves the table untouched;
        /// otherwise all rows for the clock are deleted and one row is inserted per person with a
        /// PIS.
        /// </summary>
        private async Task<Boolean> RepMD_ObterFunBloqAsync()
        {
            Boolean rst = false;
            try
            {
                Int32 tentativas = 0;
                // At most three reads, each failed one followed by a 5-second wait.
                while (tentativas++ < 3)
                {
                    if (await RepMD_ObterListaPessoasAsync())
                    {
                        rst = true;
                        break;
                    }
                    await Task.Delay(5000);
                }
                if (!rst)
                {
                    mdAuxErro = "Falha de conexão!";
                }
                else if (mdPessoasRep.Count > 0)
                {
                    if (await ContinuaRunAsync())
                    {
                        if (mdPessoasRep != null)
                        {
                            using MyConnection myConn = new MyConnection();
                            // All rows for the clock are removed before the inserts, so the table
                            // reflects only this read.
                            myConn.SQLExecute("DELETE FROM tbFunBloq WHERE id_bloq=" + myBloq.IdBloq, false);
                            txPassoTot = mdPessoasRep.Count;
                            foreach (Pessoa p in mdPessoasRep)
                            {
                                try
                                {
                                    // People without a PIS are skipped. Names are cut to 100
                                    // characters and single quotes are doubled for the SQL text.
                                    if (p.Pis != null && p.Pis.Length > 0)
                                    {
                                        String nome = p.Nome;
                                        if (nome.Length > 100)
                                        {
                                            nome = nome.Substring(0, 100);
                                        }
                                        // Badge column takes the numeric badge when above zero,
                                        // else the raw credential text, and the PIS is formatted
                                        // to 12. Rows are stored with excluir 0, id_pass 0 and
                                        // level Comum.
                                        String sql = "INSERT INTO tbFunBloq " +
                                                        "(id_bloq, data, excluir, id_pass, nome, nivel, cracha, pis) VALUES (" +
                                                        myBloq.IdBloq + ", " +
                                                        "GETDATE()," +
                                                        "0, " +
                                                        "0, " +
                                                        "'" + nome.Replace("'", "''") + "', " +
                                                        "'Comum', " +
                                                        " '" + (p.Cracha > 0 ? p.Cracha.ToString() : (p.Barras ?? "").Replace("'", "''")) + "', " +
                                                        " '" + Util.FmtZeros(p.Pis, 12).Replace("'", "''") + "')";
                                        myConn.SQLExecute(sql, false);
                                    }
                                }
                                catch { }
                            }
                            txPassoAtu += 1;
                        }
                    }
                }
                rst = true;
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
            }
            // A stop request overrides the message, even after a successful copy.
            if (!await ContinuaRunAsync())
            {
                mdAuxErro = "Comunicação fechada!";
            }
            return rst;
        }        
        /// <summary>
        /// Reads the employee list page by page into mdPessoasRep. Each person takes the first
        /// credential as badge text, parsed to a number when possible, and the password when
        /// numeric. Failures count in mdTentativasListaREP, and enough of them turn the result into
        /// success so retry loops end.
        /// </summary>
        private async Task<Boolean> RepMD_ObterListaPessoasAsync()
        {
            Boolean rst = true;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    // The Obter lista report is skipped while a connection failure hold is active.
                    if (mdUltFalhaAtivacao == 0)
                    {
                        await TxCMDAsync("Obter lista");
                    }
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        // InquiryEmployeeList returns the first page. Each
                        // ConfirmationReceiptEmployeeList call below returns the next page, and
                        // null ends the paging.
                        PrintPointEmployee[] pessoas = mdRep.InquiryEmployeeList();
                        rst = pessoas != null;
                        if (rst)
                        {
                            txPassoTot = 100;
                            txPassoAtu = 0;
                            // Cleared only after the first page arrived, so a failed read leaves
                            // the previous contents in place.
                            mdPessoasRep.Clear();
                            while (pessoas != null)
                            {
                                foreach (PrintPointEmployee p in pessoas)
                                {
                                    String nome = p.Name;
                                    String val;
                                    if (p.Credentials != null && p.Credentials.Count() > 0)
                                    {
                                        val = p.Credentials[0].Credential;
                                    }
                                    else
                                    {
                                        // No credential gives badge 0 and text "0". A non-numeric
                                        // credential keeps its text in Barras with badge 0, and a
                                        // non-numeric password becomes 0.
                                        val = "0";
                                    }
                                    Int64 crac = 0;
                                    try
                                    {
                                        crac = Int64.Parse(val);
                                    }
                                    catch { }
                                    String pis = p.Pis;
                                    String pass = p.Password;

                                    Pessoa pessoa = new Pessoa();
                                    pessoa.IdPass = 0;
                                    pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                    pessoa.Pis = Util.FmtZeros(pis, 12);
                                    pessoa.Nome = nome;
                                    pessoa.Cracha = crac;
                                    pessoa.Barras = val;
                                    pessoa.Senha = 0;
                                    try
                                    {
                                        pessoa.Senha = int.Parse(pass);
                                    }
                                    catch { }
                                    pessoa.Privilegios = 0;
                                    pessoa.NumDigitais = 0;
                                    mdPessoasRep.Add(pessoa);

                                    if (!await ContinuaRunAsync())
                                    {
                                        break;
                                    }
                                    // The list length is unknown, so the progress total grows by
                                    // 50 whenever the count comes within 20 of it. Example:
                                    // starting from 100, reaching 80 raises it to 150, and
                                    // reaching 130 raises it to 200.
                                    if (txPassoAtu >= txPassoTot - 20)
                                    {
                                        txPassoTot += 50;
                                    }
                                    txPassoAtu++;
                                }
                                pessoas = mdRep.ConfirmationReceiptEmployeeList();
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
                    RepMD_FecharConexao(mdRep);
                    // Progress is shown as complete whatever the outcome.
                    txPassoAtu = txPassoTot;
                }
            }
            catch
            {
                rst = false;
            }

            if (!await ContinuaRunAsync())
            {
                rst = false;
            }
            //=============
            if (!rst)
            {
                // Not reset on success, so failures add up from activation. Example: the 31st
                // failure resets the count to 0 and returns true, and later failures count again
                // from 1.
                mdTentativasListaREP++;
                if (mdTentativasListaREP > 30)
                {
                    mdTentativasListaREP = 0;
                    rst = true;
                }
            }
            return await Task.FromResult(rst);
        }

        /// <summary>
        /// Loads up to two stored templates for the person in this clock's biometric format,
        /// ordered by ordem. Each row is digital joined with digital_ex, and only texts carrying
        /// the 7-character marker count. A template becomes one finger digit (stored ordem minus
        /// one, capped at 9) followed by the text after the marker, the form RepMD_EnviarPISAsync
        /// expects. Example: ordem 3 with marker plus ABC gives 2ABC.
        /// </summary>
        private async Task<Pessoa> BuscarTemplatesBcoAsync(MyConnection myConn, Pessoa pessoa)
        {
            pessoa.Templates.Clear();
            // Biometric module id 8 gets no templates: the list stays empty and NumDigitais
            // becomes 0.
            if (myBloq.IdModbio == 8)
            {
                return pessoa;
            }
            String sqlDig = "SELECT * FROM tbDigitais WHERE id_pass = " + pessoa.IdPass + " AND formato=" + myBloq.IdModbio + " ORDER BY ordem";
            MyDataTable tbDigitais = await myConn.SQLSelectAsync(sqlDig);
            if (tbDigitais != null)
            {
                String templ0 = "";
                String templ1 = "";
                while (tbDigitais.Read())
                {
                    String dig = tbDigitais.GetStr("digital");
                    String dig_ex = tbDigitais.GetStr("digital_ex");
                    // digital_ex holds the overflow beyond 2500 characters written by
                    // RepMD_ImportarDigitaisAsync, so joining the two restores the full text.
                    if (dig != null && dig_ex != null && dig_ex.Length > 0)
                    {
                        dig += dig_ex;
                    }

                    if (dig.Contains("#MDDIG#"))
                    {
                        Int32 ordem = tbDigitais.GetInt("ordem");
                        if (ordem > 0)
                        {
                            ordem -= 1;
                        }
                        if (ordem > 9)
                        {
                            ordem = 9;
                        }
                        // The first matching row goes to templ0 and every later row overwrites
                        // templ1. With more than two rows, the last one wins the second slot.
                        if (templ0.Length == 0)
                        {
                            templ0 = ordem.ToString().Trim();
                            templ0 += dig.Substring(7);
                        }
                        else
                        {
                            templ1 = ordem.ToString().Trim();
                            templ1 += dig.Substring(7);
                        }
                    }
                }
                if (templ0.Length > 0)
                {
                    pessoa.Templates.Add(templ0);
                }
                if (templ1.Length > 0)
                {
                    pessoa.Templates.Add(templ1);
                }
            }
            // TemplateOk is true when at least one template was found.
            pessoa.NumDigitais = pessoa.Templates.Count;
            pessoa.TemplateOk = pessoa.NumDigitais > 0;
            return pessoa;
        }
        /// <summary>
        /// Builds one Pessoa from the enabled-employee query for the id. It returns null when the
        /// query gives no row. With digital true the stored templates are attached.
        /// </summary>
        private async Task<Pessoa> BuscarPessoaBcoAsync(Int64 idPass, Boolean digital, MyConnection conn)
        {

            Pessoa ret = null;
            String sql = await SelectFuncionarioHabilitadoAsync(conn, idPass, null);
            MyDataTable tb = await conn.SQLSelectAsync(sql);
            if (tb.Read())
            {
                ret = new Pessoa();
                ret.IdPass = idPass;
                ret.AcaoLista = Pessoa.SEM_ACAO;                
                ret.Pis = Util.FmtZeros(tb.GetStr("doc_pis").ToString(), 12);                
                ret.Nome = tb.GetStr("nome");
                ret.Cracha = tb.GetLong("cracha");
                // A provisional badge replaces the normal one only when it is above zero and the
                // current time lies within prov_ini and prov_fim, both ends included.
                if (myBloq.UsarProvisorios)
                {
                    Int64 prCracha = tb.GetLong("provisorio");
                    DateTime di = tb.GetDateTime("prov_ini");
                    DateTime df = tb.GetDateTime("prov_fim");
                    if (prCracha > 0 && !Util.IsNull(di) && !Util.IsNull(df) && di <= DateTime.Now && df >= DateTime.Now)
                    {
                        ret.Cracha = prCracha;
                    }
                }
                // The barcode text is the chosen badge formatted to 20 characters, and the RFID is
                // the same number.
                ret.Barras = Util.FmtZeros(ret.Cracha.ToString(), 20);
                ret.Rfid = ret.Cracha;

                ret.Senha = tb.GetInt("senha");
                Int32 nv = tb.GetInt("nivel");
                // Levels 2 and 3 become privilege 1; every other level becomes 0.
                if (nv == 2 || nv == 3)
                {
                    ret.Privilegios = 1; // 0=nenhum; 1=empregador; 2=contratante; 3=Supervisor
                }
                else
                {
                    ret.Privilegios = 0;
                }
                ret.Templates.Clear();
                ret.NumDigitais = 0;

                if (digital)
                {
                    ret = await BuscarTemplatesBcoAsync(conn, ret);
                }
            }
            return ret;
        }
        //--------------------------------------------------------------------------------
        private async Task<Boolean> RepMD_EnviarPISAsync(WatchComm mdRep, Int64 idPass, String pis, String nome, Int64 cracha, String senha, Int32 privilegios, List<String> templates, MyConnection conn)
        {
            // Sends one employee on an open connection, in this order: the record with a
            // 6-character password, the credential, fingerprints when templates exist, and a
            // master entry when privileges are above zero. Any library exception stops the
            // remaining sends and is logged. On success with an id above zero the database
            // bookkeeping below runs.
            mdEnviouDigital = false;
            Boolean rst = false;
            try
            {
                //envia os dados do usuário
                mdRep.AddEmployee(pis, nome, Util.FmtZeros(senha, 6));
                mdRep.IncludeEmployeesList(true, false, myBloq.RepCPF);
                //envia os crachas
                mdRep.AddCredential(cracha.ToString(), pis, 0x00);
                mdRep.IncludeCredentialList(false, myBloq.RepCPF);
                //Envia as digitais
                if (templates != null && templates.Count() > 0)
                {
                    short ordem0 = 0;        //Pouco utilizado = Minimo
                    short ordem1 = 0;        //Muito Utilizado = Polegar
                    String templ0 = "";
                    // Each template is one finger digit plus hex text, as built by
                    // BuscarTemplatesBcoAsync. Both are joined into one payload for
                    // IncludeFingerPrint, each prefixed by its length in bytes (hex length / 2).
                    String templ1 = templates[0];
                    // A first template of 10 characters or fewer is not packed, and templ0 then
                    // stays empty.
                    if (templ1.Length > 10)
                    {
                        ordem0 = short.Parse(templ1.Substring(0, 1));
                        templ1 = templ1.Substring(1);
                        int tam0 = templ1.Length / 2;
                        String templ2 = "";
                        int tam1 = 0;
                        if (templates.Count() > 1)
                        {
                            templ2 = templates[1];
                            if (templ2.Length > 10)
                            {
                                ordem1 = short.Parse(templ2.Substring(0, 1));
                                templ2 = templ2.Substring(1);
                                tam1 = templ2.Length / 2;
                            }
                        }

                        if (myBloq.IdModbio == 12)      // Futronic
                        {
                            // Four-character length prefix: the counts of 512, then 256, then 16,
                            // then units, each added to '0'. Example: 800 hex characters give 400
                            // bytes, which split into 0, 1, 9 and 0, so the prefix is 0190. Values
                            // 10 to 15 in a position become the characters that follow '9'.
                            int c0 = tam0 / 512;
                            tam0 = tam0 - (c0 * 512);
                            int c1 = tam0 / 256;			                
                            tam0 = tam0 - (c1 * 256);		                
                            int c2 = tam0 / 16;			                
                            tam0 = tam0 - (c2 * 16);		                
                            int c3 = tam0;
                            c0 += 48; c1 += 48; c2 += 48; c3 += 48;
                            templ0 = (Char)c0 + "" + (Char)c1 + "" + (Char)c2 + "" + (Char)c3 + templ1;

                            // With no second template tam1 is 0 and the prefix is 0000, which
                            // RepMD_ObterTemplatePessoasAsync reads as no second finger.
                            c0 = tam1 / 512;
                            tam1 = tam1 - (c0 * 512);
                            c1 = tam1 / 256;
                            tam1 = tam1 - (c1 * 256);
                            c2 = tam1 / 16;
                            tam1 = tam1 - (c2 * 16);
                            c3 = tam1;
                            c0 += 48; c1 += 48; c2 += 48; c3 += 48;
                            templ0 += (Char)c0 + "" + (Char)c1 + "" + (Char)c2 + "" + (Char)c3 + templ2;
                        }
                        else                           
                        {
                            // Two-character prefix: sixteens and units, each added to '0'.
                            // Example: 40 hex characters give 20 bytes, so c0 is 1 and c1 is 4 and
                            // the prefix is 14; a missing second template adds 00.
                            int c0 = tam0 / 16;
                            int c1 = tam0 - (c0 * 16);
                            c0 += 48; c1 += 48;        
                            templ0 = (Char)c0 + "" + (Char)c1 + templ1;

                            c0 = tam1 / 16;
                            c1 = tam1 - (c0 * 16);
                            c0 += 48; c1 += 48;        
                            templ0 += (Char)c0 + "" + (Char)c1 + templ2;                 
                        }

                    }
                    // Sensor type follows the biometric module: DX400 for id 12 and NIT3500 for
                    // the rest.
                    if (myBloq.IdModbio == 12)
                    {
                        mdRep.IncludeFingerPrint(pis, templ0, (EFingerPrintType)ordem0, (EFingerPrintType)ordem1, EfingerPrintSensor.DX400, myBloq.RepCPF);
                    }
                    else
                    {
                        mdRep.IncludeFingerPrint(pis, templ0, (EFingerPrintType)ordem0, (EFingerPrintType)ordem1, EfingerPrintSensor.NIT3500, myBloq.RepCPF);
                    }
                    mdEnviouDigital = true;
                }
                //Envia privilégios
                if (privilegios > 0)
                {
                    // An all-zero password is replaced by 009999 for the master entry only; the
                    // employee record above already went out with the original password.
                    if (Util.FmtZeros(senha, 6).Equals("000000"))
                    {
                        senha = "009999";
                    }
                    if (modeloInmetro)
                    {
                        mdRep.AddMaster(pis, cracha.ToString(), Util.FmtZeros(senha, 6), true, true, true, true, myBloq.RepCPF);
                    }
                    else
                    {
                        mdRep.AddMaster(pis, cracha.ToString(), Util.FmtZeros(senha, 6), true, true, true, true);
                    }
                    mdRep.SendMasterList();
                }
                rst = true;
            }
            catch (Exception ex)
            {
                await RepMD_TratarErroAsync(ex, "");
            }
            //====confirma
            if (rst)
            {
                await RxCMDAsync("");
                // Bookkeeping runs only for people with a database id: the pending-sync row is
                // removed and a sent row is recorded for this clock.
                if (idPass > 0)
                {
                    string sql = "DELETE FROM tbIncDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass;
                    conn.SQLExecute(sql, false);
                    //se tiver desativado tambem registra envio zero                
                    sql = "INSERT INTO tbEnvDigi (id_bloq, id_pass, data) VALUES (" + myBloq.IdBloq + ", " + idPass + ", GETDATE())";
                    conn.SQLExecute(sql, false);
                    // The UPDATE then sets the current date on the row for this clock and person.
                    // Outside Banco309 it also sets tipo_envio to 2 when fingerprints went out and
                    // to 1 otherwise.
                    if (Banco.Banco309)
                    {
                        sql = "UPDATE tbEnvDigi SET data=GETDATE() WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass;
                    }
                    else
                    {
                        if (mdEnviouDigital)
                        {
                            sql = "UPDATE tbEnvDigi SET tipo_envio=2, data=GETDATE() WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass;
                        }
                        else
                        {
                            sql = "UPDATE tbEnvDigi SET tipo_envio=1, data=GETDATE() WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass;
                        }
                    }
                    conn.SQLExecute(sql, false);
                }
            }
            return rst;
        }
        /// <summary>
        /// Command 23: loads one enabled person by id and sends them. A person not found or not
        /// enabled, a failed send and a failed connection each leave their own text in mdAuxErro.
        /// </summary>
        private async Task<Boolean> RepMD_EnviarUmFuncionarioAsync(Int64 idPass, Boolean digital)
        {
            Boolean rst = true;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("Env. PIS");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        using MyConnection conn = new MyConnection();
                        Pessoa pessoa = await BuscarPessoaBcoAsync(idPass, digital, conn);
                        if (pessoa != null)
                        {                            
                            if (!await RepMD_EnviarPISAsync(mdRep, pessoa.IdPass, pessoa.Pis, pessoa.Nome, pessoa.Cracha, pessoa.Senha.ToString(), pessoa.Privilegios, pessoa.Templates, conn))
                            {
                                rst = false;
                                mdAuxErro = "Falha ao enviar PIS!";
                            }
                            else
                            {
                                pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                await RxCMDAsync();
                            }
                        }
                        else
                        {
                            rst = false;
                            mdAuxErro = "Não localizado ou sem permissão!";
                        }
                    }
                    else
                    {
                        rst = false;
                        mdAuxErro = "Falha de conexão!";
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch (Exception ex)
            {
                await RepMD_TratarErroAsync(ex, "");
                mdAuxErro = "Falha de conexão!";
                rst = false;
            }
            return rst;
        }
        /// <summary>
        /// Loads every enabled employee with stored templates into mdPessoas, marked for sending.
        /// An empty list takes all rows as they are. Otherwise, when a row's id is already queued,
        /// only that entry's action, badge (if above zero), barcode, RFID and templates are
        /// refreshed, and name, password and privileges keep their earlier values. Returns true in
        /// every case that does not throw.
        /// </summary>
        private async Task<Boolean> ObterAutorizadosBcoAsync()
        {
            using MyConnection myConn = new MyConnection();
            Boolean listaVazia = mdPessoas.Count == 0;
            String sql = await SelectFuncionariosHabilitadosAsync(myConn, false);
            MyDataTable tb = await myConn.SQLSelectAsync(sql);
            if (tb != null)
            {
                while (tb.Read())
                {
                    Pessoa pessoa = new Pessoa();
                    pessoa.IdPass = tb.Get64Int("id_pass");
                    pessoa.AcaoLista = Pessoa.ACAO_ENVIAR;                    
                    pessoa.Pis = Util.FmtZeros(tb.GetStr("doc_pis").ToString(), 12);                                        
                    pessoa.Nome = tb.GetStr("nome");
                    pessoa.Cracha = tb.GetLong("cracha");
                    if (myBloq.UsarProvisorios)
                    {
                        Int64 prCracha = tb.GetLong("provisorio");
                        DateTime di = tb.GetDateTime("prov_ini");
                        DateTime df = tb.GetDateTime("prov_fim");
                        if (prCracha > 0 && !Util.IsNull(di) && !Util.IsNull(df) && di <= DateTime.Now && df >= DateTime.Now)
                        {
                            pessoa.Cracha = prCracha;
                        }
                    }
                    pessoa.Barras = Util.FmtZeros(pessoa.Cracha.ToString(), 20);
                    pessoa.Rfid = pessoa.Cracha;
                    pessoa.Senha = tb.GetInt("senha");
                    Int32 nv = tb.GetInt("nivel");
                    if (nv == 2 || nv == 3)
                    {
                        pessoa.Privilegios = 1; // 0=nenhum; 1=empregador; 2=contratante; 3=Supervisor
                    }
                    else
                    {
                        pessoa.Privilegios = 0;
                    }
                    pessoa.Templates.Clear();
                    pessoa.NumDigitais = 0;

                    pessoa = await BuscarTemplatesBcoAsync(myConn, pessoa);                    
                    try
                    {
                        if (listaVazia)
                        {
                            mdPessoas.Add(pessoa);
                        }
                        else
                        {
                            var pedido = mdPessoas.Where(p => p.IdPass.Equals(pessoa.IdPass)).Select(p => p);
                            Pessoa repPessoa = null;
                            if (pedido != null)
                            {
                                try
                                {
                                    repPessoa = pedido.First();
                                }
                                catch { }
                            }
                            if (repPessoa == null)
                            {
                                mdPessoas.Add(pessoa);
                            }
                            else
                            {
                                repPessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                                if (pessoa.Cracha > 0)
                                {
                                    repPessoa.Cracha = pessoa.Cracha;
                                }
                                
                                repPessoa.Barras = pessoa.Barras;
                                repPessoa.Rfid = pessoa.Rfid;

                                repPessoa.Templates.Clear();
                                if (pessoa.Templates.Count > 0)
                                {
                                    repPessoa.Templates.Add(pessoa.Templates[0]);
                                }
                                if (pessoa.Templates.Count > 1)
                                {
                                    repPessoa.Templates.Add(pessoa.Templates[1]);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            return true;
        }
        /// <summary>
        /// Commands 24 and 44: rebuild mdPessoas from the database and send every entry marked for
        /// sending over one connection, stopping early on a stop request. A failed send sets the
        /// entry's action to none. On success the list cycle restarts at its database scan.
        /// </summary>
        private async Task<Boolean> RepMD_EnviarTodosFuncionariosAsync()
        {
            Boolean rst = true;
            try
            {
                mdPessoas.Clear();
                await ObterAutorizadosBcoAsync();
                // An empty authorized list sends nothing and still counts as success.
                if (mdPessoas.Count > 0)
                {
                    WatchComm mdRep = null;
                    try
                    {
                        await RxCMDAsync("Env. funcionários");
                        mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                        if (mdRep != null)
                        {
                            TxPassoTot = mdPessoas.Count;
                            using MyConnection conn = new MyConnection();
                            foreach (Pessoa p in mdPessoas)
                            {
                                if (!await ContinuaRunAsync())
                                {
                                    break;
                                }
                                if (p.AcaoLista == Pessoa.ACAO_ENVIAR)
                                {
                                    if (!await RepMD_EnviarPISAsync(mdRep, p.IdPass, p.Pis, p.Nome, p.Cracha, p.Senha.ToString(), p.Privilegios, p.Templates, conn))
                                    {
                                        p.AcaoLista = Pessoa.SEM_ACAO;
                                    }
                                }
                                txPassoAtu++;
                            }
                        }
                        else
                        {
                            mdAuxErro = "Falha de conexão!";
                            rst = false;
                        }
                    }
                    finally
                    {
                        RepMD_FecharConexao(mdRep);
                    }
                }
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
                rst = false;
            }
            if (!await ContinuaRunAsync())
            {
                mdAuxErro = "Comunicação fechada!";
            }

            //Gatilho se passar de 100 em 100 recontar
            if (rst)
            {
                // Resetting mdUltDtListaTotal makes the next ProcessarIncDigiAsync call scan at
                // once instead of waiting out its 8 hours.
                mdUltDtListaTotal = new DateTime();
                mdPassoLista = 0;
            }
            return rst;
        }
        /// <summary>
        /// Deletes one employee by PIS on an open connection. The PIS must parse to a number above
        /// zero, or nothing is sent and false is returned. After the clock accepts the delete, the
        /// tbEnvDigi and tbFunBloq rows for this clock are removed by id, or by PIS when the id is
        /// 0, ignoring database errors.
        /// </summary>
        private async Task<Boolean> RepMD_DelPISAsync(WatchComm mdRep, String pis, Int64 idPass, MyConnection conn)
        {
            Boolean rst = false;
            Int64 lPis = 0;
            try
            {
                lPis = Int64.Parse(pis);
            }
            catch { }
            if (lPis > 0)
            {
                try
                {
                    mdRep.AddEmployee(pis);
                    if (modeloInmetro)
                    {
                        mdRep.ExcludeEmployeesList(myBloq.RepCPF);
                    }
                    else
                    {
                        mdRep.ExcludeEmployeesList();
                    }
                    rst = true;
                }
                catch { }
                if (rst)
                {
                    try
                    {
                        if (idPass > 0)
                        {
                            conn.SQLExecute("DELETE FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass, false);
                            conn.SQLExecute("DELETE FROM tbFunBloq WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass, false);
                        }
                        else
                        {
                            conn.SQLExecute("DELETE FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass IN (SELECT f.id_pass FROM tbFunc f WHERE f.doc_pis = '" + pis + "')", false);
                            conn.SQLExecute("DELETE FROM tbFunBloq WHERE id_bloq = " + myBloq.IdBloq + " AND pis = '" + pis + "'", false);
                        }
                    }
                    catch { }
                }
            }
            return await Task.FromResult(rst);
        }
        //-------------------------------------------------------
        private async Task<Boolean> RepMD_ApagarSelFunBloqAsync()
        {
            // Command 27: deletes from the clock every person flagged excluir=1 in tbFunBloq for
            // this clock, in PIS order, over one connection. Rows whose PIS is not a positive
            // number are skipped. The first failed delete ends the run with a connection error,
            // and deletes done before it stay done.
            Boolean rst = true;
            try
            {
                MyDataTable tb = await Banco.SQLSelectAsync("SELECT id_pass, pis FROM tbFunBloq WHERE id_bloq=" + myBloq.IdBloq + " AND excluir=1 ORDER BY pis");
                if (tb != null)
                {
                    WatchComm mdRep = null;
                    using MyConnection conn = new MyConnection();
                    try
                    {
                        await TxCMDAsync("Del. lista.");
                        mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                        if (mdRep != null)
                        {
                            await RxCMDAsync("");
                            // A stop request is checked before each row is read, so a long delete
                            // run can end partway.
                            while (await ContinuaRunAsync() && tb.Read())
                            {
                                Int64 idPass = 0;
                                String pis = "";
                                Int64 lPis = 0;
                                try
                                {
                                    idPass = tb.Get64Int("id_pass");
                                    pis = tb.GetStr("pis");
                                    lPis = Int64.Parse(pis);
                                }
                                catch { }
                                if (lPis > 0)
                                {
                                    if (await RepMD_DelPISAsync(mdRep, pis, idPass, conn))
                                    {
                                        await RxCMDAsync("");
                                    }
                                    else
                                    {
                                        mdAuxErro = "Falha de conexão!";
                                        rst = false;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            mdAuxErro = "Falha de conexão!";
                            rst = false;
                        }
                    }
                    finally
                    {
                        RepMD_FecharConexao(mdRep);
                    }
                }
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
                rst = false;
            }
            if (!await ContinuaRunAsync())
            {
                mdAuxErro = "Comunicação fechada!";
            }
            return rst;
        }
        /// <summary>
        /// Command 30: clears the clock's credential list, passing myBloq.RepCPF for Inmetro
        /// models.
        /// </summary>
        private async Task<Boolean> RepMD_ApagarCredenciaisAsync()
        {
            Boolean rst = false;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("Del. crachás");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        if (modeloInmetro)
                        {
                            mdRep.ClearClockCredentialsList(myBloq.RepCPF);
                        }
                        else
                        {
                            mdRep.ClearClockCredentialsList();
                        }
                        rst = true;
                        if (rst)
                        {
                            await RxCMDAsync();
                        }
                        else
                        {
                            mdAuxErro = "Falha de conexão!";
                        }
                    }
                    else
                    {
                        mdAuxErro = "Falha de conexão!";
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
            }
            return await Task.FromResult(rst);
        }
        /// <summary>
        /// Command 31: clears the clock's master list using a single call with no RepCPF argument.
        /// </summary>
        private async Task<Boolean> RepMD_ApagarSupervisoresAsync()
        {
            Boolean rst = false;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("Del. supervisores");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        mdRep.ClearMasterList();
                        rst = true;
                        if (rst)
                        {
                            await RxCMDAsync();
                        }
                        else
                        {
                            mdAuxErro = "Falha de conexão!";
                        }
                    }
                    else
                    {
                        mdAuxErro = "Falha de conexão!";
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
            }
            return await Task.FromResult(rst);
        }
        /// <summary>
        /// Command 32: removes all fingerprints from the clock and, on success, zeroes the stored
        /// template count.
        /// </summary>
        private async Task<Boolean> RepMD_ApagarDigitaisAsync()
        {
            Boolean rst = false;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    await TxCMDAsync("Del. digitais");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        if (modeloInmetro)
                        {
                            mdRep.ExcludeFingerPrintList(myBloq.RepCPF);
                        }
                        else
                        {
                            mdRep.ExcludeFingerPrintList();
                        }
                        rst = true;
                        if (rst)
                        {
                            await RxCMDAsync();                         
                        }
                        else
                        {
                            mdAuxErro = "Falha de conexão!";
                        }
                    }
                    else
                    {
                        mdAuxErro = "Falha de conexão!";
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
            }
            if (rst)
            {
                mdQteTmpls = 0;
                myBloq.Digitais = mdQteTmpls;
            }
            return await Task.FromResult(rst);
        }
        /// <summary>
        /// Pages through fingerprints on the clock, either all or only those not yet confirmed,
        /// into mdPessoasRep. Each person gets up to two templates, each as one finger digit plus hex
        /// text. With a PIS given, it stops at that PIS.
        /// </summary>
        private async Task<Boolean> RepMD_ObterTemplatePessoasAsync(String buscaPis, Boolean apenasNovas)
        {
            Boolean rst = true;
            try
            {
                WatchComm mdRep = null;
                PrintPointFingerPrintMessage fingerPrint = null;
                Int32 contElem = 0;
                // mdPessoasRep is cleared before connecting, so a failed read leaves it empty.
                mdPessoasRep.Clear();
                try
                {
                    await TxCMDAsync("Obter templates");
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        // apenasNovas selects the NOT_CONFIRMED inquiry type; otherwise the ALL
                        // type is used.
                        if (apenasNovas)
                        {
                            fingerPrint = mdRep.InquiryFingerPrint(InquiryFingerPrintType.NOT_CONFIRMED);
                        }
                        else
                        {
                            fingerPrint = mdRep.InquiryFingerPrint(InquiryFingerPrintType.ALL);
                        }

                        txPassoTot = 100;
                        txPassoAtu = 0;
                        mdPessoasRep.Clear();
                        while (fingerPrint != null)
                        {
                            try
                            {
                                String pis = Util.FmtZeros(fingerPrint.PIS, 12);
                                // With a PIS given, records for other PIS values are passed over;
                                // an empty buscaPis takes every record.
                                if (buscaPis.Length == 0 || buscaPis.Equals(pis))
                                {
                                    Int64 crac = 0;
                                    String nome = "";
                                    String pass = "0";

                                    Pessoa pessoa = new Pessoa();
                                    pessoa.IdPass = 0;
                                    pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                    pessoa.Pis = pis;
                                    pessoa.Nome = nome;
                                    pessoa.Cracha = crac;
                                    // These records carry no name, badge or password: Barras holds
                                    // "0" and the other fields stay zero or empty.
                                    pessoa.Barras = pass;
                                    pessoa.Senha = 0;
                                    try
                                    {
                                        pessoa.Senha = int.Parse(pass);
                                    }
                                    catch { }
                                    pessoa.Privilegios = 0;
                                    pessoa.NumDigitais = 0;

                                    Int32 digT0 = (Int16)fingerPrint.FingerprintTypeOne;
                                    Int32 digT1 = (Int16)fingerPrint.FingerprintTypeTwo;
                                    String dados = fingerPrint.FingerPrint;

                                    String templ0 = "";
                                    String templ1 = "";
                                    Int32 tam0 = 0;
                                    Int32 tam1 = 0;
                                    // Finger types are capped at 9 so each fits the single leading
                                    // digit of a template.
                                    if (digT0 > 9)
                                    {
                                        digT0 = 9;
                                    }
                                    if (digT1 > 9)
                                    {
                                        digT1 = 9;
                                    }

                                    if (dados.Length > 10)
                                    {
                                        // Reads the length prefixes written by
                                        // RepMD_EnviarPISAsync: four characters for module 12, two
                                        // otherwise. Each gives a byte count that is doubled to
                                        // hex characters. Example: prefix 0190 gives (0*512 +
                                        // 1*256 + 9*16 + 0) * 2 = 800 characters for the first
                                        // template, and the next four characters give the second
                                        // length.
                                        if (myBloq.IdModbio == 12)
                                        {
                                            tam0 = ((dados[0] - 48) * 512) + ((dados[1] - 48) * 256);
                                            tam0 = tam0 + ((dados[2] - 48) * 16) + (dados[3] - 48);
                                            tam0 = tam0 * 2;
                                            if (tam0 > 0)
                                            {
                                                templ0 = digT0 + dados.Substring(4, tam0).Trim();
                                                dados = dados.Substring(4 + tam0);
                                                tam1 = ((dados[0] - 48) * 512) + ((dados[1] - 48) * 256);
                                                tam1 = tam1 + ((dados[2] - 48) * 16) + (dados[3] - 48);
                                                tam1 = tam1 * 2;
                                                if (tam1 > 0)
                                                {
                                                    templ1 = digT1 + dados.Substring(4, tam1).Trim();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Example: prefix 14 gives (1*16 + 4) * 2 = 40
                                            // characters, and a following 00 means no second
                                            // template.
                                            tam0 = ((dados[0] - 48) * 16) + (dados[1] - 48);
                                            tam0 = tam0 * 2;
                                            if (tam0 > 0)
                                            {
                                                templ0 = digT0 + dados.Substring(2, tam0).Trim();
                                                dados = dados.Substring(2 + tam0);
                                                tam1 = ((dados[0] - 48) * 16) + (dados[1] - 48);
                                                tam1 = tam1 * 2;
                                                if (tam1 > 0)
                                                {
                                                    templ1 = digT1 + dados.Substring(2, tam1).Trim();
                                                }
                                            }
                                        }
                                    }

                                    
                                    pessoa.Templates.Clear();
                                    if (templ0.Length > 0)
                                    {
                                        pessoa.NumDigitais++;
                                        pessoa.Templates.Add(templ0);
                                        contElem++;
                                    }
                                    if (templ1.Length > 0)
                                    {
                                        pessoa.NumDigitais++;
                                        pessoa.Templates.Add(templ1);
                                        contElem++;
                                    }
                                    // The person is added even with no template, but only
                                    // templates count toward contElem.
                                    mdPessoasRep.Add(pessoa);
                                    // The first matching PIS leaves the paging loop right away,
                                    // before that record's receipt is confirmed.
                                    if (buscaPis.Length > 0)
                                    {
                                        break;
                                    }
                                }

                                if (!await ContinuaRunAsync())
                                {
                                    break;
                                }
                                if (txPassoAtu >= txPassoTot - 20)
                                {
                                    txPassoTot += 50;
                                }
                                txPassoAtu++;
                            }
                            catch { }
                            // Confirms the current record and fetches the next; null ends the
                            // loop. A record whose parsing threw above is still confirmed here.
                            fingerPrint = mdRep.ConfirmationReceiptFingerPrint();
                        }
                    }
                    else
                    {
                        rst = false;
                    }
                }
                finally
                {
                    RepMD_FecharConexao(mdRep);                    
                    txPassoAtu = txPassoTot;
                }

                // The stored template count is replaced only after a complete read of all
                // fingerprints with no PIS filter.
                if (rst && !apenasNovas && buscaPis.Length == 0 && await ContinuaRunAsync())
                {
                    mdQteTmpls = contElem;
                    myBloq.Digitais = mdQteTmpls;
                }
            }
            catch
            {
                rst = false;
            }
            if (!await ContinuaRunAsync())
            {
                rst = false;
            }
            return await Task.FromResult(rst);
        }
        //--------------------------------------------------------------------------------
        private async Task<Boolean> RepMD_ImportarDigitaisAsync(Boolean apenasNovas)
        {
            // Imports fingerprints from the clock into tbDigitais, trying up to three reads 10
            // seconds apart. Each person is matched to an enabled employee by PIS; matches with a
            // first template longer than 30 characters are stored, and every other clock of the
            // same model is queued to receive them. The timer is stamped first, so a failed import
            // also waits for the next 180-minute window.
            mdUltCapDigi = System.Environment.TickCount;
            Boolean rst = true;
            try
            {
                Int32 tentativas = 0;
                while (tentativas++ < 3)
                {
                    rst = await RepMD_ObterTemplatePessoasAsync("", apenasNovas);
                    if (rst)
                    {
                        break;
                    }
                    await Task.Delay(10000);
                }
                if (!rst)
                {
                    mdAuxErro = "Falha de conexão!";
                }
                else if (mdPessoasRep.Count > 0 && await ContinuaRunAsync())
                {
                    await TxCMDAsync("Copiando digitais");
                    txPassoTot = mdPessoasRep.Count;
                    using MyConnection myConn = new MyConnection();
                    TxPassoTot = mdPessoasRep.Count;
                    foreach (Pessoa pessoa in mdPessoasRep)
                    {
                        if (!await ContinuaRunAsync())
                        {
                            break;
                        }

                        //converte nroCartao em idPass se existir
                        pessoa.IdPass = 0;
                        if (pessoa.Pis.Length > 0)
                        {
                            try
                            {
                                String sql = await SelectFuncionarioHabilitadoAsync(myConn, 0, pessoa.Pis);
                                MyDataTable rw = await myConn.SQLSelectAsync(sql);
                                if (rw.Read())
                                {
                                    pessoa.IdPass = rw.Get64Int("id_pass");
                                }
                            }
                            catch { }
                        }
                        // An unmatched PIS or a first template of 30 characters or fewer skips the
                        // person.
                        if (pessoa.IdPass > 0 && pessoa.Templates != null && pessoa.Templates.Count > 0 && pessoa.Templates[0].Length > 30)
                        {
                            String sql = "";
                            // With two templates, all stored rows for this format are deleted
                            // first. With one, only the row with the matching ordem is replaced
                            // below, so the other stored finger stays.
                            if (pessoa.Templates.Count > 1)
                            {
                                sql = "DELETE FROM tbDigitais WHERE id_pass = " + pessoa.IdPass + " AND formato = " + myBloq.IdModbio;
                                try
                                {
                                    myConn.SQLExecute(sql);
                                }
                                catch { }
                            }


                            String tmp = pessoa.Templates[0];
                            // The stored ordem is the finger digit plus one (kept at 9 when
                            // already 9), and the digit is replaced by the 7-character marker.
                            // Example: finger digit 2 with text ABC stores ordem 3 and marker plus
                            // ABC, which BuscarTemplatesBcoAsync turns back into 2ABC.
                            Int32 ordem = Int16.Parse(tmp.Substring(0, 1));
                            if (ordem < 9)
                            {
                                ordem++;
                            }
                            tmp = "#MDDIG#" + tmp.Substring(1);

                            String tmp2 = "";
                            Int32 ordem2 = 0;
                            if (pessoa.Templates.Count > 1)
                            {
                                tmp2 = pessoa.Templates[1];
                                ordem2 = Int16.Parse(tmp2.Substring(0, 1));
                                if (ordem2 < 9)
                                {
                                    ordem2 += 1;
                                }
                                tmp2 = "#MDDIG#" + tmp2.Substring(1);
                            }
                            String digT0 = tmp;
                            String digExt = "";
                            // Texts over 2500 characters are split: the first 2500 go into digital
                            // and the rest into digital_ex. Example: 3200 characters store 2500
                            // and 700.
                            if (digT0.Length > 2500)
                            {
                                digExt = digT0.Substring(2500, digT0.Length - 2500);
                                digT0 = digT0.Substring(0, 2500);
                            }

                            sql = "INSERT INTO tbDigitais (id_pass, formato, ordem, digital, digital_ex) " +
                                             "VALUES (" + pessoa.IdPass + ", " +
                                                             myBloq.IdModbio + ", " +
                                                             ordem + "," +
                                                             "'" + digT0.Replace("'", "''") + "'," +
                                                             "'" + digExt.Replace("'", "''") + "')";
                            // An insert that throws falls back to an UPDATE of the row with the
                            // same id, format and ordem.
                            try
                            {
                                myConn.SQLExecute(sql);
                            }
                            catch
                            {
                                sql = "UPDATE tbDigitais SET digital ='" + digT0.Replace("'", "''") + "', digital_ex ='" + digExt.Replace("'", "''") + "' WHERE id_pass = " + pessoa.IdPass + " AND formato=" + myBloq.IdModbio +
                                    " AND ordem=" + ordem;
                                myConn.SQLExecute(sql, false);
                            }


                            // The second finger is stored only when its marked text is longer than
                            // 30 characters.
                            if (tmp2.Length > 30)
                            {
                                String digT1 = tmp2;
                                digExt = "";
                                if (digT1.Length > 2500)
                                {
                                    digExt = digT1.Substring(2500, digT1.Length - 2500);
                                    digT1 = digT1.Substring(0, 2500);
                                }

                                sql = "INSERT INTO tbDigitais (id_pass, formato, ordem, digital, digital_ex) " +
                                                 "VALUES (" + pessoa.IdPass + ", " +
                                                                 myBloq.IdModbio + ", " +
                                                                 ordem2 + "," +
                                                                 "'" + digT1.Replace("'", "''") + "'," +
                                                                 "'" + digExt.Replace("'", "''") + "')";

                                try
                                {
                                    myConn.SQLExecute(sql);
                                }
                                catch
                                {
                                    sql = "UPDATE tbDigitais SET digital ='" + digT1.Replace("'", "''") + "', digital_ex ='" + digExt.Replace("'", "''") + "' WHERE id_pass = " + pessoa.IdPass + " AND formato=" + myBloq.IdModbio +
                                    " AND ordem=" + ordem2;
                                    myConn.SQLExecute(sql, false);
                                }
                            }
                            // Queues this person for every other clock of the same model that has
                            // no pending row yet, so those clocks pick up the new fingerprints in
                            // their own database scan.
                            sql = "INSERT INTO tbIncDigi (id_pass, id_bloq) SELECT " + pessoa.IdPass + ", id_bloq FROM tbBloq WHERE id_modelo = " + myBloq.IdModelo + " AND id_bloq <> " + myBloq.IdBloq +              
                                " AND NOT EXISTS(select d.id_pass from tbIncDigi d where d.id_pass=" + pessoa.IdPass + " AND d.id_bloq=tbBloq.id_bloq)";
                            myConn.SQLExecute(sql, false);
                        }
                        txPassoAtu++;
                    }
                }
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
                rst = false;
            }
            if (!await ContinuaRunAsync())
            {
                mdAuxErro = "Comunicação fechada!";
            }
            return rst;
        }
        /// <summary>
        /// Fills mdAFD with punch records read from the clock, starting after the NSR already
        /// stored in the database. If leftover entries are present it returns at once without
        /// reading. Pages arrive through ConfirmationReceiptMRPRecords until null, and only valid
        /// marking-point records are kept.
        /// </summary>
        private async Task<Boolean> RepMD_ObterAFDAsync()
        {
            if (mdAFD.Count > 0)
            {
                return true;
            }

            String passo = "1";

            Boolean rst = true;
            try
            {
                WatchComm mdRep = null;
                try
                {
                    // No command report is sent before this open; RepMD_CapturarMarcacoesAsync
                    // reports only after records have arrived.
                    mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                    if (mdRep != null)
                    {
                        Int32 nsrAux = 0;
                        try
                        {
                            nsrAux = int.Parse(myAFD.RepBcoNsr);
                        }
                        catch { }
                        try
                        {
                            // The pointer is set to the stored NSR plus one, formatted to 9
                            // characters. Example: a stored value of 41 gives 000000042, and an
                            // unparsable value starts at 1. A failed reposition is ignored.
                            mdRep.RepositioningMRPRecordsPointer(Util.FmtZeros((nsrAux + 1).ToString(), 9));
                        }
                        catch { }

                        MRPRecord[] registrosMRP;
                        try
                        {
                            if (modeloInmetro)
                            {
                                // The same inquiry appears in the try and the catch, so a throw on
                                // the first attempt leads to one immediate retry; a second throw
                                // goes to the outer catch.
                                registrosMRP = mdRep.InquiryMRPRecords(false, false, true, false, false);
                            }
                            else
                            {
                                registrosMRP = mdRep.InquiryMRPRecords(false, false, true, false);
                            }
                            rst = registrosMRP != null;
                        }
                        catch
                        {
                            if (modeloInmetro)
                            {
                                registrosMRP = mdRep.InquiryMRPRecords(false, false, true, false, false);
                            }
                            else
                            {
                                registrosMRP = mdRep.InquiryMRPRecords(false, false, true, false);
                            }
                            rst = registrosMRP != null;
                        }
                        if (rst)
                        {
                            await RxCMDAsync();                            
                            String codMc = "";
                            while (registrosMRP != null)
                            {
                                foreach (MRPRecord mrpRec in registrosMRP)
                                {
                                    // Invalid records and record types other than marking points
                                    // are skipped.
                                    if (mrpRec.IsValid)
                                    {
                                        if (mrpRec is MRPRecord_RegistrationMarkingPoint)
                                        {
                                            MRPRecord_RegistrationMarkingPoint mrp = (MRPRecord_RegistrationMarkingPoint)mrpRec;
                                            String NSR = mrp.NSR;
                                            DateTime dtMarc = mrp.DateTimeMarkingPoint;
                                            String Pis = mrp.Pis;
                                            String s_Dia = dtMarc.ToString("ddMMyyyyHHmm");
                                            codMc = AFD.AFD_R3;
                                            String s_NSR = Util.FmtZeros(NSR, 9);

                                            // RepMD_CapturarMarcacoesAsync reads the date at
                                            // offset 10, the time at 18 and the PIS at 22, which
                                            // lines up only when AFD.AFD_R3 is a single character.
                                            mdAFD.Add(s_NSR + codMc + s_Dia + Pis);
                                        }
                                    }
                                }
                                registrosMRP = mdRep.ConfirmationReceiptMRPRecords();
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
                    RepMD_FecharConexao(mdRep);
                }
            }
            catch (Exception ex)
            {
                await RepMD_TratarErroAsync(ex, passo);
                rst = false;
            }

            if (!await ContinuaRunAsync())
            {
                rst = false;
            }
            return await Task.FromResult(rst);
        }

        /// <summary>
        /// Punch capture: it starts the AFD state, fills mdAFD from the clock and hands each R3
        /// line to myAFD.SetAFDR3Async. The first rejected line stops the loop with Falha ao
        /// capturar!. mdAFD is cleared at the end, also after an error, so the next capture reads
        /// from the clock again.
        /// </summary>
        private async Task<Boolean> RepMD_CapturarMarcacoesAsync()
        {
            mdUltCapMc = System.Environment.TickCount;
            Boolean rst = true;
            try
            {
                using MyConnection conn = new MyConnection();
                // IniciarAFDAsync runs before RepMD_ObterAFDAsync, which reads myAFD.RepBcoNsr for
                // its start point.
                await myAFD.IniciarAFDAsync(conn);
                await RepMD_ObterAFDAsync();
                if (mdAFD.Count > 0)
                {
                    await TxCMDAsync("Cap. marcações");
                    //-----------------------
                    TxPassoTot = mdAFD.Count;
                    foreach (String reg in mdAFD)
                    {
                        txPassoAtu++;
                        // Lines of 9 characters or fewer are skipped, and lines shorter than 21
                        // characters get zero date and time.
                        if (reg.Length > 9)
                        {
                            String s_NSR = reg.Substring(0, 9);
                            String tpReg = reg.Substring(9, 1);
                            String s_Dia = "00000000";
                            String s_Hora = "0000";
                            if (reg.Length >= 21)
                            {
                                s_Dia = reg.Substring(10, 8);
                                s_Hora = reg.Substring(18, 4);
                            }
                            // dtData is built with time 0000, while dtMarc carries the punch time.
                            DateTime dtData = AFD.AfdDataHora(s_Dia, "0000");
                            DateTime dtMarc = AFD.AfdDataHora(s_Dia, s_Hora);

                            if (tpReg.Equals(AFD.AFD_R3))      //BIOmétrica
                            {
                                String s_Pis = reg.Substring(22, 12);
                                if (!await myAFD.SetAFDR3Async(conn, myLog, dtData, dtMarc, s_NSR, s_Pis))
                                {
                                    mdAuxErro = "Falha ao capturar!";
                                    rst = false;
                                    break;
                                }
                            }
                        }
                    }
                    txPassoAtu = TxPassoTot;
                }
            }
            catch (Exception ex)
            {
                mdAuxErro = "Falha ao capturar! " + ex.Message;
                await ErroAsync(mdAuxErro);
                rst = false;
            }
            mdAFD.Clear();
            return await Task.FromResult(rst);
        }

        /// <summary>
        /// Database scan behind the list cycle, run at most once per 8 hours. It first takes up to
        /// 100 newest tbIncDigi rows for this clock, deleting each and queueing the enabled person
        /// for sending. It then takes up to 100 tbEnvDigi rows for people no longer enabled,
        /// deleting each and queueing a delete. Returns false when the two parts handled 100 rows
        /// or more together, so the cycle scans again instead of moving on.
        /// </summary>
        private async Task<Boolean> ProcessarIncDigiAsync()
        {

            // Math.Abs also skips the scan when the stored time is up to 8 hours in the future. A
            // default value never causes a skip.
            if (!Util.IsNull(mdUltDtListaTotal) && Math.Abs((DateTime.Now - mdUltDtListaTotal).TotalHours) <= 8)
            {
                return true;
            }
            mdUltDtListaTotal = DateTime.Now;
            Boolean rst = true;
            Int32 conta = 0;
            try
            {
                using MyConnection conn = new MyConnection();
                String sql = "SELECT TOP 100 id_pass FROM tbIncDigi WHERE id_bloq = " + myBloq.IdBloq + " ORDER BY data DESC";
                MyDataTable tb = await conn.SQLSelectAsync(sql);
                if (tb.Read())
                {
                    TxPassoTot = 100;
                    await myLog.LogInfoAsync("Verif. inc. digi.");
                    do
                    {
                        Int64 idPass = tb.Get64Int("id_pass");
                        // The pending row is deleted before the person is loaded, so a person who
                        // is no longer enabled simply drops out.
                        conn.SQLExecute("DELETE FROM tbIncDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass);
                        Pessoa bcoPessoa = await BuscarPessoaBcoAsync(idPass, true, conn);

                        conta++;
                        if (bcoPessoa != null)
                        {
                            var pedido = mdPessoas.Where(p => p.IdPass.Equals(idPass)).Select(p => p);
                            Pessoa repPessoa = null;
                            if (pedido != null)
                            {
                                try
                                {
                                    repPessoa = pedido.First();
                                }
                                catch { }
                            }
                            // A person not yet queued is added for sending, and one already queued
                            // for sending is left as is. Otherwise the entry's data and templates
                            // are refreshed and it is marked for sending.
                            if (repPessoa == null)
                            {
                                bcoPessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                                mdPessoas.Add(bcoPessoa);
                            }
                            else if (repPessoa.AcaoLista != Pessoa.ACAO_ENVIAR)
                            {
                                repPessoa.AcaoLista = Pessoa.ACAO_ENVIAR;
                                repPessoa.Nome = bcoPessoa.Nome;
                                repPessoa.Cracha = bcoPessoa.Cracha;
                                repPessoa.Senha = bcoPessoa.Senha;
                                repPessoa.Privilegios = bcoPessoa.Privilegios;
                                repPessoa.Barras = bcoPessoa.Barras;
                                repPessoa.Rfid = bcoPessoa.Rfid;

                                repPessoa.Templates.Clear();
                                if (bcoPessoa.Templates.Count > 0)
                                {
                                    repPessoa.Templates.Add(bcoPessoa.Templates[0]);
                                }
                                if (bcoPessoa.Templates.Count > 1)
                                {
                                    repPessoa.Templates.Add(bcoPessoa.Templates[1]);
                                }
                            }
                        }
                        txPassoAtu++;
                        if (!tb.Read() || !await ContinuaRunAsync())
                        {
                            break;
                        }
                    }
                    while (true);
                }
                txPassoAtu = TxPassoTot;
            }
            catch (Exception ex)
            {
                await ErroAsync("Verif. inc. digi.: " + ex.Message);
            }

            try
            {
                if (await ContinuaRunAsync())
                {
                    using MyConnection conn = new MyConnection();
                    // Selects people with a sent row for this clock who are not in the enabled
                    // list; that list's query text comes from SelectFuncionariosHabilitadosAsync
                    // with true and is used inside NOT IN.
                    String sql = "SELECT TOP 100 id_pass FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass NOT IN (";
                    sql += await SelectFuncionariosHabilitadosAsync(conn, true);
                    sql += ")";
                    MyDataTable tb = await conn.SQLSelectAsync(sql);
                    if (tb.Read())
                    {
                        TxPassoTot = 100;
                        await myLog.LogInfoAsync("Verif. del. digi.");
                        do
                        {
                            Int64 idPass = tb.Get64Int("id_pass");
                            // Rows with id 0 are only counted, not deleted or queued.
                            if (idPass > 0)
                            {
                                conn.SQLExecute("DELETE FROM tbEnvDigi WHERE id_bloq = " + myBloq.IdBloq + " AND id_pass = " + idPass);

                                var pedido = mdPessoas.Where(p => p.IdPass.Equals(idPass)).Select(p => p);
                                Pessoa repPessoa = null;
                                if (pedido != null)
                                {
                                    try
                                    {
                                        repPessoa = pedido.First();
                                    }
                                    catch { }
                                }
                                // A person not yet queued is looked up for PIS and name, and is
                                // added for deletion only when the PIS has at least 10 characters.
                                // A person already queued is switched to delete.
                                if (repPessoa == null)
                                {
                                    String pis = "";
                                    String nome = "";
                                    sql = "SELECT TOP 1 f.doc_pis, p.nome FROM tbPass p INNER JOIN tbFunc f ON p.id_pass = f.id_pass WHERE p.id_pass = " + idPass;
                                    MyDataTable tb2 = await conn.SQLSelectAsync(sql);
                                    if (tb2.Read())
                                    {
                                        pis = tb2.GetStr("doc_pis");
                                        nome = tb2.GetStr("nome");
                                    }
                                    if ((pis != null) && pis.Length >= 10)
                                    {
                                        Pessoa pessoa = new Pessoa();
                                        pessoa.AcaoLista = Pessoa.ACAO_EXCLUIR;
                                        pessoa.IdPass = idPass;
                                        pessoa.Pis = pis;
                                        pessoa.Nome = nome;
                                        pessoa.DelCrachaOk = true;
                                        mdPessoas.Add(pessoa);
                                    }
                                }
                                else
                                {
                                    repPessoa.AcaoLista = Pessoa.ACAO_EXCLUIR;
                                }
                            }
                            // conta counts rows from both parts. Example: 60 additions and 50
                            // deletions give 110, so the method returns false and the next list
                            // step scans again.
                            conta++;
                            txPassoAtu++;
                            if (!tb.Read() || !await ContinuaRunAsync())
                            {
                                break;
                            }
                        }
                        while (true);
                    }
                    txPassoAtu = TxPassoTot;
                }
            }
            catch (Exception ex)
            {
                await ErroAsync("Verif. del. digi.: " + ex.Message);
            }

            //Nunca pegar todos
            if (conta >= 100) //pegou todos na lista
            {
                rst = false;
                mdUltDtListaTotal = new DateTime(); // the rerun reads the next batch at once
            }
            return rst;
        }
        /// <summary>
        /// Command 42: reads the fingerprints of one PIS and returns them as the command's data
        /// through mdAuxErro. The data is the two finger digits (the second is 0 when missing)
        /// followed by each template text padded with spaces to 600. Example: fingers 2 and 7 with
        /// 500-character texts give 2 + 600 + 600 = 1202 characters, which ComandoPendenteAsync
        /// stores as a successful result.
        /// </summary>
        private async Task<Boolean> RepMD_ImportarPISDigitaisAsync(String buscaPis)
        {
            mdUltCapDigi = System.Environment.TickCount;
            Boolean rst = true;
            try
            {
                // The PIS is formatted to 12 characters to match the form produced while reading
                // from the clock.
                buscaPis = Util.FmtZeros(buscaPis, 12);
                if (await RepMD_ObterTemplatePessoasAsync(buscaPis, false))
                {
                    rst = true;
                }
                else
                {
                    rst = false;
                    mdAuxErro = "Falha de conexão!";
                }
                if (rst && mdPessoasRep.Count > 0 && await ContinuaRunAsync())
                {

                    txPassoTot = mdPessoasRep.Count;
                    TxPassoTot = mdPessoasRep.Count;
                    foreach (Pessoa pessoa in mdPessoasRep)
                    {
                        if (!await ContinuaRunAsync())
                        {
                            break;
                        }
                        // Only the first person whose first template is over 30 characters is
                        // used, and the loop ends there.
                        if (pessoa.Templates != null && pessoa.Templates.Count > 0 && pessoa.Templates[0].Length > 30)
                        {
                            String tmp = pessoa.Templates[0];
                            Int16 ordem = Int16.Parse(tmp.Substring(0, 1));
                            tmp = tmp.Substring(1);
                            String tmp2 = "";
                            Int32 ordem2 = 0;
                            if (pessoa.Templates.Count > 1)
                            {
                                tmp2 = pessoa.Templates[1];
                                ordem2 = Int16.Parse(tmp2.Substring(0, 1));
                                tmp2 = tmp2.Substring(1);
                            }
                            String digT = ordem.ToString().Trim() + ordem2.ToString().Trim();
                            digT += tmp.PadRight(600, ' ');
                            digT += tmp2.PadRight(600, ' ');
                            mdAuxErro = digT;
                            break;
                        }
                        txPassoAtu++;
                    }
                }
            }
            catch
            {
                mdAuxErro = "Falha de conexão!";
                rst = false;
            }
            if (!await ContinuaRunAsync())
            {
                mdAuxErro = "Comunicação fechada!";
            }
            return rst;
        }
        /// <summary>
        /// Sends the queued changes in mdPessoas over one connection, and returns true without
        /// connecting when nothing is marked. Each handled entry is reset to no action before the
        /// call, so a failed send or delete is not retried until a later scan queues it again.
        /// After 100 handled entries, or on a failed connection, it returns false. mdUltStatus is
        /// reset so the status check runs on the next pass.
        /// </summary>
        private async Task<Boolean> RepMD_EnviarListaFuncionariosAsync()
        {
            Boolean rst = true;
            Boolean temPendente = false;
            if (mdPessoas.Count > 0)
            {
                foreach (Pessoa pessoa in mdPessoas)
                {
                    if (!await ContinuaRunAsync())
                    {
                        break;
                    }
                    if (pessoa.AcaoLista == Pessoa.ACAO_ENVIAR || pessoa.AcaoLista == Pessoa.ACAO_EXCLUIR)
                    {
                        temPendente = true;
                        break;
                    }
                }
            }
            try
            {
                if (temPendente && mdPessoas.Count > 0)
                {
                    WatchComm mdRep = null;
                    using MyConnection conn = new MyConnection();
                    try
                    {
                        if (mdUltFalhaAtivacao == 0)
                        {
                            await RxCMDAsync("Proc. lista");
                        }
                        mdRep = await RepMD_AbrirConexaoAsync(mdRep);
                        if (mdRep != null)
                        {
                            Int32 contaTotal = 0;
                            TxPassoTot = mdPessoas.Count;
                            if (TxPassoTot > 100)
                            {
                                TxPassoTot = 100;
                            }
                            foreach (Pessoa pessoa in mdPessoas)
                            {
                                if (!await ContinuaRunAsync())
                                {
                                    break;
                                }

                                Int32 acaoLista = pessoa.AcaoLista;
                                pessoa.AcaoLista = Pessoa.SEM_ACAO;
                                if (acaoLista == Pessoa.ACAO_ENVIAR) //Inclui/Atualiza
                                {
                                    await RepMD_EnviarPISAsync(mdRep, pessoa.IdPass, pessoa.Pis, pessoa.Nome, pessoa.Cracha, pessoa.Senha.ToString(), pessoa.Privilegios, pessoa.Templates, conn);
                                    contaTotal++;
                                }
                                else if (acaoLista == Pessoa.ACAO_EXCLUIR) //Deleta
                                {
                                    await RepMD_DelPISAsync(mdRep, pessoa.Pis, pessoa.IdPass, conn);
                                    contaTotal++;
                                }

                                txPassoAtu++;
                                // Example: 250 queued entries go out as 100, 100 and 50 over three
                                // rounds of the command cycle, and only the last round returns
                                // true.
                                if (contaTotal >= 100)
                                {
                                    rst = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            //Quando falha não manda nada
                            rst = false;
                        }
                    }
                    finally
                    {
                        RepMD_FecharConexao(mdRep);
                    }
                }
            }
            catch (Exception ex)
            {
                await ErroAsync("Proc. lista: " + ex.Message);
            }
            mdUltStatus = 0;
            return rst;
        }
        /// <summary>
        /// Alternates between the database scan and the send. A scan that returns false, after 100
        /// or more rows, runs again next time, and a send that returns false stays on the send
        /// step.
        /// </summary>
        private async Task<Boolean> ProcessarPassoListaAsync()
        {
            Boolean rst = true;
            switch (mdPassoLista)
            {
                case PASSO_LISTA_INCDIGI:
                    if (await ProcessarIncDigiAsync())
                    {
                        mdPassoLista = PASSO_LISTA_ENVIAR;
                    }
                    break;
                case PASSO_LISTA_ENVIAR:    //Enviar
                    if (await RepMD_EnviarListaFuncionariosAsync())
                    {
                        mdPassoLista = PASSO_LISTA_INCDIGI;
                    }
                    else
                    {
                        mdPassoLista = PASSO_LISTA_ENVIAR;
                    }
                    break;
                default:
                    mdPassoLista = PASSO_LISTA_INCDIGI;
                    break;
            }
            return rst;
        }
    }
}
