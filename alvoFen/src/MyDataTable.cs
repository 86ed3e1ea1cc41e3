/*
 * Extends DataTable with a forward-only row cursor, so callers can loop with while (Read()) and
 * pull typed values from the current row. Each getter finds the column by name and reads the
 * current row. Instead of throwing, it returns a default (false, "", 0 or the default DateTime)
 * when the column is missing, the cursor is past the end, or the value won't convert. A getter
 * called before any Read moves the cursor to row 0, so a one-row result needs no Read.
 */
using System;
using System.Linq;
using System.Data;

namespace alvoFen {
    class MyDataTable : DataTable {
        /// <summary>
        /// -1 before the first Read; afterwards the current row index, held at Rows.Count once the
        /// rows are used up.
        /// </summary>
        private int atual;

        public MyDataTable() {
            this.atual = -1;
        }

        /// <summary>
        /// For two rows, calls return true (row 0), true (row 1), then false with atual pinned at
        /// 2, so it never grows past Count.
        /// </summary>
        public bool Read() {
            this.atual++;
            if (this.atual >= this.Rows.Count) {
                this.atual = this.Rows.Count;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for the trimmed text "True" or "1"; a bit column prints "True", while "true"
        /// or DBNull's "" give false.
        /// </summary>
        public bool GetBool(string campo) {
            try {
                if (atual < 0)
                    atual = 0;
                int n = this.Columns[campo].Ordinal;
                if (this.Rows[atual].ItemArray[n] != null) {
                    String resp = this.Rows[atual].ItemArray[n].ToString().Trim();
                    return (resp.Equals("True") || resp.Equals("1"));
                }
            }
            catch {
            }
            return false;
        }
        /// <summary>
        /// DBNull.Value passes the null check and prints as "", so SQL NULL becomes "". A missing
        /// column makes Columns[campo] null, which throws and also gives "".
        /// </summary>
        public String GetStr(string campo) {
            try {
                if(atual < 0)
                    atual = 0;
                int n = this.Columns[campo].Ordinal;
                if (this.Rows[atual].ItemArray[n] != null)
                    return this.Rows[atual].ItemArray[n].ToString();
            }
            catch {
            }
            return "";
        }
        /// <summary>
        /// Tries an unbox first; a long or decimal value fails it and is parsed from its text, so
        /// 3.5 fails parsing and gives 0.
        /// </summary>
        public int GetInt(string campo) {
            int n=0;
            try {
                if (atual < 0)
                    atual = 0;
                n = this.Columns[campo].Ordinal;
                if (this.Rows[atual].ItemArray[n] != null)
                    return (int)this.Rows[atual].ItemArray[n];
            }
            catch {
                try {
                    if (this.Rows[atual].ItemArray[n] != null)
                        return int.Parse(this.Rows[atual].ItemArray[n].ToString());
                }
                catch {
                }
            }
            return 0;
        }
        /// <summary>
        /// An int value fails the long unbox and is recovered by parsing its text.
        /// </summary>
        public long GetLong(string campo) {
            int n = 0;
            try {
                if (atual < 0)
                    atual = 0;
                n = this.Columns[campo].Ordinal;
                if (this.Rows[atual].ItemArray[n] != null)
                    return (long)this.Rows[atual].ItemArray[n];
            }
            catch {
                try {
                    if (this.Rows[atual].ItemArray[n] != null)
                        return long.Parse(this.Rows[atual].ItemArray[n].ToString());
                }
                catch {
                }
            }
            return 0;
        }
        /// <summary>
        /// Convert.ToDateTime accepts DateTime values and parses strings with the current culture;
        /// DBNull throws and yields the default DateTime.
        /// </summary>
        public DateTime GetDateTime(string campo){
            try {
                if (atual < 0)
                    atual = 0;
                int n = this.Columns[campo].Ordinal;
                if (this.Rows[atual].ItemArray[n] != null)
                    return System.Convert.ToDateTime(this.Rows[atual].ItemArray[n]);
            }
            catch {
            }
            return new DateTime();
        }


        /// <summary>
        /// Follows the same steps as GetLong and returns the same value for every input.
        /// </summary>
        public long Get64Int(string campo) {
            int n = 0;
            try {
                if (atual < 0)
                    atual = 0;
                n = this.Columns[campo].Ordinal;
                if (this.Rows[atual].ItemArray[n] != null)
                    return (long)this.Rows[atual].ItemArray[n];
            }
            catch {
                try {
                    if (this.Rows[atual].ItemArray[n] != null)
                        return long.Parse(this.Rows[atual].ItemArray[n].ToString());
                }
                catch {
                }
            }
            return 0;
        }

    }
}
