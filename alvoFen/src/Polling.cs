/*
 * Abstract base for the polling loops that serve one Bloq (myBloq), with RunAsync left to
 * subclasses. It keeps the state code in status, plus the times of the last activation attempt,
 * transmit, receive and error, both as Environment.TickCount milliseconds and as DateTime. Every
 * transmit, receive and error is logged through myLog. Helpers build the employee SQL filtered by
 * block groups, write status and paper-roll alerts through P_INFO_BLOQ, and format badges with a
 * mod-11 check digit. Others throttle activation attempts and outage emails and ping hosts. myBloq
 * and myLog are dereferenced without null checks, so they must be set before these helpers run.
 */
using System;
using System.Net.NetworkInformation;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace alvoFen{
    abstract class Polling {
        /// <summary>
        /// GravarStatusBloqAsync maps codes 0, 1 and 9 to "not active", 2 to online, and every
        /// other value (3, 4, 5) to offline.
        /// </summary>
        public const int STATUS_DESATIVADO = 0;
        public const int STATUS_ATIVANDO = 1;
        public const int STATUS_ATIVADO = 2;
        public const int STATUS_REATIVAR = 3;
        public const int STATUS_SEMEMPREGADOR = 4;
        public const int STATUS_DADOSINVALIDOS = 5;
        public const int STATUS_DESATIVANDO = 9;

        // The same states under the names the pollings use.
        public const int st_Ativacao = STATUS_ATIVANDO;
        public const int st_Ativado = STATUS_ATIVADO;
        public const int st_Derrubado = STATUS_REATIVAR;
        public const int st_SemEmpregador = STATUS_SEMEMPREGADOR;
        public const int st_DadosInvalido = STATUS_DADOSINVALIDOS;
        public const int st_Desativando = STATUS_DESATIVANDO;

        /// <summary>
        /// Changed through the Status property or by Ativou and Desativou.
        /// </summary>
        protected int status;
        protected Bloq myBloq;
        protected Log myLog;
        protected AFD myAFD;
        /// <summary>
        /// Zero until the first TaskPingAsync call, which toggles ping at once.
        /// </summary>
        protected int ultTickPing;
        protected bool ping;          //Provoca um 'pisca' no bullet do form. ATIVA a cada 1 segundo
        private int ultTickAtivacao;  //Ultima vez, em milesegundos, que houve uma tentiva de ativacao no bloqueio
        private int ultTickTX;        //Ultima vez, em milesegundos, que houve uma tentiva de envio de comando
        private int ultTickRX;        //Ultima vez, em milesegundos, que houve um recebimento de comando
        private DateTime ultDtAtivacao; //Ultima data/hora em que houve uma tentiva de ativacao
        private DateTime ultDtTX;     //Ultima data/hora em que houve uma tentiva de envio de comando
        private DateTime ultDtRX;     //Ultima data/hora em que houve um recebimento de comando
        private string ultErro = "";  //Guarda a ultima mensagem de erro
        private int ultTickErro;       //Ultima vez, em milesegundos, que houve um ERRO. Evitar reter log de erro com frequencia repetida
        /// <summary>
        /// Tick of the first AguardarParaAtivar call; zero before that.
        /// </summary>
        private int tickCreate;

        protected string ultTXMsg = "";
        protected DateTime dtIniVerao;    //Data da mudanca de hora do verao
        protected DateTime dtFimVerao;    //Data da volta da hora oficial do verao
        protected int txPassoAtu;         //Usada na carga de cartoes no bloqueio de acesso
        protected int txPassoTot;         //Usada na carga de cartoes no bloqueio de acesso
        /// <summary>
        /// Stays at its default until the first alert, and that default is what Util.IsNull is
        /// asked about to decide whether an alert was ever sent.
        /// </summary>
        private DateTime ultDtEmailQueda; //Ultima data/hora que foi enviado email de alerta de queda de comunicacao

        /// <summary>
        /// Returns void, not a Task, so callers cannot await the loop a subclass runs here.
        /// </summary>
        public abstract void RunAsync();

        public Bloq MyBloq {
            get { return this.myBloq; }
            set { this.myBloq = value; }
        }
        public Log MyLog {
            get { return this.myLog; }
            set { this.myLog = value; }
        }
        public AFD MyAFD {
            get { return this.myAFD; }
            set { this.myAFD = value; }
        }
        public int Status {
            get { return this.status; }
            set { this.status = value; }
        }
        public bool Ping {
            get { return this.ping; }
            set { this.ping = value; }
        }
        protected int UltTickAtivacao {
            get { return this.ultTickAtivacao; }
            set { this.ultTickAtivacao = value; }
        }
        protected int UltTickTX {
            get { return this.ultTickTX; }
            set { this.ultTickTX = value; }
        }
        public int UltTickRX {
            get { return this.ultTickRX; }
            set { this.ultTickRX = value; }
        }
        protected DateTime UltDtAtivacao {
            get { return this.ultDtAtivacao; }
            set { this.ultDtAtivacao = value; }
        }
        protected DateTime UltDtTX {
            get { return this.ultDtTX; }
            set { this.ultDtTX = value; }
        }
        protected DateTime UltDtRX {
            get { return this.ultDtRX; }
            set { this.ultDtRX = value; }
        }
        public string UltErro {
            get { return this.ultErro; }
            set { this.ultErro = value; }
        }
        public int UltTickErro {
            get { return this.ultTickErro; }
            set { this.ultTickErro = value; }
        }
        public string UltTXMsg {
            get { return this.ultTXMsg; }
            set { this.ultTXMsg = value; }
        }
        public int TxPassoAtu {
            get { return this.txPassoAtu; }
            set { txPassoAtu = value; }
        }
        public int TxPassoTot {
            get { return this.txPassoTot; }
            set { txPassoTot = value; }
        }


        /// <summary>
        /// Stamping the activation time also restarts the wait that AguardarParaAtivar counts from.
        /// </summary>
        protected void Ativou() {
            this.status = STATUS_ATIVADO;
            this.ultTickAtivacao = System.Environment.TickCount;
            this.ultDtAtivacao = DateTime.Now;
        }
        /// <summary>
        /// TickCount is a signed millisecond counter; the absolute difference gives elapsed time,
        /// truncated to whole minutes: 1,000,000 to 1,185,000 is 185,000 ms, which is 3.
        /// </summary>
        public static int DifMinutos(int ultTick){
            return Math.Abs(ultTick - System.Environment.TickCount) / (1000 * 60);
        }
        /// <summary>
        /// Same as DifMinutos but in whole seconds: 2,500 ms gives 2.
        /// </summary>
        public static int DifSegundos(int ultTick){
            return Math.Abs(ultTick - System.Environment.TickCount) / 1000;
        }
        /// <summary>
        /// True means "wait". It always waits during the first 5 seconds after the first call.
        /// After that it lets an attempt through when none is recorded or more than minutos whole
        /// minutes have passed, and stamps that attempt. With minutos 2, t+2m59s gives 2 (wait) and
        /// t+3m gives 3 (proceed).
        /// </summary>
        protected bool AguardarParaAtivar(int minutos){
            try {
                if (tickCreate == 0)
                    tickCreate = System.Environment.TickCount;
                if (DifSegundos(tickCreate) < 5)
                    return true;
            }
            catch {
            }
            if (this.ultTickAtivacao == 0 || DifMinutos(this.ultTickAtivacao) > minutos) {
                this.ultTickAtivacao = System.Environment.TickCount;
                this.ultDtAtivacao = DateTime.Now;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Only the status changes; the activation, TX and RX stamps keep their values.
        /// </summary>
        protected void Desativou() {
            this.status = Polling.STATUS_DESATIVADO;
        }


        /// <summary>
        /// The step is appended in parentheses, so ("Timeout", "login") stores and logs
        /// "Timeout(login)". It always returns true.
        /// </summary>
        protected async Task<bool> ErroAsync(string msg, string passo){
            this.ultTickErro = System.Environment.TickCount;
            this.ultErro = msg;
            if (passo != null && passo.Length > 0) {
                this.ultErro += "(" + passo + ")";
            }
            await this.myLog.LogErroAsync(this.ultErro);
            return true;
        }
        protected async Task<bool> ErroAsync(string msg){
            await ErroAsync(msg, "");
            return true;
        }
        /// <summary>
        /// Even an empty command refreshes the TX stamps; only a non-empty one replaces ultTXMsg
        /// and is logged. TaskPingAsync clears it 10 seconds later.
        /// </summary>
        protected async Task<bool> TxCMDAsync(string cmd){
            this.ultTickTX = System.Environment.TickCount;
            this.ultDtTX = DateTime.Now;
            if (cmd != null && cmd.Length > 0) {
                this.ultTXMsg = cmd;
                await this.myLog.LogTXAsync(cmd);
            }
            return true;
        }
        /// <summary>
        /// Any receive, even with an empty message, refreshes ultTickRX, the silence measure
        /// AlertarQuedaComunicacao uses; the parameterless overload logs ".".
        /// </summary>
        protected async Task<bool> RxCMDAsync(string msg){
            this.ultTickRX = System.Environment.TickCount;
            this.ultDtRX = DateTime.Now;
            if (msg != null && msg.Length > 0) {
                await this.myLog.LogRXAsync(msg);
            }
            return true;
        }
        protected async Task<bool> RxCMDAsync(){
            await RxCMDAsync(".");
            return true;
        }
        /// <summary>
        /// Atualiza o 'pisca' do desenho do equipamento na arvore
        /// </summary>
        /// <returns></returns>
        protected async Task<bool> TaskPingAsync(){
            // DifSegundos above 0 means at least 1000 ms since the last toggle, so ping flips at
            // most once per second.
            if (this.ultTickPing == 0 || Polling.DifSegundos(this.ultTickPing) > 0) {
                this.ping = !this.ping;
                this.ultTickPing = System.Environment.TickCount;

                //Limpa a Tx Msg depois de 10 segs
                if (this.ultTXMsg != null && this.ultTXMsg.Length > 0 && Polling.DifSegundos(this.ultTickTX) > 10) {
                    this.ultTXMsg = "";
                    // The card-load progress counters are cleared along with the message.
                    this.txPassoTot = 0;
                    this.txPassoAtu = 0;
                }
            }
            // The delay runs on every call, toggled or not, so this call also paces the caller's
            // loop by one second.
            await Task.Delay(1000);
            return true;
        }

        /// <summary>
        /// Verifica se a unidade tem as datas de horario de verao definidos
        /// </summary>
        /// <returns></returns>
        protected async Task<bool> DatasHVeraoBloqAsync(){
            // Both dates are reset first, so a failed query leaves defaults rather than values
            // from an earlier call.
            this.dtIniVerao = new DateTime();
            this.dtFimVerao = new DateTime();
            try {
                // Without Read, GetDateTime uses the first row; an empty table gives default dates
                // and the result is false.
                MyDataTable tb = await Banco.SQLSelectAsync("SELECT hverao_ini, hverao_fim FROM tbEmpresas WHERE id_empresa=" + this.myBloq.IdEmpresa);
                if (tb != null) {
                    this.dtIniVerao = tb.GetDateTime("hverao_ini");
                    this.dtFimVerao = tb.GetDateTime("hverao_fim");
                    // True only when both dates are set and the start is strictly before the end.
                    return (!Util.IsNull(dtIniVerao) && !Util.IsNull(dtFimVerao) && dtIniVerao.CompareTo(dtFimVerao) < 0);
                }
            }
            catch {
            }
            return false;
        }
        /// <summary>
        /// Retorna o digito verificador com base no modulo 11 para o código passado
        /// </summary>
        /// <param name="strCracha"></param>
        /// <returns></returns>
        protected string CalcularMod11(string strCracha){
            String Codigo;
            int Peso;
            int Ponta;
            int Resultado;
            int SomaFator;

            Codigo = strCracha.Trim();

            // Calcular
            Peso = 2;
            SomaFator = 0;

            // Weights run 2 to 9 from the rightmost digit and then cycle back to 2. For "123": 3×2
            // + 2×3 + 1×4 = 16, 16 % 11 = 5, giving "6". An empty code sums to 0 and gives "0". A
            // non-digit character makes int.Parse throw, and that reaches the caller.
            while (Codigo != "") {
                Ponta = int.Parse(Codigo.Substring(Codigo.Length - 1));
                SomaFator = SomaFator + (Ponta * Peso);
                Codigo = Codigo.Substring(0, Codigo.Length - 1);
                Peso++;
                if (Peso > 9) {
                    Peso = 2;
                }
            }

            // Calcular Resto
            Resultado = SomaFator % 11;

            // Remainders 0 and 1 both give "0", so the check digit is always one character.
            if (Resultado > 1) {
                return (11 - Resultado).ToString().Trim();
            } else {
                return "0";
            }
        }
        /// <summary>
        /// Formata a cracha em função da configuração do parametro "FORMATACHAVE" cadastrado nas configurações do equipamento
        /// </summary>
        /// <param name="formato"></param>
        /// <param name="cracha"></param>
        /// <returns></returns>
        protected string FormatarCracha(string formato, string cracha){
            // An empty format takes the last twelve digits.
            if (formato.Length == 0)
                formato = "IIIIIIIIIIII";
            // strCodigo must be at least 20 characters long, because index 19 is read.
            String strCodigo = Util.FmtZeros(cracha, 20);
            String mForm = "";
            char w;
            bool temModCracha = false;

            // Walks the format right to left. Each 'I' takes the next digit from the right end of
            // the padded code, 'C' marks the check-digit place, and anything else is copied. Since
            // ponteiro stops at 1, at most 19 digits are taken. "IIIIC" with code 1234 gives
            // "1234C", then mod 11 of "1234": 8+9+8+5 = 30, remainder 8, digit 3, so "12343".
            int ponteiro = 19;
            for (int i = formato.Length - 1; i >= 0; i--) {
                w = formato[i];
                if (w == 'I') {
                    if (ponteiro > 0) {
                        mForm = strCodigo[ponteiro].ToString() + mForm;
                        ponteiro -= 1;
                    }
                } else if (w == 'C') {
                    mForm = "C" + mForm;
                    temModCracha = true;
                } else {
                    mForm = w.ToString() + mForm;
                }
            }
            if (temModCracha) {
                // Literal characters stay in the text passed on, so a format with C needs all
                // other characters to be digits. Every C gets the same digit.
                String mod = CalcularMod11(mForm.Replace("C", ""));
                mForm = mForm.Replace("C", mod);
            }
            return mForm;
        }

        /// <summary>
        /// Changes single quotes to backticks (it's → it`s), cuts each text to 100 characters and
        /// turns null into an empty string. It then runs P_INFO_BLOQ with this Bloq's id. Any error
        /// is swallowed and the result is always true.
        /// </summary>
        protected async Task<bool> AtuInfoBloqAsync(string descricao, int tipoInfo, int valor, string descValor, bool reset, int mPersiste, int mValidade){
            try {
                if (descricao != null && descricao.Length > 0) {
                    descricao = descricao.Replace("'", "`");
                    if (descricao.Length > 100) {
                        descricao = descricao.Substring(0, 100);
                    }
                } else {
                    descricao = "";
                }
                if (descValor != null && descValor.Length > 0) {
                    descValor = descValor.Replace("'", "`");
                    if (descValor.Length > 100) {
                        descValor = descValor.Substring(0, 100);
                    }
                } else {
                    descValor = "";
                }
                await Banco.SQLExecuteAsync("EXEC P_INFO_BLOQ " + this.myBloq.IdBloq + ", '" + descricao + "'," + tipoInfo + ", " +
                    valor + ", '" + descValor + "', " + (reset ? "1" : "0") + ", " + mPersiste + ", " + mValidade);
            }
            catch {
            }
            return true;
        }


        /// <summary>
        /// Writes the "Bobina" row first when a paper state is known (reset false), then the status
        /// row with an empty description, tipoInfo 0 and reset true. Low or no paper overrides
        /// valor with 7 or 8 whatever the status. So ATIVADO with POUCOPAPEL writes the roll row
        /// (2, 2, "Pouco papel!", 1, 0) and then valor 7. A positive Bobina matching no constant
        /// writes no roll row.
        /// </summary>
        protected async Task<bool> GravarStatusBloqAsync(){
            string descricao = "";
            int tipoInfo = 0;
            int valor = 0;
            string descValor = "";
            bool reset = true; //Indica se deve apagar os registros com a mesma descricao ou nao
            int mPersiste = 0; //Minutos de duracao do alerta
            int mValidade = 0; //Minutos de validade do status

            if (this.status == Polling.STATUS_ATIVANDO || this.status == Polling.STATUS_DESATIVANDO
                        || this.status == Polling.STATUS_DESATIVADO) {
                valor = 0; //Nao ativo
            } else if (this.status == Polling.STATUS_ATIVADO) {
                valor = 2; //Online
            } else {
                valor = 1; //Offline
            }

            if (this.myBloq.Bobina > 0) {
                if (this.myBloq.Bobina == Bloq.BOBINA_OK) {
                    await AtuInfoBloqAsync("Bobina", 3, 3, "Bobina Ok!", false, 1, 480);
                } else if (this.myBloq.Bobina == Bloq.BOBINA_POUCOPAPEL) {
                    await AtuInfoBloqAsync("Bobina", 2, 2, "Pouco papel!", false, 1, 0);
                    valor = 7; //ativo - com alerta
                } else if (this.myBloq.Bobina == Bloq.BOBINA_SEMPAPEL) {
                    await AtuInfoBloqAsync("Bobina", 1, 1, "Sem papel!", false, 1, 0);
                    valor = 8; //ativo - com alerta
                }
            }
            return await AtuInfoBloqAsync(descricao, tipoInfo, valor, descValor, reset, mPersiste, mValidade);
        }

        /// <summary>
        /// Retorna os grupos de bloqueios que a unidade tem direito
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        private async Task<string> SelectGruposBloqueiosAsync(MyConnection conn){
            //** Verificar os grupos de bloqueios
            string sql = " AND (p.vip=1 OR  p.g_bloq like '%" + Util.FmtZeros(this.myBloq.IdGBloq.ToString(), 3) + "*%'";
            // Adds the groups of Bloqs whose transfer to this one covers today. Style 101 turns
            // getdate() into mm/dd/yyyy text and back, which drops the time part. Any error leaves
            // only the base filter.
            if (!Banco.Banco309) {
                //Verifica se a unidade tem transicao de grupo de bloqueio em vigor
                try {
                    string transf = "SELECT b.id_gbloq FROM tbTransfBloq t "
                                     + " INNER JOIN  tbBloq b ON b.id_bloq = t.id_bloq WHERE t.id_transf = " + this.myBloq.IdBloq
                                     + " AND convert(datetime,convert(varchar,getdate(),101)) BETWEEN t.data_ini AND t.data_fim";
                    MyDataTable dt = await conn.SQLSelectAsync(transf);
                    while (dt.Read()) {
                        string idGBloq = dt.GetStr("id_gbloq");
                        if (idGBloq != null && idGBloq.Length > 0) {
                            sql += " OR p.g_bloq like '%" + Util.FmtZeros(idGBloq, 3) + "*%'";
                        }
                    }
                }
                catch {
                }
            }
            sql += " )";
            return sql;
        }

        /// <summary>
        /// With idPass above 0 it selects by id; otherwise it appends the pis text with quotes
        /// doubled. Both variants require a PIS longer than 10 characters, a null or 0 regime, not
        /// inactive, and no dismissal or one still in the future (NULL is treated as 01/01/2070).
        /// The block-group filter is added too. The Banco309 variant returns null as id_colab so
        /// the column layout stays the same.
        /// </summary>
        protected async Task<string> SelectFuncionarioHabilitadoAsync(MyConnection conn, long idPass, string pis = null){
            string sql = "";
            if (Banco.Banco309) {
                sql = "SELECT TOP 1 p.id_pass, p.nome, p.senha, p.codass, p.cracha, p.provisorio, p.prov_ini, p.prov_fim, null as id_colab, f.doc_pis, f.nivel FROM tbPass p INNER JOIN tbFunc f on p.id_pass=f.id_pass";
            } else {
                sql = "SELECT TOP 1 p.id_pass, p.nome, p.senha, p.codass, p.cracha, p.provisorio, p.prov_ini, p.prov_fim, p.id_colab, f.doc_pis, f.nivel FROM tbPass p INNER JOIN tbFunc f on p.id_pass=f.id_pass";
            }
            if (idPass > 0) {
                sql += " WHERE p.id_pass = " + idPass;
            } else {
                sql += " AND f.doc_pis = '" + (pis ?? "").Replace("'", "''") + "'";
            }
            sql += " AND NOT f.doc_pis IS NULL AND LEN(f.doc_pis) > 10 " +
                        "AND isnull(f.regime,0)=0 AND isnull(p.inativo,0)=0 AND isnull(f.dtdemissao,'01/01/2070') > getdate()" +
                        await SelectGruposBloqueiosAsync(conn);
            sql += " ORDER BY p.id_pass DESC"; //Aqui DESC pois existe preferencia de cracha digital sobre biometria

            return sql;
        }

        /// <summary>
        /// Applies the same filters to all employees; apenasIdPass returns only the id column,
        /// without ORDER BY.
        /// </summary>
        protected async Task<string> SelectFuncionariosHabilitadosAsync(MyConnection conn, bool apenasIdPass){
            string sql = "SELECT ";
            if (apenasIdPass) {
                sql += " p.id_pass";
            } else {
                if (Banco.Banco309) {
                    sql += " p.id_pass, p.nome, p.senha, p.codass, p.cracha, p.provisorio, p.prov_ini, p.prov_fim, null as id_colab, f.doc_pis, f.nivel";
                } else {
                    sql += " p.id_pass, p.nome, p.senha, p.codass, p.cracha, p.provisorio, p.prov_ini, p.prov_fim, p.id_colab, f.doc_pis, f.nivel";
                }
            }
            sql += " FROM tbPass p INNER JOIN tbFunc f on p.id_pass=f.id_pass WHERE NOT f.doc_pis IS NULL AND LEN(f.doc_pis) > 10 " +
                       "AND isnull(f.regime,0)=0 AND isnull(p.inativo,0)=0 AND isnull(f.dtdemissao,'01/01/2070') > getdate()" +
                       await SelectGruposBloqueiosAsync(conn);
            if (!apenasIdPass) {
                sql += " ORDER BY p.id_pass DESC"; //Aqui DESC pois existe preferencia de cracha digital sobre biometria
            }
            return sql;
        }

        /// <summary>
        /// Only decides and stamps; the caller sends the email. It returns true at most once per 24
        /// hours, and only while status is 3 or 1 with 120 minutes or more since the last receive.
        /// Status 3 with RX 130 minutes ago and no alert for 25 hours gives true; a second call the
        /// same day gives false.
        /// </summary>
        public bool AlertarQuedaComunicacao() {
            bool enviarEmail = false;

            if (Util.IsNull(this.ultDtEmailQueda) || Math.Abs((DateTime.Now - ultDtEmailQueda).TotalHours) >= 24) {
                if (this.status == Polling.STATUS_REATIVAR || this.status == Polling.STATUS_ATIVANDO) {
                    if (this.UltTickRX != 0) {
                        if (Polling.DifMinutos(UltTickRX) >= 120) {
                            enviarEmail = true;
                        }
                    } else { //se nao tem recepcao, inicializar com data atual
                        // With no receive recorded, the 120-minute count starts now instead of
                        // alerting at once.
                        this.UltTickRX = Environment.TickCount;
                    }
                }
            }
            if (enviarEmail) {
                this.ultDtEmailQueda = DateTime.Now;
            }

            return enviarEmail;
        }

        /// <summary>
        /// Verificar se o host está ativo. Retorna true OK ou false. Ex.: PingHost("192.168.0.148");
        /// </summary>
        /// <param name="nameOrAddress"></param>
        /// <returns></returns>
        public static bool PingHost(string nameOrAddress) {
            bool pingable = false;
            Ping pinger = null;
            try {
                // Send blocks until a reply or timeout; any exception, such as an unknown host
                // name, leaves the result false, and the Ping is disposed either way.
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException) {
                // Discard PingExceptions and return false;
            }
            catch {
            }
            finally {
                if (pinger != null) {
                    pinger.Dispose();
                }
            }
            return pingable;
        }
    }
}
