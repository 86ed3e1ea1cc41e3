/*
 * Records clock punches (type "3" records) from a time clock into a SQL Server database and keeps
 * the matching summary rows current. IniciarAFDAsync must run first: it creates or reuses a tbAFD
 * header/trailer row and a tbRAFD import row, and loads both into the instance fields. Each
 * SetAFDR3Async call then inserts one punch through the INSERE_MOVPTO procedure, widens the cached
 * period, rewrites the tbAFD row, pushes the counters through SetRAFD and stores the NSR in tbBloq
 * via SetUltNSRAsync. All of this runs through shared mutable fields, and nothing in the class
 * synchronises access to them.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.NetworkInformation;



namespace alvoFen {
    /// <summary>
    /// One instance serves one clock, identified by repIdBloq in tbBloq and by repSerie and repCNPJ
    /// in the AFD tables; ids and counters persist across calls, so punches accumulate into the
    /// same tbAFD/tbRAFD pair.
    /// </summary>
    class AFD {
        // AFD record types, as the tenth character of a record.
        public const string AFD_R2_TROCA_REL = "2";
        /// <summary>
        /// Within this class AFD_R3 is the constant referenced, as field r302 of each punch;
        /// SetAFDR3Async runs long.Parse on it when building the checksum, so it must stay numeric.
        /// </summary>
        public const string AFD_R3 = "3";
        public const string AFD_R4_AJU_REL = "4";
        public const string AFD_R5_SERV_TECNICO = "5";
        public const string AFD_R6_LOGS = "6";

        /// <summary>
        /// Key of the clock row in tbBloq, used by the NSR methods and passed first to
        /// INSERE_MOVPTO.
        /// </summary>
        private int repIdBloq;
        private int repIdEmpresa;
        private int repIdModelo;
        //
        private string repCNPJ = "00000000000000";
        /// <summary>
        /// Kept 17 characters long by the constructor; SetAFDR3Async runs long.Parse on it and on
        /// repCNPJ, so both must be all digits.
        /// </summary>
        private string repSerie = "00000000000000000";
        /// <summary>
        /// Last NSR stored in tbBloq, formatted to 9 characters by GetUltNSRAsync and
        /// SetUltNSRAsync; ReposicionarPonteiroAsync assigns it through the property as the query
        /// returns it.
        /// </summary>
        private string repBcoNsr = "000000000";
        public string RepBcoNsr { get { return repBcoNsr; } set { repBcoNsr = value; } }
        //
        //Dados AFD Servidor
        private long idAFD = 0;
        /// <summary>
        /// Ids of the current tbAFD and tbRAFD rows; zero means no pair yet and makes
        /// IniciarAFDAsync create one.
        /// </summary>
        private long idRAFD = 0;
        /// <summary>
        /// linhaAFD counts calls to SetAFDR3Async and is written into each alert row; it and the
        /// two counters below restart at zero only when a new pair is created.
        /// </summary>
        private long linhaAFD = 0;
        private long contaMCAFD = 0;
        private long contaNovasAFD = 0;
        /// <summary>
        /// Time the current pair was created; IniciarAFDAsync starts a new pair once this is more
        /// than 12 hours away from now in either direction.
        /// </summary>
        private DateTime ultDtAFD;
        /// <summary>
        /// Earliest and latest record time (perini/perfim, from dtData) and punch time
        /// (marcini/marcfim, from dtMarc) seen so far, kept as a running minimum and maximum by
        /// SetAFDR3Async.
        /// </summary>
        private DateTime periniAFD;
        private DateTime perfimAFD;
        private DateTime marciniAFD;
        private DateTime marcfimAFD;
        private DateTime dataAFD;
        //
        private string afd01AFD = "";
        /// <summary>
        /// The afdNN and trNN fields mirror the tbAFD columns of the same names; they are loaded
        /// trimmed and written back padded to the widths set in SetAFDR3Async.
        /// </summary>
        private string afd02AFD = "";
        private string afd03AFD = "";
        private string afd04AFD = "";
        private string afd05AFD = "";
        private string afd06AFD = "";
        private string afd07AFD = "";
        private string afd08AFD = "";
        private string afd09AFD = "";
        private string afd10AFD = "";
        private string afd11AFD = "";
        //
        private string tr01AFD = "";
        private string tr02AFD = "";
        private string tr03AFD = "";
        private string tr04AFD = "";
        private string tr05AFD = "";
        private string tr06AFD = "";
        //
        //Dados RAFD Servidor
        private string arquivoRAFD = "";
        /// <summary>
        /// Cached tbRAFD columns; SetRAFD writes all of them back in one UPDATE.
        /// </summary>
        private int regsR2RAFD = 0;
        private int regsR3RAFD = 0;
        private int regsR4RAFD = 0;
        private int regsR5RAFD = 0;
        /// <summary>
        /// Set once any punch comes back with id_pass 0; within this class only the reload from
        /// tbRAFD can clear it. Also copied into every alert row.
        /// </summary>
        private Boolean faltaCadRAFD = false;
        private int importadoRAFD = 0;
        private string layoutRAFD = "";
        //

        public AFD(int repIdBloq, int repIdModelo, int repIdEmpresa, string repCNPJ, string repSerie) {
            this.repIdModelo = repIdModelo;
            this.repIdBloq = repIdBloq;
            this.repIdEmpresa = repIdEmpresa;
            this.repCNPJ = Util.FmtZeros(repCNPJ, 14);
            this.repSerie = Util.FmtZeros(repSerie, 17);

        }

        /// <summary>
        /// Loads ult_nsr for this clock; a null result becomes nine zeros and the value is then
        /// formatted to 9 characters. Returns true whenever it completes; query errors are not
        /// caught here.
        /// </summary>
        public async Task<Boolean> GetUltNSRAsync() {
            String sql = "SELECT ult_nsr FROM tbBloq WHERE id_bloq = " + this.repIdBloq;
            this.repBcoNsr = await Banco.SQLGetStrAsync(sql);
            if (repBcoNsr == null) {
                repBcoNsr = "000000000";
            }
            repBcoNsr = Util.FmtZeros(repBcoNsr, 9);
            return true;
        }

        /// <summary>
        /// Formats NSR to 9 characters and updates the field before the UPDATE, so the field
        /// changes even when the UPDATE fails and false is returned. The statement runs
        /// synchronously on conn despite the Task return.
        /// </summary>
        public async Task<Boolean> SetUltNSRAsync(MyConnection conn, string NSR) {
            Boolean result = true;

            repBcoNsr = Util.FmtZeros(NSR, 9);
            string sql;
            try {
                sql = "UPDATE tbBloq SET ult_nsr='" + repBcoNsr.Replace("'", "''") + "' WHERE id_bloq = " + this.repIdBloq;
                conn.SQLExecute(sql);
            }
            catch {
                result = false;
            }
            return await Task.FromResult(result);
        }

        /// <summary>
        /// Moves the NSR pointer back to just before a day: strData is read as dd/MM/yyyy, and the
        /// highest r301 among this clock's R3 rows with marc before that day's midnight becomes the
        /// new ult_nsr. With no such row the pointer becomes nine zeros. Any exception returns
        /// false.
        /// </summary>
        public async Task<Boolean> ReposicionarPonteiroAsync(String strData) {
            try {
                //Pegar NSR
                String nsr = await Banco.SQLGetStrAsync("SELECT max(r301) as NSR FROM tbAFDR3 WHERE rep ='" + this.repSerie + "' AND marc < '" + Util.ToDateTime(strData, "dd/MM/yyyy").ToString("yyyy-MM-dd") + "'");
                if (nsr == null || nsr.Length == 0) {
                    nsr = "000000000";
                }
                this.RepBcoNsr = nsr;

                //Atualizar NSR
                await Banco.SQLExecuteAsync("UPDATE tbBloq SET ult_nsr='" + RepBcoNsr.ToString().Replace("'", "''") + "' WHERE id_bloq = " + this.repIdBloq);
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Appends one tbAFDLog row; INFO is trimmed and cut to 255 characters, while TIPO and ACAO
        /// go in unquoted, so they must be numeric text. Every error is swallowed and the result is
        /// always true.
        /// </summary>
        public async Task<Boolean> SetAFDLogAsync(MyConnection conn, DateTime dtMarc, string NSR, string TIPO, string ACAO, string INFO) {
            Boolean result = true;

            string sql;
            try {
                INFO = INFO.Trim();
                if (INFO.Length > 255) {
                    INFO = INFO.Substring(0, 255);
                }
                sql = "INSERT INTO tbAFDLog (rep, nsr, data, tipo, acao, info) VALUES ('" + this.repSerie + "', '" + (NSR ?? "").Replace("'", "''") + "', '" + dtMarc.ToString("MM/dd/yyyy HH:mm:ss") + "', " + TIPO + ", " + ACAO + ",'" + INFO.Replace("'", "''") + "')";
                conn.SQLExecute(sql, false);
            }
            catch {

            }
            return await Task.FromResult(result);
        }

        /// <summary>
        /// Appends a tbRAFD_Alerta row for the current pair with the current linhaAFD and
        /// faltaCadRAFD; single quotes become backticks and the text is cut to 500 characters.
        /// Returns false on any error. Needs idRAFD from IniciarAFDAsync.
        /// </summary>
        public Boolean SetAlertaRAFD(MyConnection conn, int tipoAlerta, string alerta) {
            Boolean result = true;
            try {
                alerta = alerta.Trim().Replace("'", "`");
                if (alerta.Length > 500) {
                    alerta = alerta.Substring(0, 500);
                }

                string sql;
                sql = "INSERT INTO tbRAFD_Alerta (id_rafd, data, linha, tipo_alerta, falta_cad, alerta) ";
                // With Banco.IniFusoLocal the alert carries ultDtAFD, the client-side time the
                // pair was created; otherwise it takes the server clock through getdate().
                if (Banco.IniFusoLocal) {
                    string sdt = "'" + this.ultDtAFD.ToString("MM/dd/yyyy HH:mm:ss") + "'";
                    sql = sql + " VALUES(" + this.idRAFD + ", " + sdt + ",";
                }
                else {
                    sql = sql + " VALUES(" + this.idRAFD + ", getdate(),";
                }
                sql = sql + this.linhaAFD + "," + tipoAlerta + ",";
                if (this.faltaCadRAFD) {
                    sql = sql + "1,";
                }
                else {
                    sql = sql + "0,";
                }
                sql = sql + " '" + alerta + "')";
                conn.SQLExecute(sql);

            }
            catch {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Overwrites the tbRAFD row idRAFD with every cached field and returns false on error.
        /// SetAFDR3Async calls it after each punch and ignores the result.
        /// </summary>
        public Boolean SetRAFD(MyConnection conn) {
            Boolean result = true;
            try {

                string sql;
                sql = "UPDATE tbRAFD SET data ='" + this.dataAFD.ToString("MM/dd/yyyy HH:mm:ss") + "', arquivo = '" + this.arquivoRAFD + "', cnpj = '" + this.repCNPJ + "', rep = '" + this.repSerie + "', id_empresa =" + this.repIdEmpresa + ",";
                sql = sql + " marcini = '" + this.marciniAFD.ToString("MM/dd/yyyy HH:mm:ss") + "',";
                sql = sql + " marcfim = '" + this.marcfimAFD.ToString("MM/dd/yyyy HH:mm:ss") + "',";
                sql = sql + " regs_r2 = " + this.regsR2RAFD + ", regs_r3 = " + this.regsR3RAFD + ", regs_r4 = " + this.regsR4RAFD + ", regs_r5 = " + this.regsR5RAFD + ", falta_cad = " + (this.faltaCadRAFD ? "1" : "0") + ", importado = " + this.importadoRAFD + ", layout = '" + this.layoutRAFD + "' WHERE id_rafd=" + this.idRAFD;
                conn.SQLExecute(sql);

            }
            catch {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Precondition for SetAFDR3Async and SetAlertaRAFD. Throws if either id is still zero
        /// after the create step, and reloads both rows on every call so the fields match the
        /// database.
        /// </summary>
        public async Task<Boolean> IniciarAFDAsync(MyConnection conn) {
            string sql;
            MyDataTable dt;

            // A new pair is needed when no ids exist or the pair is over 12 hours old, measured
            // from its creation, not from the last punch. Example: a pair created at 08:00 and a
            // call at 20:30 are 12.5 hours apart, so a fresh pair starts.
            if (Util.IsNull(this.ultDtAFD) || this.idAFD == 0 || this.idRAFD == 0 || Math.Abs((DateTime.Now - this.ultDtAFD).TotalHours) > 12) {
                //Iniciar novo AFD
                this.ultDtAFD = DateTime.Now;
                string sdt = "'" + this.ultDtAFD.ToString("MM/dd/yyyy HH:mm:ss") + "'";

                //tbAFD
                sql = "INSERT INTO tbAFD (id_afd, perini, perfim, marcini, marcfim, data, afd04, afd07, afd01, afd02, afd03, afd05, afd06, afd08, afd09, afd10, afd11, tr01, tr02, tr03, tr04, tr05, tr06, cksum)";
                if (Banco.IniFusoLocal) {
                    sql = sql + "SELECT ISNULL(MAX(b.id_afd),0)+1, '00:00:00', '00:00:00', '00:00:00', '00:00:00', " + sdt + ",";
                }
                else {
                    sql = sql + "SELECT ISNULL(MAX(b.id_afd),0)+1, '00:00:00', '00:00:00', '00:00:00', '00:00:00', getdate(),";
                }
                sql = sql + " '" + this.repCNPJ + "', '" + this.repSerie + "',";
                sql = sql + "'', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '' ";
                sql = sql + " FROM tbAFD b";
                conn.SQLExecute(sql);

                // The new id is read back as the highest id for this CNPJ and serial, not returned
                // by the INSERT itself.
                sql = "SELECT max(id_afd) AS id FROM tbAFD";
                sql = sql + " WHERE afd04='" + this.repCNPJ + "' AND afd07='" + this.repSerie + "'";
                dt = await conn.SQLSelectAsync(sql);
                this.idAFD = dt.Get64Int("id");
                // The counters restart only here; faltaCadRAFD and the other RAFD fields come from
                // the reload below.
                this.linhaAFD = 0;
                this.contaMCAFD = 0;
                this.contaNovasAFD = 0;
                this.regsR3RAFD = 0;

                //tbRAFD
                sql = "INSERT INTO tbRAFD (id_rafd, data, arquivo, cnpj, rep, id_empresa, id_afd, marcini, marcfim, regs_r2, regs_r3, regs_r4, regs_r5, falta_cad, importado)";
                if (Banco.IniFusoLocal) {
                    sql = sql + "SELECT ISNULL(MAX(b.id_rafd),0)+1," + sdt + ", '',";
                }
                else {
                    sql = sql + "SELECT ISNULL(MAX(b.id_rafd),0)+1,getdate(), '',";
                }
                sql = sql + " '" + this.repCNPJ + "', '" + this.repSerie + "',";
                sql = sql + this.repIdEmpresa + "," + this.idAFD + ",";
                sql = sql + "'00:00:00', '00:00:00', 0,0,0,0,0,0 FROM tbRAFD b";
                conn.SQLExecute(sql);

                sql = "SELECT max(id_rafd) AS id FROM tbRAFD";
                sql = sql + " WHERE cnpj='" + this.repCNPJ + "' AND rep='" + this.repSerie + "'";
                dt = await conn.SQLSelectAsync(sql);
                this.idRAFD = dt.Get64Int("id");

                // Marks the start of the new pair with an alert of type 0 at linhaAFD 0.
                this.SetAlertaRAFD(conn, 0, "Início do processo.");
            }


            if (this.idAFD == 0) {
                throw (new Exception("idAFD não criado!"));
            }

            if (this.idRAFD == 0) {
                throw (new Exception("idRAFD não criado!"));
            }

            //tbAFD
            sql = "SELECT TOP 1 * FROM tbAFD WHERE id_afd = " + this.idAFD;
            dt = await conn.SQLSelectAsync(sql);
            this.periniAFD = dt.GetDateTime("perini");
            this.perfimAFD = dt.GetDateTime("perfim");
            this.marciniAFD = dt.GetDateTime("marcini");
            this.marcfimAFD = dt.GetDateTime("marcfim");
            this.dataAFD = dt.GetDateTime("data");
            this.afd01AFD = dt.GetStr("afd01").Trim();
            this.afd02AFD = dt.GetStr("afd02").Trim();
            this.afd03AFD = dt.GetStr("afd03").Trim();
            this.afd04AFD = dt.GetStr("afd04").Trim();
            this.afd05AFD = dt.GetStr("afd05").Trim();
            this.afd06AFD = dt.GetStr("afd06").Trim();
            this.afd07AFD = dt.GetStr("afd07").Trim();
            this.afd08AFD = dt.GetStr("afd08").Trim();
            this.afd09AFD = dt.GetStr("afd09").Trim();
            this.afd10AFD = dt.GetStr("afd10").Trim();
            this.afd11AFD = dt.GetStr("afd11").Trim();
            this.tr01AFD = dt.GetStr("tr01").Trim();
            this.tr02AFD = dt.GetStr("tr02").Trim();
            this.tr03AFD = dt.GetStr("tr03").Trim();
            this.tr04AFD = dt.GetStr("tr04").Trim();
            this.tr05AFD = dt.GetStr("tr05").Trim();
            this.tr06AFD = dt.GetStr("tr06").Trim();

            //tbRAFD
            sql = "SELECT * FROM tbRAFD WHERE id_rafd = " + this.idRAFD;
            dt = await conn.SQLSelectAsync(sql);
            this.arquivoRAFD = dt.GetStr("arquivo").Trim();
            this.regsR2RAFD = dt.GetInt("regs_r2");
            this.regsR3RAFD = dt.GetInt("regs_r3");
            this.regsR4RAFD = dt.GetInt("regs_r4");
            this.regsR5RAFD = dt.GetInt("regs_r5");
            this.faltaCadRAFD = dt.GetBool("falta_cad");
            this.importadoRAFD = dt.GetInt("importado");
            this.layoutRAFD = dt.GetStr("layout").Trim();

            return true;
        }

        /// <summary>
        /// Compresses a string into a shorter hex string; SetAFDR3Async applies it twice in a row
        /// for the punch checksum. Each character adds a position weight to a bucket: digits to
        /// 0-9, A to E to 10-14, anything else to 15; weights run 2, 3 … 10, 1 and repeat every ten
        /// positions. The sixteen bucket totals are joined in order when the digit buckets sum to
        /// an odd number, in reverse when even. That string is read in steps of 7, each 6-character
        /// slice parsed as decimal and written as hex, so every seventh character is dropped.
        /// </summary>
        private string ContaHex(String texto) {
            long[] soma = new long[16]; //0123456789ABCDEF
            long peso = 0;
            for (int i = 0; i < texto.Length; i++) {
                // Example: "1A" gives bucket 1 = 2 and bucket 10 = 3; the digit sum 2 is even, so
                // the totals reverse to "0000030000000020", whose slices "000003", "000000" and
                // "20" yield "3", "0" and "14", result "3014".
                peso = (i + 1) % 10 + 1;
                string vet = texto.Substring(i, 1);
                if ("0123456789".Contains(vet)) {
                    soma[Int32.Parse(vet)] += peso;
                } else if (vet == "A") {
                    soma[10] += peso;
                } else if (vet == "B") {
                    soma[11] += peso;
                } else if (vet == "C") {
                    soma[12] += peso;
                } else if (vet == "D") {
                    soma[13] += peso;
                } else if (vet == "E") {
                    soma[14] += peso;
                } else {
                    soma[15] += peso;
                }
            }

            peso = soma[0] + soma[1] + soma[2] + soma[3] + soma[4] + soma[5] + soma[6] + soma[7] + soma[8] + soma[9];
            bool impar = (peso % 2 != 0);
            texto = "";
            for (int i = 0; i < 16; i++) {
                if (impar) {
                    texto = texto + soma[i].ToString().Trim();
                } else {
                    texto = soma[i].ToString().Trim() + texto;
                }
            }

            string result = "";
            string s;
            for (int i = 0; i < texto.Length; i = i + 7) {
                if (i < texto.Length) {
                    s = Int32.Parse((texto + "      ").Substring(i, 6).Trim()).ToString("X").Trim();
                    result = result + s;
                }
            }
            return result;
        }

        /// <summary>
        /// Stores one punch: dtData is the record time, dtMarc the punch time, and NSR and PIS are
        /// formatted to 9 and 12 characters. passo records the last step reached so the error log
        /// names it. Returns false on any exception, after logging it and writing a type 3 alert;
        /// failures reported by SetRAFD or SetUltNSRAsync do not change the result. Requires
        /// IniciarAFDAsync to have run.
        /// </summary>
        public async Task<Boolean> SetAFDR3Async(MyConnection conn, Log myLog, DateTime dtData, DateTime dtMarc, string NSR, string PIS) {
            Boolean result = true;
            Exception er = null;
            MyDataTable dt = null;
            String sql;
            string r301;
            int passo = 1;
            try {
                // These counters advance before anything can fail, so they also count punches that
                // end in error.
                this.linhaAFD++;
                this.contaMCAFD++;
                passo = 2;
                r301 = Util.FmtZeros(NSR, 9);
                string r302 = AFD_R3;
                string r303 = dtMarc.ToString("ddMMyyyy");
                string r304 = dtMarc.ToString("HHmm");
                string r305 = Util.FmtZeros(PIS, 12);
                passo = 3;
                string cksum;
                long nValue;
                cksum = "";
                // The checksum source is the decimal text of the pair id, CNPJ, company id,
                // serial, punch time as yyyyMMddHHmmss and the five record fields, with leading
                // zeros dropped by the long round trip. A non-numeric CNPJ, serial, NSR or PIS
                // makes long.Parse throw at step 3.
                cksum = cksum + this.idAFD.ToString( ).Trim();
                nValue = long.Parse(this.repCNPJ);
                cksum = cksum + nValue.ToString().Trim();
                cksum = cksum + this.repIdEmpresa.ToString().Trim();
                nValue = long.Parse(this.repSerie);
                cksum = cksum + nValue.ToString().Trim();
                cksum = cksum + dtMarc.ToString("yyyyMMddHHmmss");
                nValue = long.Parse(r301);
                cksum = cksum + nValue.ToString().Trim();
                nValue = long.Parse(r302);
                cksum = cksum + nValue.ToString().Trim();
                nValue = long.Parse(r303);
                cksum = cksum + nValue.ToString().Trim();
                nValue = long.Parse(r304);
                cksum = cksum + nValue.ToString().Trim();
                nValue = long.Parse(r305);
                cksum = cksum + nValue.ToString().Trim();
                // Spaces and minus signs are removed; a minus can only come from a negative id.
                cksum = cksum.Replace(" ", string.Empty);
                cksum = cksum.Replace("-", string.Empty);
                cksum = cksum.ToUpper();
                string cksumHex = "";
                char[] chars = cksum.ToCharArray();
                // Each character becomes its character code in hex, so the digit '7' becomes "37"
                // and the string doubles in length before going through ContaHex twice.
                foreach (char c1 in chars) {
                    //Get the integral value of the character.
                    int n = c1;
                    //Convert the number to Hex value (Base:16) and assigns it to new variable.
                    string hValue = n.ToString("X").Trim();
                    cksumHex += hValue;
                }
                cksumHex = this.ContaHex(this.ContaHex(cksumHex)).Trim();
  
                // Kept within 255 characters before being passed to the procedure.
                if (cksumHex.Length > 255) {
                    cksumHex = cksumHex.Substring(0, 255);
                }
                cksum = cksumHex;

                passo = 4;
                // INSERE_MOVPTO takes its arguments by position, so their order must match its
                // parameter list; model MODELO_MD0705 is sent as MODELO_MDREP.
                sql = "EXEC INSERE_MOVPTO " + this.repIdBloq;
                sql = sql + ", " + this.idAFD;
                if (this.repIdModelo.Equals(Bloq.MODELO_MD0705)) {
                    sql = sql + ", " + Bloq.MODELO_MDREP;
                } else {
                    sql = sql + ", " + this.repIdModelo;
                }
                sql = sql + ", '" + this.repSerie + "'";
                sql = sql + ", '" + this.repCNPJ + "'";
                sql = sql + ", " + this.repIdEmpresa;
                sql = sql + ", '" + dtMarc.ToString("MM/dd/yyyy HH:mm:ss") + "'";
                sql = sql + ", '" + dtData.ToString("MM/dd/yyyy HH:mm:ss") + "'";
                sql = sql + ", '" + r301 + "'";
                sql = sql + ", '" + r302 + "'";
                sql = sql + ", '" + r303 + "'";
                sql = sql + ", '" + r304 + "'";
                sql = sql + ", '" + r305 + "'";
                sql = sql + ", '" + cksum + "'";
                // A failed call is retried once after three seconds; a second failure goes to the
                // outer catch.
                try {
                    dt = await conn.SQLSelectAsync(sql);
                }
                catch {
                    await Task.Delay(3000);
                    dt = await conn.SQLSelectAsync(sql);
                }
                // The procedure must return a row; marc_nova counts toward contaNovasAFD and an
                // id_pass of 0 sets faltaCadRAFD.
                if (!dt.Read()) {
                    throw (new Exception("Não gravou R3!"));
                }
                passo = 5;
                if (dt.GetBool("marc_nova")) {
                    this.contaNovasAFD++;
                }
                passo = 6;
                if (dt.Get64Int("id_pass") == 0) {
                    this.faltaCadRAFD = true;
                }
                passo = 7;
                await myLog.LogAFDAsync(this.repSerie, r301, r305, dtMarc);
                passo = 8;
                // The first punch in a pair finds perini still holding the sentinel from the
                // '00:00:00' placeholder and seeds all four bounds; later punches only widen them.
                if (this.periniAFD.ToString("dd/MM/yyyy HH:mm:ss").Equals("01/01/1900 00:00:00")) {
                    this.periniAFD = dtData;
                    this.perfimAFD = dtData;
                    this.marciniAFD = dtMarc;
                    this.marcfimAFD = dtMarc;
                }
                else {
                    if (DateTime.Compare(this.periniAFD, dtData) > 0) {
                        this.periniAFD = dtData;
                    }
                    if (DateTime.Compare(this.perfimAFD, dtData) < 0) {
                        this.perfimAFD = dtData;
                    }
                    if (DateTime.Compare(this.marciniAFD, dtMarc) > 0) {
                        this.marciniAFD = dtMarc;
                    }
                    if (DateTime.Compare(this.marcfimAFD, dtMarc) < 0) {
                        this.marcfimAFD = dtMarc;
                    }
                }
                passo = 9;
                // afd08 and afd09 take the record period as ddMMyyyy, and tr03 the count of new
                // punches as 9 digits.
                this.afd08AFD = this.periniAFD.ToString("ddMMyyyy");
                this.afd09AFD = this.perfimAFD.ToString("ddMMyyyy");
                this.tr03AFD = Util.FmtZeros(this.contaNovasAFD.ToString(), 9);
                passo = 10;
                // PadLeft and PadRight only lengthen, so a value longer than its width is written
                // whole; the cksum column of tbAFD is set to empty on every punch.
                sql = "UPDATE tbAFD SET perini ='" + this.periniAFD.ToString("MM/dd/yyyy HH:mm:ss") + "', perfim = '" + this.perfimAFD.ToString("MM/dd/yyyy HH:mm:ss") + "',";
                sql = sql + " marcini = '" + this.marciniAFD.ToString("MM/dd/yyyy HH:mm:ss") + "',";
                sql = sql + " marcfim = '" + this.marcfimAFD.ToString("MM/dd/yyyy HH:mm:ss") + "',";
                sql = sql + " data = '" + this.dataAFD.ToString("MM/dd/yyyy HH:mm:ss") + "'";
                sql = sql + ", afd01 = '" + this.afd01AFD.PadLeft(9, '0');
                sql = sql + "', afd02 = '" + this.afd02AFD.PadLeft(1, '0');
                sql = sql + "', afd03 = '" + this.afd03AFD.PadLeft(1, '0');
                sql = sql + "', afd04 = '" + this.afd04AFD.PadLeft(14, '0');
                sql = sql + "', afd05 = '" + this.afd05AFD.PadLeft(12, '0');
                sql = sql + "', afd06 = '" + this.afd06AFD.PadRight(150, ' ');
                sql = sql + "', afd07 = '" + this.afd07AFD.PadLeft(17, '0');
                sql = sql + "', afd08 = '" + this.afd08AFD.PadLeft(8, '0');
                sql = sql + "', afd09 = '" + this.afd09AFD.PadLeft(8, '0');
                sql = sql + "', afd10 = '" + this.afd10AFD.PadLeft(8, '0');
                sql = sql + "', afd11 = '" + this.afd11AFD.PadLeft(4, '0');
                sql = sql + "', tr01 = '" + this.tr01AFD.PadLeft(9, '0');
                sql = sql + "', tr02 = '" + this.tr02AFD.PadLeft(9, '0');
                sql = sql + "', tr03 = '" + this.tr03AFD.PadLeft(9, '0');
                sql = sql + "', tr04 = '" + this.tr04AFD.PadLeft(9, '0');
                sql = sql + "', tr05 = '" + this.tr05AFD.PadLeft(9, '0');
                sql = sql + "', tr06 = '" + this.tr06AFD.PadLeft(1, '0');
                sql = sql + "', cksum = ''";
                sql = sql + " WHERE id_afd=" + this.idAFD;
                conn.SQLExecute(sql);

                passo = 11;
                // importado becomes 1 once any punch is stored in the pair.
                this.regsR3RAFD++;
                this.importadoRAFD = 1;

                passo = 12;
                SetRAFD(conn);
                passo = 13;
                // The NSR goes to tbBloq last, after the punch and both summary writes have been
                // attempted.
                await SetUltNSRAsync(conn, r301);
            }
            catch (Exception ex) {
                er = ex;
            }
            if (er != null) {
                result = false;
                await myLog.LogErroAsync("SetAFDR3(" + passo.ToString() + ") " + er.Message);
                SetAlertaRAFD(conn, 3, er.Message);
            }
            return result;
        }



        /// <summary>
        /// Builds a DateTime from AFD text: data as ddMMyyyy, hora as HHmm with optional ss. A hora
        /// shorter than 4 characters after trimming gives midnight. A month of 13 or more, an hour
        /// of 24 or more, a minute of 60 or more, or any value the parse or the DateTime
        /// constructor rejects, such as day 0 or a non-number, gives today at midnight instead.
        /// data must have at least 8 characters, since the Substring calls run outside the try.
        /// </summary>
        public static DateTime AfdDataHora(string data, string hora) {
            DateTime resultado = DateTime.Now.Date;

            string dia = data.Substring(0, 2).PadLeft(2, '0');
            string mes = data.Substring(2, 2).PadLeft(2, '0');
            string ano = data.Substring(4, 4).PadLeft(4, '0');
            string h; 
            string min;
            string sec = "00";
            if (hora.Trim().Length >= 4) {
                h = hora.Substring(0, 2).PadLeft(2, '0');
                min = hora.Substring(2, 2).PadLeft(2, '0');
                if (hora.Trim().Length >= 6) {
                    sec = hora.Substring(4, 2).PadLeft(2, '0');
                }
            }
            else {
                h = "00";
                min = "00";
            }
            try {
                // Example: hora "0930" gives 09:30:00 and "093015" gives 09:30:15; hora "2530"
                // fails the hour check and the result is today's date at 00:00.
                if (Int32.Parse(mes) < 13 && Int32.Parse(h) < 24 && Int32.Parse(min) < 60) {
                    resultado = new DateTime(int.Parse(ano), int.Parse(mes), int.Parse(dia), int.Parse(h), int.Parse(min), int.Parse(sec));
                }
            }
            catch {

            }
            return resultado;
        }


            

    }
}
