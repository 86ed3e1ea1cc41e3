/*
 * Mutable snapshot of one device's runtime state: connection status, ping text, pending log lines,
 * counters read from the unit, and the last error and current action. It shares several member
 * names with Bloq but has no code linking the two. Like Bloq, it is only fields and pass-through
 * properties.
 */
using System.Collections.Generic;

namespace alvoFen
{
    class BloqStatus
    {
        private int idBloq;
        private int status;
        private int tipoEquip;
        private string descricao = "";
        private string ip = "";
        /// <summary>
        /// Starts as "D" rather than empty until a value is assigned.
        /// </summary>
        private string ping = "D";
        private bool recenteRX;
        /// <summary>
        /// Each instance gets its own empty list. The setter can replace it, including with null.
        /// </summary>
        private List<string> logsPendentes = new List<string>();
        private int funcionarios;
        private int digitais;
        private string firmware = "";
        private string horVerao = "";
        private int bobina;
        private string ultErro = "";
        private string acaoAtual = "";
        /// <summary>
        /// Defaults to false.
        /// </summary>
        private bool enviarEmailQueda;
        
        /// <summary>
        /// Strings start empty, as in Bloq.
        /// </summary>
        private string empCNPJ = "";
        private string repSerie = "";

        public int IdBloq { get => idBloq; set => idBloq = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        public string Ip { get => ip; set => ip = value; }
        public int Status { get => status; set => status = value; }
        public List<string> LogsPendentes { get => logsPendentes; set => logsPendentes = value; }
        public string Ping { get => ping; set => ping = value; }
        public int TipoEquip { get => tipoEquip; set => tipoEquip = value; }
        public bool RecenteRX { get => recenteRX; set => recenteRX = value; }
        public int Funcionarios { get => funcionarios; set => funcionarios = value; }
        public int Digitais { get => digitais; set => digitais = value; }
        public string Firmware { get => firmware; set => firmware = value; }
        public string HorVerao { get => horVerao; set => horVerao = value; }
        public string UltErro { get => ultErro; set => ultErro = value; }
        public string AcaoAtual { get => acaoAtual; set => acaoAtual = value; }
        public bool EnviarEmailQueda { get => enviarEmailQueda; set => enviarEmailQueda = value; }
        public string EmpCNPJ { get => empCNPJ; set => empCNPJ = value; }
        public string RepSerie { get => repSerie; set => repSerie = value; }
        public int Bobina { get => bobina; set => bobina = value; }
    }
}
