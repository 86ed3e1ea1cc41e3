/*
 * Mutable record for one device, holding its connection settings (model, address, port, equipment
 * type, program, host), the employer data tied to it, and the latest readings from the unit
 * (counts, firmware, paper roll state). It has no logic; every member is a plain field with a
 * pass-through property, so callers fill and read it directly. The public constants give named
 * integer codes in three prefixed groups, TIPOEQUIP, BOBINA and MODELO. String fields start as
 * empty strings, so a fresh instance never returns null, but the setters do not guard, so
 * assigning null is kept as is.
 */
namespace alvoFen
{
    class Bloq
    {
        /// <summary>
        /// Codes grouped under the TIPOEQUIP prefix, numbered 0 to 3 with no gaps.
        /// </summary>
        public const int TIPOEQUIP_RELOGIO = 0;
        public const int TIPOEQUIP_PORTA = 1;
        public const int TIPOEQUIP_CANCELA = 2;
        public const int TIPOEQUIP_CATRACA = 3;

        /// <summary>
        /// Codes grouped under the BOBINA prefix, 0 to 3; the int field bobina also starts at 0,
        /// the value of BOBINA_SEMINFO.
        /// </summary>
        public const int BOBINA_SEMINFO = 0;
        public const int BOBINA_OK = 1;
        public const int BOBINA_POUCOPAPEL = 2;
        public const int BOBINA_SEMPAPEL = 3;

        /// <summary>
        /// Codes under the MODELO prefix are scattered values (7, 22, 24, 28, 30, 33), not a
        /// 0-based sequence, so they cannot be used as array indexes.
        /// </summary>
        public const int MODELO_MDREP = 7;
        public const int MODELO_CIDREP = 22;
        public const int MODELO_MD0705 = 24;
        public const int MODELO_MDEVO = 28;
        public const int MODELO_MDECO = 30;
        public const int MODELO_MD0706 = 33;

        /// <summary>
        /// Numeric ids start at 0 until assigned.
        /// </summary>
        private int idBloq;
        private int idGBloq;
        private int idModelo;
        private int idModbio;
        private string descricao = "";
        private string ip = "";
        private int porta;
        private int tipoEquip;
        /// <summary>
        /// Comunicacao fills Program from the program column; PollingControlID takes a numeric
        /// value other than 2 as the iDX model, anything else as iDAccess.
        /// </summary>
        private string program = "";
        private string host = "";

        /// <summary>
        /// Employer fields; all are strings except idEmpresa.
        /// </summary>
        private int idEmpresa;
        private string empCNPJ = "";
        private string empCEI = "";
        private string empRazao = "";
        private string empEndereco = "";
        private string empCidade = "";
        private string empUF = "";

        /// <summary>
        /// Values read from the unit itself; funcionarios, digitais and bobina are ints, the others
        /// strings defaulting to "".
        /// </summary>
        private string repSerie = "";
        private string repCPF = "";
        private int funcionarios;
        private int digitais;
        private string firmware = "";
        private string horVerao = "";
        private string barrasPadrao = "";
        private string proxPadrao = "";
        private int bobina;

        /// <summary>
        /// Defaults to false.
        /// </summary>
        private bool usarProvisorios;

        public int IdBloq { get => idBloq; set => idBloq = value; }
        public int IdModelo { get => idModelo; set => idModelo = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        public string Ip { get => ip; set => ip = value; }
        public int Porta { get => porta; set => porta = value; }
        public int TipoEquip { get => tipoEquip; set => tipoEquip = value; }
        public int IdGBloq { get => idGBloq; set => idGBloq = value; }
        public string Program { get => program; set => program = value; }
        public string Host { get => host; set => host = value; }
        public int IdEmpresa { get => idEmpresa; set => idEmpresa = value; }
        public string EmpCNPJ { get => empCNPJ; set => empCNPJ = value; }
        public string EmpCEI { get => empCEI; set => empCEI = value; }
        public string EmpRazao { get => empRazao; set => empRazao = value; }
        public string EmpEndereco { get => empEndereco; set => empEndereco = value; }
        public string EmpCidade { get => empCidade; set => empCidade = value; }
        public string EmpUF { get => empUF; set => empUF = value; }
        public string RepSerie { get => repSerie; set => repSerie = value; }
        public string RepCPF { get => repCPF; set => repCPF = value; }
        public int Funcionarios { get => funcionarios; set => funcionarios = value; }
        public int Digitais { get => digitais; set => digitais = value; }
        public string Firmware { get => firmware; set => firmware = value; }
        public string HorVerao { get => horVerao; set => horVerao = value; }
        public string BarrasPadrao { get => barrasPadrao; set => barrasPadrao = value; }
        public string ProxPadrao { get => proxPadrao; set => proxPadrao = value; }
        public int Bobina { get => bobina; set => bobina = value; }
        public int IdModbio { get => idModbio; set => idModbio = value; }
        public bool UsarProvisorios { get => usarProvisorios; set => usarProvisorios = value; }
    }
}
