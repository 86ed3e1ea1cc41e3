// Stand-in for the clock maker's SDK class Controlid.RepCid and the clock behind it: only the
// members PollingControlID calls. Each clock's memory is a text file named after the address
// connected to (<ip>.rep) in the folder given by the REPCID_DIR environment variable (default:
// the current folder). Conectar fails when no such file exists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Controlid
{
    public class RepCid
    {
        public enum ErrosRep { Ok = 0, ServerErro = 1, ServerLogErro = 2, StatusInvalido = 3, ErroNaoEspecificado = 4 }

        static readonly object trava = new object();
        string arquivo;
        Queue<string> filaAFD = new Queue<string>();
        Queue<string[]> filaUsuarios = new Queue<string[]>();
        Queue<string> filaTemplates = new Queue<string>();

        // One line per value: key=value. "user" lines are
        // pis|nome|codigo|senha|barras|rfid|privilegios|cracha|template;template...; "afd" lines are AFD records.
        class Memoria
        {
            public Dictionary<string, string> Val = new Dictionary<string, string>();
            public List<string[]> Usuarios = new List<string[]>();
            public List<string> AFD = new List<string>();
            public string this[string k] { get { string v; return Val.TryGetValue(k, out v) ? v : ""; } set { Val[k] = value; } }
            public string[] Usuario(long pis) { return Usuarios.FirstOrDefault(u => long.Parse(u[0]) == pis); }
        }

        Memoria Ler()
        {
            var m = new Memoria();
            foreach (var l in File.ReadAllLines(arquivo))
            {
                int p = l.IndexOf('=');
                if (p <= 0) continue;
                string k = l.Substring(0, p), v = l.Substring(p + 1);
                if (k == "user") { var u = v.Split('|'); Array.Resize(ref u, 9); for (int i = 0; i < 9; i++) u[i] = u[i] ?? ""; m.Usuarios.Add(u); }
                else if (k == "afd") m.AFD.Add(v);
                else m[k] = v;
            }
            return m;
        }

        void Gravar(Memoria m)
        {
            var l = m.Val.Select(kv => kv.Key + "=" + kv.Value).ToList();
            l.AddRange(m.Usuarios.Select(u => "user=" + string.Join("|", u)));
            l.AddRange(m.AFD.Select(a => "afd=" + a));
            File.WriteAllLines(arquivo, l);
        }

        bool Ler(Func<Memoria, bool> f)
        {
            if (arquivo == null) return false;
            lock (trava) { try { return f(Ler()); } catch { return false; } }
        }

        bool Alterar(Func<Memoria, bool> f)
        {
            if (arquivo == null) return false;
            lock (trava)
            {
                try { var m = Ler(); if (!f(m)) return false; Gravar(m); return true; }
                catch { return false; }
            }
        }

        /// <summary>
        /// The port and password are ignored here, so any value connects as long as the file
        /// exists; the SDK's Conectar uses them to open the connection to the clock.
        /// </summary>
        public ErrosRep Conectar(string ip, int porta, int senha)
        {
            string dir = Environment.GetEnvironmentVariable("REPCID_DIR");
            string a = Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, ip + ".rep");
            if (!File.Exists(a)) return ErrosRep.ServerErro;
            arquivo = a;
            return ErrosRep.Ok;
        }

        public ErrosRep iDClass_Conectar(string ip, string usuario, string senha)
        {
            return Conectar(ip, 0, 0);
        }

        public void Desconectar() { arquivo = null; }

        public bool GetModeloVersao(out string modelo)
        {
            string s = "";
            bool r = Ler(m => { s = m["modelo"]; return true; });
            modelo = s;
            return r;
        }

        static uint Dia(string d)
        {
            DateTime dt;
            if (!DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return 0;
            return (uint)(dt - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        static uint UltNSR(Memoria m)
        {
            uint n = 0;
            foreach (var a in m.AFD) { uint x; if (a.Length >= 9 && uint.TryParse(a.Substring(0, 9), out x) && x > n) n = x; }
            return n;
        }

        public bool LerInfo(out string numeroREP, out uint datIniHVerao, out uint datFimHVerao, out uint datIniAVST,
            out uint datFimAVST, out uint qtdeRelogioAjustado, out uint nsrAtual)
        {
            string s = ""; uint ini = 0, fim = 0, nsr = 0;
            bool r = Ler(m =>
            {
                s = m["serial"];
                var h = m["hverao"].Split('|');
                if (h.Length == 2) { ini = Dia(h[0]); fim = Dia(h[1]); }
                nsr = UltNSR(m);
                return true;
            });
            // The AVST start and end dates and the count of clock adjustments are always 0 here,
            // while the SDK reads these values from the clock.
            numeroREP = s; datIniHVerao = ini; datFimHVerao = fim; datIniAVST = 0; datFimAVST = 0; qtdeRelogioAjustado = 0; nsrAtual = nsr;
            return r;
        }

        public bool LerConfigHVerao(out int anoInicial, out int mesInicial, out int diaInicial, out int anoFinal, out int mesFinal, out int diaFinal)
        {
            DateTime i = new DateTime(), f = new DateTime();
            bool r = Ler(m =>
            {
                var h = m["hverao"].Split('|');
                if (h.Length == 2)
                {
                    i = DateTime.ParseExact(h[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    f = DateTime.ParseExact(h[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                return true;
            });
            bool tem = i.Year > 1;
            anoInicial = tem ? i.Year : 0; mesInicial = tem ? i.Month : 0; diaInicial = tem ? i.Day : 0;
            anoFinal = tem ? f.Year : 0; mesFinal = tem ? f.Month : 0; diaFinal = tem ? f.Day : 0;
            return r;
        }

        public bool GravarConfigHVerao(int anoInicial, int mesInicial, int diaInicial, int anoFinal, int mesFinal, int diaFinal, out bool ok)
        {
            ok = Alterar(m =>
            {
                m["hverao"] = new DateTime(anoInicial, mesInicial, diaInicial).ToString("yyyy-MM-dd") + "|" + new DateTime(anoFinal, mesFinal, diaFinal).ToString("yyyy-MM-dd");
                return true;
            });
            return ok;
        }

        // The clock keeps its own time as an offset in seconds from the host's.
        public bool GravarDataHora(DateTime dataHora)
        {
            return Alterar(m => { m["offset"] = ((long)(dataHora - DateTime.Now).TotalSeconds).ToString(); return true; });
        }

        bool LerEmp(out string doc, out int tipo, out string cei, out string razao, out string endereco, out string cpf)
        {
            string[] e = null;
            bool r = Ler(m => { e = (m["empregador"] + "|||||").Split('|'); return true; });
            if (e == null) e = "|||||".Split('|');
            int t; int.TryParse(e[0], out t);
            tipo = t; doc = e[1]; cei = e[2]; razao = e[3]; endereco = e[4]; cpf = e[5];
            return r;
        }

        public bool LerEmpregador(out string documento, out int tipoDocumento, out string cei, out string razaoSocial, out string endereco)
        {
            string cpf;
            return LerEmp(out documento, out tipoDocumento, out cei, out razaoSocial, out endereco, out cpf);
        }

        public bool iDClass_LerEmpregador(out string documento, out int tipoDocumento, out string cei, out string razaoSocial, out string endereco, out string cpf)
        {
            return LerEmp(out documento, out tipoDocumento, out cei, out razaoSocial, out endereco, out cpf);
        }

        public bool GravarEmpregador(string documento, int tipoDocumento, string cei, string razaoSocial, string endereco, out bool ok)
        {
            ok = Alterar(m =>
            {
                string cpf = (m["empregador"] + "|||||").Split('|')[5];
                m["empregador"] = string.Join("|", tipoDocumento.ToString(), documento, cei, razaoSocial, endereco, cpf);
                return true;
            });
            return ok;
        }

        public bool CarregarUsuarios(bool comTemplates, out int qtde)
        {
            filaUsuarios.Clear();
            bool r = Ler(m => { foreach (var u in m.Usuarios) filaUsuarios.Enqueue(u); return true; });
            qtde = filaUsuarios.Count;
            return r;
        }

        static string[] Templates(string[] u)
        {
            return u[8].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool LerUsuario(out long pis, out string nome, out int codigo, out string senha, out string barras, out int rfid, out int privilegios, out int ndig)
        {
            long cracha, lrfid; string[] t;
            bool r = iDClass_LerUsuario(out pis, out nome, out cracha, out codigo, out senha, out barras, out lrfid, out privilegios, out t);
            rfid = (int)lrfid; ndig = t == null ? 0 : t.Length;
            return r;
        }

        public bool iDClass_LerUsuario(out long pis, out string nome, out long cracha, out int codigo, out string senha, out string barras,
            out long rfid, out int privilegios, out string[] templates)
        {
            pis = 0; nome = ""; cracha = 0; codigo = 0; senha = ""; barras = ""; rfid = 0; privilegios = 0; templates = null;
            if (arquivo == null || filaUsuarios.Count == 0) return false;
            var u = filaUsuarios.Dequeue();
            pis = long.Parse(u[0]); nome = u[1]; int.TryParse(u[2], out codigo); senha = u[3]; barras = u[4];
            long.TryParse(u[5], out rfid); int.TryParse(u[6], out privilegios); long.TryParse(u[7], out cracha);
            templates = Templates(u);
            return true;
        }

        bool GravarUsr(long pis, string nome, long cracha, int codigo, string senha, string barras, long rfid, int privilegios, string[] templates)
        {
            return Alterar(m =>
            {
                var u = m.Usuario(pis);
                if (u == null) { u = new string[9]; u[8] = ""; m.Usuarios.Add(u); }
                u[0] = pis.ToString(); u[1] = nome; u[2] = codigo.ToString(); u[3] = senha; u[4] = barras;
                u[5] = rfid.ToString(); u[6] = privilegios.ToString(); u[7] = cracha.ToString();
                if (templates != null) u[8] = string.Join(";", templates);
                return true;
            });
        }

        public bool GravarUsuario(long pis, string nome, int codigo, string senha, string barras, int rfid, int privilegios, out bool ok)
        {
            ok = GravarUsr(pis, nome, 0, codigo, senha, barras, rfid, privilegios, null);
            return ok;
        }

        public bool iDClass_GravarUsuario(long pis, string nome, long cracha, int codigo, string senha, string barras, long rfid,
            int privilegios, string[] templates, out bool ok)
        {
            ok = GravarUsr(pis, nome, cracha, codigo, senha, barras, rfid, privilegios, templates ?? new string[0]);
            return ok;
        }

        public bool RemoverUsuario(long pis, out bool ok)
        {
            ok = Alterar(m => m.Usuarios.RemoveAll(u => long.Parse(u[0]) == pis) > 0);
            return ok;
        }

        public bool ApagarAdmins(out bool ok)
        {
            ok = Alterar(m => { m.Usuarios.RemoveAll(u => u[6] != "" && u[6] != "0"); return true; });
            return ok;
        }

        public bool CarregarTemplatesUsuario(long pis, out int qtde)
        {
            filaTemplates.Clear();
            bool r = Ler(m => { var u = m.Usuario(pis); if (u == null) return false; foreach (var t in Templates(u)) filaTemplates.Enqueue(t); return true; });
            qtde = filaTemplates.Count;
            return r;
        }

        public bool LerTemplateStr(out string template)
        {
            template = "";
            if (arquivo == null || filaTemplates.Count == 0) return false;
            template = filaTemplates.Dequeue();
            return true;
        }

        public bool ApagarTemplatesUsuario(long pis, out bool ok)
        {
            ok = Alterar(m => { var u = m.Usuario(pis); if (u == null) return false; u[8] = ""; return true; });
            return ok;
        }

        public bool GravarTemplateUsuarioStr(long pis, string template, out bool ok)
        {
            ok = Alterar(m =>
            {
                var u = m.Usuario(pis);
                if (u == null || string.IsNullOrEmpty(template)) return false;
                u[8] = u[8].Length == 0 ? template : u[8] + ";" + template;
                return true;
            });
            return ok;
        }

        public bool BuscarAFD(int nsr)
        {
            filaAFD.Clear();
            return Ler(m =>
            {
                foreach (var a in m.AFD) { int x; if (a.Length >= 9 && int.TryParse(a.Substring(0, 9), out x) && x >= nsr) filaAFD.Enqueue(a); }
                return true;
            });
        }

        public bool LerAFD(out string dados)
        {
            dados = "";
            if (arquivo == null || filaAFD.Count == 0) return false;
            dados = filaAFD.Dequeue();
            return true;
        }
    }
}
