/*
 * Manages communication with the configured time clocks as one unit. Activation reads the allowed
 * clock ids, queries the matching clocks with their company data, builds a Bloq from each row and
 * wraps it in a polling object for its model, each with its own Log and AFD, then starts them all.
 * The pollings live in one static list that all three public methods share, and the static Status
 * field moves through off, activating, active and deactivating. Deactivation waits for the
 * pollings to report off, and status reporting turns each polling into a BloqStatus snapshot, so
 * both see clocks only after an activation has filled the list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace alvoFen
{
    class Comunicacao
    {        
        public const int STATUS_DESATIVADA = 0;
        public const int STATUS_ATIVANDO = 1;
        public const int STATUS_ATIVADA = 2;
        public const int STATUS_DESATIVANDO = 3; 

        // The states the pollings wait on: active, or still activating.
        public const int CONECTADO_OK = STATUS_ATIVADA;
        public const int CONECTANDO = STATUS_ATIVANDO;

        /// <summary>
        /// Filled only by AtivarComunicacaoAsync and cleared at the start of the next activation,
        /// so after a deactivation it still holds the stopped pollings and GetBloqsStatusAsync
        /// keeps listing them.
        /// </summary>
        private static List<Polling> pollings = new List<Polling>();

        public static int Status = STATUS_DESATIVADA;

        /// <summary>
        /// Does nothing and returns true unless communication is fully off. Loads the configured
        /// clocks, builds one polling object per clock and starts them; throws if loading fails or
        /// no clock qualifies, leaving Status off.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> AtivarComunicacaoAsync()
        {
            if (Status == STATUS_DESATIVADA)
            {
                // Status changes before any loading starts, so a second activation that arrives
                // during this one sees a state other than off and returns true at once.
                Status = STATUS_ATIVANDO;
                try
                {
                    lock (pollings)
                    {
                        pollings.Clear();
                    }
                    // 999999 serves as the id list when none is configured or the configured text
                    // has characters other than digits, commas and whitespace, so the IN clause
                    // stays valid.
                    string bloqueios = "999999";

                    // A lone comma counts as no configuration, because dropping its trailing comma
                    // would leave an empty IN list.
                    if (Banco.IniComunicaBloqs.Length > 0 && !Banco.IniComunicaBloqs.Equals(","))
                    {
                        bloqueios = Banco.IniComunicaBloqs;
                        // A trailing comma is dropped, e.g. "3,5," becomes "3,5", because it would
                        // break the IN list.
                        if (bloqueios.Substring(bloqueios.Length - 1).Equals(","))
                        {
                            bloqueios = bloqueios.Substring(0, bloqueios.Length - 1);
                        }
                    }
                    // Whitespace is allowed, so "3, 5" passes unchanged, while "3;5" fails the
                    // pattern and the list falls back to 999999.
                    if (!Regex.IsMatch(bloqueios, "^[0-9,\\s]+$"))
                    {
                        bloqueios = "999999";
                    }

                    string cmd;
                    // The two queries differ only in host: that schema has no host column, so it
                    // is selected as null.
                    if (Banco.Banco309 == true)
                    {
                        cmd = "SELECT r.id_bloq, r.id_gbloq, r.id_modelo, r.ip, r.portaip, null as host, r.endereco, r.descricao, r.rep_serie, r.rep_cpf, r.bloq_senhas, "+ 
                            "e.descricao as razao, e.endereco as local, e.cidade, e.uf, e.cnpj, e.cei,  e.id_empresa, r.st_bloq, r.program, r.rate, r.stpass, r.md_fmtl1, r.md_fmtl2, r.md_teclado, r.md_b1pn " +
                            " FROM tbBloq r INNER JOIN tbEmpresas e ON r.id_empresa=e.id_empresa WHERE r.id_bloq IN (" + bloqueios + ") AND isnull(r.st_bloq,0)<>1 AND r.id_modelo IN ("+Bloq.MODELO_MDREP+","+ Bloq.MODELO_CIDREP + "," + Bloq.MODELO_MD0705 + "," + Bloq.MODELO_MDEVO + "," + Bloq.MODELO_MDECO + "," + Bloq.MODELO_MD0706 + ") ORDER BY id_bloq";
                    }
                    else
                    {
                        cmd = "SELECT r.id_bloq, r.id_gbloq, r.id_modelo, r.ip, r.portaip, r.host, r.endereco, r.descricao, r.rep_serie, r.rep_cpf, r.bloq_senhas, " +
                            "e.descricao as razao, e.endereco as local, e.cidade, e.uf, e.cnpj, e.cei,  e.id_empresa, r.st_bloq, r.program, r.rate, r.stpass, r.md_fmtl1, r.md_fmtl2, r.md_teclado, r.md_b1pn " +
                            " FROM tbBloq r INNER JOIN tbEmpresas e ON r.id_empresa=e.id_empresa WHERE r.id_bloq IN (" + bloqueios + ") AND isnull(r.st_bloq,0)<>1 AND r.id_modelo IN (" + Bloq.MODELO_MDREP + "," + Bloq.MODELO_CIDREP + "," + Bloq.MODELO_MD0705 + "," + Bloq.MODELO_MDEVO + "," + Bloq.MODELO_MDECO + "," + Bloq.MODELO_MD0706 + ") ORDER BY id_bloq";
                    }

                    // Any exception from the query or from building a row is caught below, which
                    // turns Status off again and rethrows with the original message appended.
                    using (MyDataTable tb = await Banco.SQLSelectAsync(cmd))
                    {
                        while (tb.Read())
                        {
                            Bloq bloqueio = new Bloq();

                            // Every loaded clock gets the clock kind whatever its model; the other
                            // equipment kinds are never assigned here.
                            bloqueio.TipoEquip = Bloq.TIPOEQUIP_RELOGIO;
                            bloqueio.IdBloq = tb.GetInt("id_bloq");
                            bloqueio.IdGBloq = tb.GetInt("id_gbloq");
                            bloqueio.Descricao = tb.GetStr("descricao");

                            bloqueio.IdModelo = tb.GetInt("id_modelo");
                            // IdModbio is 5 for MODELO_CIDREP, 12 for MODELO_MDECO and 8 for
                            // MODELO_MD0705; the other selected models keep 0.
                            bloqueio.IdModbio = 0;
                            if (bloqueio.IdModelo == Bloq.MODELO_CIDREP)
                            {
                                bloqueio.IdModbio = 5;
                            }
                            else if(bloqueio.IdModelo == Bloq.MODELO_MDECO)
                            {
                                bloqueio.IdModbio = 12;
                            }
                            else if(bloqueio.IdModelo == Bloq.MODELO_MD0705)
                            {
                                bloqueio.IdModbio = 8;
                            }

                            bloqueio.UsarProvisorios = tb.GetBool("stpass");
                            bloqueio.RepSerie = tb.GetStr("rep_serie");
                            bloqueio.RepCPF = tb.GetStr("rep_cpf");
                            bloqueio.Program = tb.GetStr("program");
                            bloqueio.Host = tb.GetStr("host");

                            // Ip is set to empty before the parse so that a malformed address
                            // leaves it empty rather than holding the raw text.
                            bloqueio.Ip = "";
                            try
                            {
                                string nip = tb.GetStr("ip");
                                string [] tok = Regex.Split(nip, "\\.");
                                nip = int.Parse(tok[0]) + "." + int.Parse(tok[1]) + "." + int.Parse(tok[2]) + "." + int.Parse(tok[3]);
                                bloqueio.Ip = nip;
                            }
                            catch { }
                            bloqueio.Porta = tb.GetInt("portaip");

                            bloqueio.IdEmpresa = tb.GetInt("id_empresa");
                            // For example "01.234.567/0001-00" reduces to "01234567000100" before
                            // Util.FmtZeros is applied.
                            string cnpj = tb.GetStr("cnpj");
                            // Punctuation and spaces are removed before padding to 14 digits.
                            cnpj = cnpj.Replace(".", string.Empty);
                            cnpj = cnpj.Replace("-", string.Empty);
                            cnpj = cnpj.Replace("/", string.Empty);
                            cnpj = cnpj.Replace("\\", string.Empty);
                            cnpj = cnpj.Replace(" ", string.Empty);
                            bloqueio.EmpCNPJ = Util.FmtZeros(cnpj, 14);
                            // Unlike the CNPJ, the CEI goes to Util.FmtZeros as read, with no
                            // punctuation removed.
                            bloqueio.EmpCEI = Util.FmtZeros(tb.GetStr("cei"), 12);
                            bloqueio.EmpRazao = tb.GetStr("razao").Trim();

                            bloqueio.EmpEndereco = tb.GetStr("local");
                            // City is appended only after a non-empty address, and state only
                            // after a non-empty city, e.g. "RUA A - CAMPINAS - SP".
                            if (bloqueio.EmpEndereco != null && bloqueio.EmpEndereco.Length > 0)
                            {
                                // Only the street part is trimmed; city and state are upper-cased
                                // but not trimmed. When the address is empty, city and state are
                                // dropped as well.
                                bloqueio.EmpEndereco = bloqueio.EmpEndereco.Trim().ToUpper();
                                string complemento = tb.GetStr("cidade");
                                if (complemento != null && complemento.Length > 0)
                                {
                                    bloqueio.EmpEndereco += " - " + complemento.ToUpper();
                                    complemento = tb.GetStr("uf");
                                    if (complemento != null && complemento.Length > 0)
                                    {
                                        bloqueio.EmpEndereco += " - " + complemento.ToUpper();
                                    }
                                }
                            }

                            // md_fmtl1 and md_fmtl2 feed the bar-code and proximity defaults, and
                            // a blank column falls back to fifteen 'I' characters.
                            bloqueio.BarrasPadrao = tb.GetStr("md_fmtl1");
                            if(bloqueio.BarrasPadrao.Length == 0)
                            {
                                bloqueio.BarrasPadrao = "IIIIIIIIIIIIIII";
                            }

                            bloqueio.ProxPadrao = tb.GetStr("md_fmtl2");
                            if (bloqueio.ProxPadrao.Length == 0)
                            {
                                bloqueio.ProxPadrao = "IIIIIIIIIIIIIII";
                            }

                            // The query already limits rows to the six models, so every row
                            // reaches one of these two branches. A polling is created in the
                            // activating state and is only started after the whole result set has
                            // been read.
                            if (bloqueio.IdModelo.Equals(Bloq.MODELO_CIDREP))
                            {
                                // ControlID pollings are the only kind built for MODELO_CIDREP;
                                // the constant passed to AFD here equals bloqueio.IdModelo on this
                                // branch.
                                PollingControlID polControlID = new PollingControlID();
                                polControlID.Status = Polling.STATUS_ATIVANDO;
                                polControlID.MyBloq = bloqueio;
                                polControlID.MyLog = new Log(bloqueio.IdBloq);
                                polControlID.MyAFD = new AFD(bloqueio.IdBloq, Bloq.MODELO_CIDREP, bloqueio.IdEmpresa, bloqueio.EmpCNPJ, bloqueio.RepSerie);
                                // The last NSR is read before the polling is added and started.
                                await polControlID.MyAFD.GetUltNSRAsync();
                                pollings.Add(polControlID);
                            }
                            else if (Array.IndexOf(new int[] { Bloq.MODELO_MDREP, Bloq.MODELO_MD0705, Bloq.MODELO_MDEVO, Bloq.MODELO_MDECO, Bloq.MODELO_MD0706 }, bloqueio.IdModelo) >= 0)
                            {
                                // The five remaining models share PollingMADIS and pass their own
                                // model id to AFD, so one class serves them all.
                                Controller.PollingMADIS polMADIS = new Controller.PollingMADIS();
                                polMADIS.Status = Polling.STATUS_ATIVANDO;
                                polMADIS.MyBloq = bloqueio;
                                polMADIS.MyLog = new Log(bloqueio.IdBloq);
                                polMADIS.MyAFD = new AFD(bloqueio.IdBloq, bloqueio.IdModelo, bloqueio.IdEmpresa, bloqueio.EmpCNPJ, bloqueio.RepSerie);
                                await polMADIS.MyAFD.GetUltNSRAsync();
                                pollings.Add(polMADIS);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Status = STATUS_DESATIVADA;
                    throw new Exception("Erro ao obter lista de bloqueios! " + ex.Message);
                }

                // Each polling is started one after another, waiting for each start call to
                // return, and only then is Status set to active.
                if (pollings.Count > 0)
                {
                    foreach (Polling polling in pollings)
                    {                        
                        // Start calls run in list order, which is ascending id_bloq because of the
                        // query's ORDER BY.
                        System.Threading.Tasks.Task.Run(() => { polling.RunAsync(); }).Wait();
                    }
                    Status = STATUS_ATIVADA;
                }
                else
                {
                    Status = STATUS_DESATIVADA;
                    // This throw sits outside the try, so its message is not prefixed with the
                    // list-loading error text.
                    throw new Exception("Nenhum bloqueio foi selecionado!");
                }
            }
            return true;
        }

        /// <summary>
        /// Waits in one-second steps until every polling reports status 0, giving up after about 20
        /// seconds; Status then becomes off even if some polling is still running.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> DesativarComunicacaoAsync()
        {
            // Runs from activating, active or deactivating, so a call that follows a failed
            // shutdown tries again.
            if (Status != STATUS_DESATIVADA)
            {
                try
                {
                    Status = STATUS_DESATIVANDO;

                    bool emUso = true;
                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    while (emUso)
                    {
                        // The first check comes only after a one-second delay, so the call takes
                        // at least a second even when every polling is already off or the list is
                        // empty.
                        await System.Threading.Tasks.Task.Delay(1000);

                        emUso = false;
                        foreach (Polling polling in pollings)
                        {
                            if (!polling.Status.Equals(Polling.STATUS_DESATIVADO))
                            {
                                emUso = true;
                                break;
                            }
                        }
                        // The timeout is checked after each scan, so the loop ends on the first
                        // pass where more than 20 seconds have passed, about the 21st pass, even
                        // if pollings are still running.
                        if (sw.Elapsed.TotalSeconds > 20)
                        {
                            emUso = false;
                        }
                    }
                    sw.Stop();

                    // The list is not cleared here; each polling object stays until the next
                    // activation replaces it.
                    Status = STATUS_DESATIVADA;
                }
                catch
                {
                    // On failure Status stays at DESATIVANDO, so a later call will attempt the
                    // shutdown again.
                    Status = STATUS_DESATIVANDO;
                    throw new Exception("Erro ao desativar a comunicação!");
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one BloqStatus for each polling. Pending logs are fetched for every clock when
        /// idBloqPendentes is 0, otherwise only for that id. Any exception ends the loop and the
        /// entries built so far are returned.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<BloqStatus>> GetBloqsStatusAsync(int idBloqPendentes)
        {
            List<BloqStatus> lst = new List<BloqStatus>();
            try
            {
                foreach (Polling polling in pollings)
                {
                    BloqStatus bloq = new BloqStatus();
                    bloq.IdBloq = polling.MyBloq.IdBloq;
                    bloq.Descricao = polling.MyBloq.Descricao;
                    bloq.Ip = polling.MyBloq.Ip;
                    bloq.Status = polling.Status;
                    bloq.TipoEquip = polling.MyBloq.TipoEquip;
                    // AlertarQuedaComunicacao is asked once per polling on every status call, and
                    // its answer is copied into EnviarEmailQueda.
                    bloq.EnviarEmailQueda = polling.AlertarQuedaComunicacao();

                    // Ping codes: "E" while reactivating, "D" while deactivating, "1" or "0" from
                    // the ping result while active, and "_" in any other state.
                    String b = "_";
                    if (polling.Status == Polling.STATUS_REATIVAR)
                    {
                        b = "E";
                    }
                    else if (polling.Status == Polling.STATUS_DESATIVANDO)
                    {
                        b = "D";
                    }
                    else if(polling.Status == Polling.STATUS_ATIVADO)
                    {
                        b = (polling.Ping ? "1" : "0");
                    }
                    bloq.Ping = b;

                    // An UltTickRX of 0 means nothing has been received yet, so RecenteRX stays
                    // false; otherwise it is true when the last receive is under 5 seconds old.
                    bloq.RecenteRX = false;
                    if (polling.UltTickRX != 0)
                    {
                        bloq.RecenteRX = Polling.DifSegundos(polling.UltTickRX) < 5;
                    }

                    bloq.Funcionarios = polling.MyBloq.Funcionarios;
                    bloq.Digitais = polling.MyBloq.Digitais;
                    bloq.Firmware = polling.MyBloq.Firmware;
                    bloq.Bobina = polling.MyBloq.Bobina;
                    bloq.HorVerao = polling.MyBloq.HorVerao;
                    bloq.EmpCNPJ = polling.MyBloq.EmpCNPJ;
                    bloq.RepSerie = polling.MyBloq.RepSerie;
                    bloq.UltErro = "";
                    // An error is shown while it is under 5 minutes old, or at any age while the
                    // polling is not active. For example, an error from ten minutes ago still
                    // shows on a clock that is reactivating but is hidden on an active one.
                    if (polling.UltTickErro != 0)
                    {
                        if(Polling.DifMinutos(polling.UltTickErro) < 5 || polling.Status != Polling.STATUS_ATIVADO)
                        {
                            bloq.UltErro = polling.UltErro;
                        }
                    }

                    // The progress suffix is added only when UltTXMsg has text, so an idle polling
                    // reports its empty or null message as it is.
                    bloq.AcaoAtual = polling.UltTXMsg;
                    if(bloq.AcaoAtual != null && bloq.AcaoAtual.Length > 0)
                    {
                        // Percentage only when 0 < current ≤ total, which also rules out dividing
                        // by zero; e.g. step 3 of 8 shows " (37%)".
                        if(polling.TxPassoTot >= polling.TxPassoAtu && polling.TxPassoAtu > 0)
                        {
                            int per = (polling.TxPassoAtu*100)/polling.TxPassoTot;
                            bloq.AcaoAtual += " (" + per + "%)";
                        }
                    }

                    // Clocks outside the requested id keep LogsPendentes at the BloqStatus
                    // default, which limits Log queries to one clock when only that clock's logs
                    // are needed.
                    if (idBloqPendentes == 0 || idBloqPendentes == bloq.IdBloq)
                    {
                        bloq.LogsPendentes = await polling.MyLog.getPendentesAsync();
                    }

                    lst.Add(bloq);
                }
            }
            catch { }
            
            // lst may be partial, because an exception from any polling ends the loop without
            // discarding what was built.
            return await System.Threading.Tasks.Task.FromResult(lst);
        }
    }

    /// <summary>
    /// The names FrmMain compares Comunicacao.Status with; Status stays an int.
    /// </summary>
    static class comunStatusEnum
    {
        /// <summary>
        /// Only the off and active states have names here; activating and deactivating have none.
        /// </summary>
        public const int Desativada = Comunicacao.STATUS_DESATIVADA;
        public const int Ativa = Comunicacao.STATUS_ATIVADA;
    }
}
