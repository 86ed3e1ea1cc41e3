/*
 * Holds one person's identification and credential data (ids, names, password, badge, barcode,
 * RFID, fingerprint count and templates) as plain mutable properties. It adds three success flags
 * and an AcaoLista code. Every property is a direct get/set over its field, except Templates,
 * which creates its list on demand. Nothing here validates values or keeps fields consistent with
 * one another, such as NumDigitais against the number of Templates.
 */
using System.Collections.Generic;

namespace alvoFen {
    class Pessoa {
        /// <summary>
        /// Values meant for AcaoLista; the property setter accepts any int, so nothing limits it to
        /// these four.
        /// </summary>
        public const int SEM_ACAO = 0;
        public const int ACAO_ENVIAR = 1;
        public const int ACAO_EXCLUIR = 2;
        public const int VERIFICADO = 3;

        private long idPass;
        private string pis;
        private string nome;
        private string codass;
        private int senha;
        private long cracha;
        private string barras;
        private long rfid;
        private int privilegios;
        private int numDigitais;
        /// <summary>
        /// Stays null until Templates is read or set.
        /// </summary>
        private List<string> templates;
        private bool templateOk;
        private bool delCrachaOk;
        private bool delDigiOk;
        private int acaoLista;


        public long IdPass {
            get { return this.idPass; }
            set { idPass = value; }
        }
        public string Pis {
            get { return this.pis; }
            set { pis = value; }
        }
        public string Nome {
            get { return this.nome; }
            set { nome = value; }
        }
        public string Codass {
            get { return this.codass; }
            set { codass = value; }
        }
        public int Senha {
            get { return this.senha; }
            set { senha = value; }
        }
        public long Cracha {
            get { return this.cracha; }
            set { cracha = value; }
        }
        public string Barras {
            get { return this.barras; }
            set { barras = value; }
        }
        public long Rfid {
            get { return this.rfid; }
            set { rfid = value; }
        }
        public int Privilegios {
            get { return this.privilegios; }
            set { privilegios = value; }
        }
        public int NumDigitais {
            get { return this.numDigitais; }
            set { numDigitais = value; }
        }
        /// <summary>
        /// The getter creates an empty list on first read, so callers can Add without a null check.
        /// If null is set, the next read replaces it with a new empty list.
        /// </summary>
        public List<string> Templates {
            get {
                if (templates == null) {
                    this.templates = new List<string>();
                }
                return this.templates;
            }
            set { this.templates = value; }
        }
        /// <summary>
        /// TemplateOk, DelCrachaOk and DelDigiOk start false and change only when a caller sets
        /// them.
        /// </summary>
        public bool TemplateOk {
            get { return this.templateOk; }
            set { templateOk = value; }
        }
        public bool DelCrachaOk {
            get { return this.delCrachaOk; }
            set { delCrachaOk = value; }
        }
        public bool DelDigiOk {
            get { return this.delDigiOk; }
            set { delDigiOk = value; }
        }
        public int AcaoLista {
            get { return this.acaoLista; }
            set { acaoLista = value; }
        }
    }
}
