/*
 * Holds one person record with pass id, CPF, PIS, type, collaborator id, name and two fingerprint
 * flags, loads it from tbPass/tbFunc and writes fingerprint data back. Both Pesquisar overloads
 * first reset state with Limpar, then build a SQL string and fill the fields through the Banco
 * getters after a successful SelectSQL. They then probe tbDigitais for the two template slots.
 * GravarPIS and Gravar read idPass, cpf, idColab, nome and tipoPass as left by an earlier search,
 * so a search must come first. Gravar writes CPF-keyed backups only for usable CPFs of type "F",
 * and calls GravarDigitais for idPass in every case.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace evdeTix
{
    class Pessoa
    {
        private int idPass;
        private string cpf;
        private string tipoPass;
        private int idColab;
        private string nome;
        private string pis;
        /// <summary>
        /// Index 0 and 1 record whether a format 5 row with ordem 1 or ordem 2 was found in
        /// tbDigitais; the accessors throw IndexOutOfRangeException for any other index.
        /// </summary>
        private bool[] temDigi = new bool[2];
        /// <summary>
        /// Calling Limpar sets tipoPass to "F" and idPass to 0, but cpf, nome and pis stay null
        /// until set, and Gravar and GravarPIS call Trim or Length on them.
        /// </summary>
        public Pessoa()
        {
            Limpar();
        }

        public int getIdPass()
        {
            return this.idPass;
        }
        public void setIdPass(int idPass)
        {
            this.idPass = idPass;
        }
        public string getCpf() { 
            return this.cpf; 
        }
        public void setCpf(String cpf)
        {            
            // Only digits are kept, so "123.456.789-09" is stored as "12345678909"; a null
            // argument becomes "" through the catch in SoNumeros.
            this.cpf = SoNumeros(cpf);
        }
        /// <summary>
        /// The "N" fallback applies only when setTipoPass stored null; Limpar itself sets "F".
        /// </summary>
        public String getTipoPass() {
            if (this.tipoPass == null)
            {
                this.tipoPass = "N";
            }
            return this.tipoPass;
        }
        public void setTipoPass(String tipoPass) { 
            this.tipoPass = tipoPass;
        }
        public int getIdColab() { 
            return this.idColab; 
        }
        public void setIdColab(int idColab) {
            this.idColab = idColab;
        }
        public String getNome() { 
            return this.nome; 
        }
        public void setNome(String nome) {
            this.nome = nome;
        }
        public string getPis()
        {
            return this.pis; 
        }

        public void setPis(String pis)
        {
            this.pis = SoNumeros(pis);
        }
        /// <summary>
        /// digi must be 0 or 1.
        /// </summary>
        public bool getTemDigi(int digi)
        {
            return this.temDigi[digi];
        }
        public void setTemDigi(int digi, bool temDigi)
        {
            this.temDigi[digi] = temDigi;
        }



        /// <summary>
        /// Only idPass, tipoPass and the two flags are reset; cpf, idColab, nome and pis keep
        /// earlier values. After a failed search, nome and pis may therefore still hold the
        /// previous person's data.
        /// </summary>
        public void Limpar()
        {
            this.idPass = 0;
            this.tipoPass = "F";
            this.temDigi[0] = false;
            this.temDigi[1] = false;
        }


        /// <summary>
        /// Removes every non-digit character; any exception, such as from a null argument, yields
        /// an empty string instead of propagating.
        /// </summary>
        public String SoNumeros(String toNormalize)
        {
            try
            {
                Regex rx = new Regex("[^\\d]");
                return rx.Replace(toNormalize, "");
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Returns false when neither a CPF with digits nor a positive collaborator id is given, or
        /// when no active pass matches. Returns true after loading the matched row and both
        /// fingerprint flags.
        /// </summary>
        public bool Pesquisar(string cpfPesquisa, string idColabPesquisa)
        {
            this.Limpar();
            setCpf(cpfPesquisa);
            // idColab is zeroed before parsing so an empty or non-numeric argument, whose parse
            // exception is swallowed, leaves 0 instead of the previous value.
            setIdColab(0);
            try
            {
                setIdColab(int.Parse(idColabPesquisa));
            }
            catch
            {
            }
            // Without either filter the query would match every active pass, so the search is
            // refused.
            if ((cpf.Length == 0) && (this.idColab <= 0))
            {
                return false;
            }

            string sSQL = "SELECT p.id_pass, p.nome, p.id_colab, p.tipo, f.doc_cpf, f.doc_pis FROM tbPass p LEFT JOIN tbFunc f on p.id_pass = f.id_pass WHERE isnull(p.inativo,0)=0";
            if (cpf.Length > 0)
            {
                // Both sides are compared as 12 characters left-padded with zeros, so input
                // "12345678909" becomes "012345678909" and matches a stored CPF with or without
                // leading zeros.
                sSQL += " AND RIGHT('000000000000' + LTRIM(f.doc_cpf),12)='"+this.cpf.PadLeft(12,'0')+"'";
            }
            if (idColab > 0)
            {
                sSQL += " AND p.id_colab=" + idColab;
            }
            // When several rows match, descending order puts rows with a PIS ahead of those where
            // the LEFT JOIN found no tbFunc row and doc_pis is NULL.
            sSQL += " ORDER BY f.doc_pis DESC";


            if (!Banco.SelectSQL(sSQL))
            {
                return false;
            }
            this.setIdPass(Banco.getInt("id_pass"));
            this.setCpf(Banco.getString("doc_cpf"));
            this.setTipoPass(Banco.getString("tipo"));
            this.setIdColab(Banco.getInt("id_colab"));
            this.setNome(Banco.getString("nome"));
            this.setPis(Banco.getString("doc_pis"));
            // Padding and then comparing with twelve zeros turns an empty or all-zero PIS into "".
            // A real one is kept at 12 digits, e.g. "1234567890" becomes "001234567890".
            this.pis = this.pis.PadLeft(12, '0');
            if (this.pis.Equals("000000000000"))
            {
                this.pis = "";
            }

            // Each probe only tests whether a matching row exists, and the SelectSQL result is
            // stored directly as the flag.
            sSQL = "SELECT id_pass FROM tbDigitais WHERE id_pass=" + this.idPass + " AND formato = 5 AND ordem = 1";
            this.setTemDigi(0, Banco.SelectSQL(sSQL));
            sSQL = "SELECT * FROM tbDigitais WHERE id_pass=" + this.idPass + " AND formato = 5 AND ordem = 2";
            this.setTemDigi(1, Banco.SelectSQL(sSQL));
            return true;
        }
        /// <summary>
        /// Same load as the CPF search but by pass id and without the inativo filter, so inactive
        /// passes are found too; id 0 returns false after Limpar has already cleared the flags.
        /// </summary>
        public bool Pesquisar(int idPassPesquisar)
        {
            this.Limpar();
            if (idPassPesquisar == 0)
            {
                return false;
            }

            string sSQL = "SELECT p.id_pass, p.nome, p.id_colab, p.tipo, f.doc_cpf, f.doc_pis FROM tbPass p LEFT JOIN tbFunc f on p.id_pass = f.id_pass " +
                "WHERE p.id_pass=" + idPassPesquisar;
            sSQL += " ORDER BY f.doc_pis DESC";


            if (!Banco.SelectSQL(sSQL))
            {
                return false;
            }
            this.setIdPass(Banco.getInt("id_pass"));
            this.setCpf(Banco.getString("doc_cpf"));
            this.setTipoPass(Banco.getString("tipo"));
            this.setIdColab(Banco.getInt("id_colab"));
            this.setNome(Banco.getString("nome"));
            this.setPis(Banco.getString("doc_pis"));
            this.pis = this.pis.PadLeft(12, '0');
            if (this.pis.Equals("000000000000"))
            {
                this.pis = "";
            }

            sSQL = "SELECT id_pass FROM tbDigitais WHERE id_pass=" + this.idPass + " AND formato = 5 AND ordem = 1";
            this.setTemDigi(0, Banco.SelectSQL(sSQL));
            sSQL = "SELECT * FROM tbDigitais WHERE id_pass=" + this.idPass + " AND formato = 5 AND ordem = 2";
            this.setTemDigi(1, Banco.SelectSQL(sSQL));
            return true;
        }

        /// <summary>
        /// Returns false for inputs of 4 characters or fewer and for any value that pads to twelve
        /// identical digits. Of the rest, only values whose padded first digit is '0' get a
        /// check-digit test; all others are accepted.
        /// </summary>
        private static Boolean ValidarPIS(string pisRef)
        {
            string pis = pisRef;
            if (pis.Length > 4)
            {
                pis = pis.PadLeft(12, '0');
                if ((!pis.Equals("000000000000")) && (!pis.Equals("111111111111")) && (!pis.Equals("222222222222")) && (!pis.Equals("333333333333"))
                        && (!pis.Equals("444444444444")) && (!pis.Equals("555555555555")) && (!pis.Equals("666666666666")) && (!pis.Equals("777777777777"))
                        && (!pis.Equals("888888888888")) && (!pis.Equals("999999999999")))
                {
                    if (pis[0] == '0')
                    {
                        // The weights apply to padded positions 1 to 10. Example: "12345678919"
                        // pads to "012345678919", and digits 1..9,1 give
                        // 3+4+27+32+35+36+35+32+27+2 = 233. Then 233 % 11 = 2 and 11 - 2 = 9, and
                        // the string ends with "9", so it passes.
                        int[] multiplicador = { 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
                        int soma = 0, resto, dig;
                        for (int i = 1; i < 11; i++)
                        {
                            soma += int.Parse(pis[i].ToString()) * multiplicador[i - 1];
                        }
                        resto = soma % 11;
                        // A remainder of 0 or 1 maps to 0, and 2..10 map to 9..1, so the check
                        // digit is always a single character.
                        if (resto < 2)
                        {
                            resto = 0;
                        }
                        else
                        {
                            resto = 11 - resto;
                        }
                        dig = resto;
                        return pis.EndsWith(dig.ToString());
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when the PIS fails ValidarPIS and 1 when another active pass already holds it.
        /// Returns 2 after updating tbFunc for the current idPass.
        /// </summary>
        public int GravarPIS(String pisGravar)
        {
            this.setPis(pisGravar);
            if (ValidarPIS(this.getPis()))
            {
                // Padding here makes the duplicate query and the stored value use the same
                // 12-digit form as the padded column expression.
                pis = pis.PadLeft(12, '0');
                String sSQL = "SELECT p.id_pass, p.nome, p.id_colab, f.doc_cpf, f.doc_pis FROM tbPass p INNER JOIN tbFunc f on p.id_pass = f.id_pass WHERE isnull(p.inativo,0)=0";
                sSQL += " AND RIGHT('000000000000' + LTRIM(f.doc_pis),12) = '"+pis +"'";
                sSQL += " AND p.id_pass <> " + this.idPass;
                // Passes with the same CPF or the same collaborator id as this person are
                // excluded, so only a pass that differs in both counts as a conflict.
                if (cpf.Length > 0)
                {
                    sSQL += " AND RIGHT('000000000000' + LTRIM(f.doc_cpf),12) <> '" + cpf.PadLeft(12, '0') + "'";
                }
                if (idColab > 0)
                {
                    sSQL += " AND p.id_colab <> " + idColab;
                }
                if (Banco.SelectSQL(sSQL))
                {
                    return 1;
                }
                Banco.ComandoSQL("UPDATE tbFunc SET doc_pis = '" + pis +"' WHERE id_pass = " + this.idPass);
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Writes both fingerprint images as one hex text line to IniCaminhoFoto plus a folder
        /// chosen by pass type plus "\&lt;idPass&gt;.bin". Type "F" and any unlisted type use
        /// FOTOFUNC. Every exception, for example from a missing folder, is swallowed.
        /// </summary>
        private void GravarArqDigi(int refIdPass, string refTipoPass, int finger1, byte[] bmpDedo1, int finger2, byte[] bmpDedo2)
        {
            try
            {
                String modo = "FOTOFUNC";
                if (refTipoPass == "T")
                {
                    modo = "FOTOTERC";
                }
                else if (refTipoPass == "A")
                {
                    modo = "FOTOALUN";
                }
                else if (refTipoPass == "C")
                {
                    modo = "FOTOCOND";
                }
                else if (refTipoPass == "I")
                {
                    modo = "FOTOPACI";
                }
                else if (refTipoPass == "P")
                {
                    modo = "FOTOPAIS";
                }
                else if (refTipoPass == "S")
                {
                    modo = "FOTOSOCI";
                }
                else if (refTipoPass == "V")
                {
                    modo = "FOTOVISI";
                }

                String arqName = Banco.IniCaminhoFoto + modo + "\\" + refIdPass + ".bin";
                StringBuilder txtBmp = new StringBuilder();
                // The line holds the finger code in hex, then image 1's length as 6 hex digits and
                // its bytes as two hex digits each. After that come the pass id as 10 hex digits
                // and the same finger, length and bytes block for image 2. PadLeft(1) adds
                // nothing, so codes above 15 take two characters.
                txtBmp.Append(finger1.ToString("x").PadLeft(1, '0'));
                txtBmp.Append(bmpDedo1.Length.ToString("x").PadLeft(6, '0'));
                for (int i = 0; i < bmpDedo1.Length; i++)
                {
                    byte realByte = bmpDedo1[i];
                    // Each byte is written plus one modulo 256, so 0x00 becomes "01", 0x41 becomes
                    // "42" and 0xFF wraps to "00".
                    if (realByte == 0xff)
                    {
                        realByte = 0;
                    }
                    else
                    {
                        realByte++;
                    }
                    String hexByte = realByte.ToString("x");
                    if (hexByte.Length == 1)
                    {
                        hexByte = "0" + hexByte;
                    }
                    txtBmp.Append(hexByte);
                }
                // e.g. pass id 1234 is written as "00000004d2".
                String sIdPass = refIdPass.ToString("x").PadLeft(10, '0');
                txtBmp.Append(sIdPass);

                txtBmp.Append(finger2.ToString("x"));
                txtBmp.Append(bmpDedo2.Length.ToString("x").PadLeft(6, '0'));
                for (int i = 0; i < bmpDedo2.Length; i++)
                {
                    byte realByte = bmpDedo2[i];
                    if (realByte == 0xff)
                    {
                        realByte = 0;
                    }
                    else
                    {
                        realByte++;
                    }
                    String hexByte = realByte.ToString("x");
                    if (hexByte.Length == 1)
                    {
                        hexByte = "0" + hexByte;
                    }
                    txtBmp.Append(hexByte);
                }

                // append is false, so any earlier file for this pass is overwritten.
                System.IO.StreamWriter file =
                    new System.IO.StreamWriter(arqName,false);
                file.WriteLine(txtBmp);
                file.Close();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Writes the image file, then upserts both templates as format 5 rows with ordem 1 and 2
        /// for refIdPass. Finally it queues the pass in tbIncDigi for every tbBloq row with
        /// id_modelo 21 or 22.
        /// </summary>
        private void GravarDigitais(int refIdPass, string refTipoPass, string template1, int nivel1, int finger1, string template2, int nivel2, int finger2, byte[] bmpDedo1, byte[] bmpDedo2)
        {
            GravarArqDigi(refIdPass, refTipoPass, finger1, bmpDedo1, finger2, bmpDedo2);
            String dig1 = template1;
            String digEx1 = "";
            // Templates over 2500 characters are split between digital and digital_ex, e.g. 3100
            // characters give 2500 and 600; shorter ones leave digital_ex empty.
            if (dig1.Length > 2500)
            {
                //split
                digEx1 = dig1.Substring(2500, dig1.Length - 2500);
                dig1 = dig1.Substring(0, 2500);
            }
            
            // Quotes are doubled only after splitting, so the 2500 limit counts raw template
            // characters and each value stays inside its SQL literal.
            dig1 = dig1.Replace("'", "''");
            digEx1 = digEx1.Replace("'", "''");
            String sSQL = "INSERT INTO tbDigitais (id_pass, formato, ordem, qualidade, digital, digital_ex, dedo) VALUES (" + refIdPass + ", 5, 1,"+nivel1+",'" + dig1 + "','" + digEx1 + "'," + finger1 +")";
            // If the INSERT throws, it is retried once with errors ignored, and then the ordem 1
            // row is updated with the same values. An exception from that UPDATE reaches the
            // caller.
            try
            {
                Banco.ComandoSQL(sSQL);
            }
            catch
            {
                try
                {
                    Banco.ComandoSQL(sSQL);
                }
                catch
                {
                }
                sSQL = "UPDATE tbDigitais SET digital ='" + dig1 + "', digital_ex ='" + digEx1 + "', qualidade=" + nivel1 +", dedo=" + finger1 + " WHERE id_pass = " + refIdPass + " AND formato=5 AND ordem=1";
                Banco.ComandoSQL(sSQL);
            }

            String dig2 = template2;
            String digEx2 = "";
            if (dig2.Length > 2500)
            {
                //split
                digEx2 = dig2.Substring(2500, dig2.Length - 2500);
                dig2 = dig2.Substring(0, 2500);
            }
            
            dig2 = dig2.Replace("'", "''");
            digEx2 = digEx2.Replace("'", "''");
            sSQL = "INSERT INTO tbDigitais (id_pass, formato, ordem, qualidade, digital, digital_ex, dedo) VALUES (" + refIdPass + ", 5, 2," + nivel2 + ",'" + dig2 + "','" + digEx2 + "'," + finger2 + ")";
            try
            {
                Banco.ComandoSQL(sSQL);
            }
            catch
            {
                try
                {
                    Banco.ComandoSQL(sSQL);
                }
                catch
                {
                }
                sSQL = "UPDATE tbDigitais SET digital ='" + dig2 + "', digital_ex ='" + digEx2 + "', qualidade=" + nivel2 + ", dedo=" + finger2 + " WHERE id_pass = " + refIdPass + " AND formato=5 AND ordem=2";
                Banco.ComandoSQL(sSQL);
            }
            //registrar inclusão nos leitores AC com RC
            try
            {
                // NOT EXISTS skips pass and block pairs already queued, so saving the same pass
                // again adds no duplicates.
                sSQL = "INSERT INTO tbIncDigi (id_pass, id_bloq) SELECT "+refIdPass+", id_bloq FROM tbBloq WHERE id_modelo IN (21, 22) AND NOT EXISTS(select d.id_pass from tbIncDigi d where d.id_pass=" + refIdPass + " AND d.id_bloq=tbBloq.id_bloq)";
                Banco.ComandoSQL(sSQL);
            }
            catch
            {
                try
                {
                    Banco.ComandoSQL(sSQL);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Needs cpf, nome, idPass and tipoPass set by an earlier search. cpf must hold only digits
        /// and at most 19 of them, because it is parsed with Int64.Parse after padding.
        /// </summary>
        public void Gravar(String template1, int nivel1, int finger1, String template2, int nivel2, int finger2, byte[] bmpDedo1, byte[] bmpDedo2)
        {
            // The CPF counts as usable only when its 12-digit padded form is not all zeros, all
            // nines or all ones, contains no "1234567" and exceeds 100000. For example, "99" pads
            // to "000000000099" and fails the last test.
            Boolean cpfOk = false;
            String cpfTeste = cpf.Trim();
            cpfTeste = cpfTeste.PadLeft(12, '0');
            if (!cpfTeste.Equals("000000000000"))
            {
                if (!cpfTeste.Equals("999999999999"))
                {
                    if (!cpfTeste.Equals("111111111111"))
                    {
                        if (!cpfTeste.Contains("1234567"))
                        {
                            if (Int64.Parse(cpfTeste) > 100000)
                            {
                                cpfOk = true;
                            }
                        }
                    }
                }
            }

            String sSQL;
            if (cpfOk)
            {
                // Backup rows in tbBkpBmp and tbBkpDigi are keyed by the padded CPF and ordem and
                // use the same insert, retry, then update pattern as GravarDigitais.
                if (tipoPass == "F")
                {
                    // The image is sent as the @BMP parameter of the ComandoSQL overload that
                    // takes bytes; width and height are fixed at 240 and 400.
                    sSQL = "INSERT INTO tbBkpBmp (doc_cpf, ordem, bmp, width, height, data, id_pass) VALUES ('" + cpfTeste + "', 1, @BMP , " + 240 + ", " + 400 + ", GETDATE(), " + idPass + ")";
                    try
                    {
                        Banco.ComandoSQL(sSQL, bmpDedo1);
                    }
                    catch
                    {
                        try
                        {
                            Banco.ComandoSQL(sSQL, bmpDedo1);
                        }
                        catch
                        {
                        }
                        sSQL = "UPDATE tbBkpBmp SET bmp = @BMP , width=" + 240 + ", height=" + 400 + ", data=GETDATE(), id_pass=" + idPass + " WHERE doc_cpf = '" + cpfTeste + "' AND ordem=1";
                        Banco.ComandoSQL(sSQL, bmpDedo1);
                    }
                }
                if (tipoPass == "F")
                {
                    sSQL = "INSERT INTO tbBkpBmp (doc_cpf, ordem, bmp, width, height, data, id_pass) VALUES ('" + cpfTeste + "', 2, @BMP , " + 240 + ", " + 400 + ", GETDATE(), " + idPass + ")";
                    try
                    {
                        Banco.ComandoSQL(sSQL, bmpDedo2);
                    }
                    catch
                    {
                        try
                        {
                            Banco.ComandoSQL(sSQL, bmpDedo2);
                        }
                        catch
                        {
                        }
                        sSQL = "UPDATE tbBkpBmp SET bmp = @BMP , width=" + 240 + ", height=" + 400 + ", data=GETDATE(), id_pass=" + idPass + " WHERE doc_cpf = '" + cpfTeste + "' AND ordem=2";
                        Banco.ComandoSQL(sSQL, bmpDedo2);
                    }
                }
                if (tipoPass == "F")
                {
                    String dig1 = template1;
                    String digEx1 = "";
                    if (dig1.Length > 2500)
                    {
                        //split
                        digEx1 = dig1.Substring(2500, dig1.Length - 2500);
                        dig1 = dig1.Substring(0, 2500);
                    }
                    dig1 = dig1.Replace("'", "''");
                    digEx1 = digEx1.Replace("'", "''");
                    sSQL = "INSERT INTO tbBkpDigi (doc_cpf, formato, ordem, digital, digital_ex, id_pass, data, qualidade, dedo) VALUES ('" + cpfTeste + "', 5, 1,'" + dig1 + "','" + digEx1 + "'," + idPass + ", GETDATE(), " + nivel1 + ", " + finger1 + ")";
                    try
                    {
                        Banco.ComandoSQL(sSQL);
                    }
                    catch
                    {
                        try
                        {
                            Banco.ComandoSQL(sSQL);
                        }
                        catch
                        {
                        }
                        sSQL = "UPDATE tbBkpDigi SET digital ='" + dig1 + "', digital_ex ='" + digEx1 + "',qualidade=" + nivel1 + ", dedo=" + finger1 + ", data=GETDATE(), id_pass = " + idPass + " WHERE doc_cpf = '" + cpfTeste + "' AND formato=5 AND ordem=1";
                        Banco.ComandoSQL(sSQL);
                    }
                }

                if (tipoPass == "F")
                {
                    String dig2 = template2;
                    String digEx2 = "";
                    if (dig2.Length > 2500)
                    {
                        //split
                        digEx2 = dig2.Substring(2500, dig2.Length - 2500);
                        dig2 = dig2.Substring(0, 2500);
                    }
                    dig2 = dig2.Replace("'", "''");
                    digEx2 = digEx2.Replace("'", "''");
                    sSQL = "INSERT INTO tbBkpDigi (doc_cpf, formato, ordem, digital, digital_ex, id_pass, data, qualidade, dedo) VALUES ('" + cpfTeste + "', 5, 2,'" + dig2 + "','" + digEx2 + "'," + idPass + ", GETDATE(), " + nivel2 + ", " + finger2 + ")";
                    try
                    {
                        Banco.ComandoSQL(sSQL);
                    }
                    catch
                    {
                        try
                        {
                            Banco.ComandoSQL(sSQL);
                        }
                        catch
                        {
                        }
                        sSQL = "UPDATE tbBkpDigi SET digital ='" + dig2 + "', digital_ex ='" + digEx2 + "', qualidade=" + nivel2 + ", dedo=" + finger2 + ", data=GETDATE(), id_pass = " + idPass + " WHERE doc_cpf = '" + cpfTeste + "' AND formato=5 AND ordem=2";
                        Banco.ComandoSQL(sSQL);
                    }
                }
            }
            
            // Runs whatever cpfOk and the type are, so every pass gets its tbDigitais rows, image
            // file and reader queue entries.
            GravarDigitais(idPass, tipoPass, template1, nivel1, finger1, template2, nivel2, finger2, bmpDedo1, bmpDedo2);

            if (cpfOk)
            {
                if (tipoPass == "F")
                {
                    // A second pass is searched only for names over 10 characters. It must have
                    // the same padded CPF and the same first 7 name characters in upper case, e.g.
                    // "MARIA SILVA" matches "Maria Souza".
                    if (nome.Length > 10)
                    {
                        int idPassSec = 0;
                        String sPartName = nome.Substring(0, 7).ToUpper().Replace("'", "''");
                        sSQL = "SELECT p.id_pass, p.nome FROM tbPass p INNER JOIN tbFunc f on p.id_pass = f.id_pass " +
                            " WHERE p.id_pass <>" + idPass + " AND RIGHT('000000000000' + LTRIM(f.doc_cpf),12)='" + cpfTeste + "' AND UPPER(LEFT(p.nome,7)) = '" + sPartName + "'";
                        if (Banco.SelectSQL(sSQL))
                        {
                            idPassSec = Banco.getInt("id_pass");
                        }
                        // idPassSec stays 0 when nothing matches, and then no copy is written.
                        if (idPassSec > 0)
                        {
                            GravarDigitais(idPassSec, tipoPass, template1, nivel1, finger1, template2, nivel2, finger2, bmpDedo1, bmpDedo2);
                        }
                    }
                }
            }

        }
    }
}
