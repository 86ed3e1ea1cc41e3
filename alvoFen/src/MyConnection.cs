/*
 * Runs raw SQL text on one SqlConnection taken from Banco.CriarConn when the object is built. It
 * offers existence checks, non-query execution, table selects and single DateTime or int reads.
 * Each query method creates a command on that shared connection and reads through a SqlDataReader.
 * On failure it either rethrows or swallows the error and returns a default, depending on
 * throwErros; the one-argument overloads pass true. DataHoraAtualAsync reuses the DateTime read to
 * take the server clock.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace alvoFen {
    /// <summary>
    /// Holds one SqlConnection from Banco.CriarConn for the object's whole lifetime. Every query
    /// runs on it, and Dispose (or else the finalizer) closes it.
    /// </summary>
    class MyConnection : IDisposable {
        /// <summary>
        /// Assigned only in the constructor. Dispose closes it but keeps the reference, so a query
        /// run after Dispose fails when the command executes on the closed connection.
        /// </summary>
        private SqlConnection conn;

        public MyConnection() {
            this.conn = Banco.CriarConn();
        }

        /// <summary>
        /// Returns true when the query yields at least one row; only the first row is read, and its
        /// contents are ignored. With throwErros false, any failure returns false, the same answer
        /// as an empty result.
        /// </summary>
        public async Task<bool> SQLExistsAsync(String sql, bool throwErros){
            bool rst = false;
            try {
                SqlCommand dc = this.conn.CreateCommand();
                dc.CommandText = sql;
                using SqlDataReader tb = dc.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                rst = await tb.ReadAsync();
                // A failure while closing is swallowed so it cannot turn a found row into an
                // error; the using declaration disposes the reader again at scope end.
                try {
                    tb.Close();
                }
                catch {
                }
            }
            catch {
                // The bare throw keeps the original exception and stack trace.
                if (throwErros) {
                    throw;
                }
            }
            return rst;
        }
        public async Task<bool> SQLExistsAsync(String sql){
            return await SQLExistsAsync(sql, true);
        }

        /// <summary>
        /// Returns true once ExecuteNonQuery completes. The affected-row count is discarded, so a
        /// statement that changes zero rows still returns true.
        /// </summary>
        public bool SQLExecute(String sql, bool throwErros){
            bool rst = false;
            try {
                SqlCommand dc = this.conn.CreateCommand();
                dc.CommandText = sql;
                dc.ExecuteNonQuery();
                rst = true;
            }
            catch {
                if (throwErros) {
                    throw;
                }
            }
            return rst;
        }
        public bool SQLExecute(String sql) {
            return SQLExecute(sql, true);
        }


        /// <summary>
        /// Copies the whole result into a MyDataTable through Banco.ObterDataTableAsync. If an
        /// error is swallowed it returns null, so callers passing false must check for null before
        /// calling Read.
        /// </summary>
        public async Task<MyDataTable> SQLSelectAsync(String sql, bool throwErros){
            MyDataTable data = null;
            try {
                SqlCommand dc = this.conn.CreateCommand();
                dc.CommandText = sql;
                using SqlDataReader tb = dc.ExecuteReader();
                data = await Banco.ObterDataTableAsync(tb);
                try {
                    tb.Close();
                }
                catch {
                }
            }
            catch {
                if (throwErros) {
                    throw;
                }
            }
            return data;
        }
        public async Task<MyDataTable> SQLSelectAsync(String sql){
            return await SQLSelectAsync(sql, true);
        }

        /// <summary>
        /// Same as SQLSelectAsync, but copies through the blocking Banco.ObterDataTable.
        /// </summary>
        public MyDataTable SQLSelect(String sql, bool throwErros) {
            MyDataTable data = null;
            try {
                SqlCommand dc = this.conn.CreateCommand();
                dc.CommandText = sql;
                using SqlDataReader tb = dc.ExecuteReader();
                data = Banco.ObterDataTable(tb);
                try {
                    tb.Close();
                }
                catch {
                }
            }
            catch {
                if (throwErros) {
                    throw;
                }
            }
            return data;
        }
        public MyDataTable SQLSelect(String sql) {
            return SQLSelect(sql, true);
        }


        /// <summary>
        /// Reads column 0 of the first row. If there is no row or the cast fails, it returns the
        /// default DateTime. For example, a NULL column arrives as DBNull.Value, which passes the
        /// null check, fails the cast in the inner catch and leaves the default.
        /// </summary>
        public async Task<DateTime> SQLGetDateTimeAsync(String sql, bool throwErros) {
            DateTime rst = new DateTime();
            SqlConnection myConn = null;
            try {
                SqlCommand dc = this.conn.CreateCommand();
                dc.CommandText = sql;
                using SqlDataReader tb = dc.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                if (await tb.ReadAsync()) {
                    try {
                        if (tb[0] != null) {
                            rst = (DateTime)tb[0];
                        }
                    }
                    catch {
                    }
                }
                try {
                    tb.Close();
                }
                catch {
                }
            }
            catch {
                if (throwErros) {
                    try {
                        myConn.Close();
                    }
                    catch {
                    }
                    throw;
                }
            }
            try {
                myConn.Close();
            }
            catch {
            }
            return rst;
        }

        public async Task<DateTime> SQLGetDateTimeAsync(String sql) {
            return await SQLGetDateTimeAsync(sql, true);
        }


        /// <summary>
        /// Tries a direct unbox to int first. Any other boxed type falls to parsing its text: a
        /// bigint 42 (boxed long) fails the unbox, becomes "42" and returns 42. DBNull fails both
        /// steps and leaves 0.
        /// </summary>
        public async Task<int> SQLGetIntAsync(String sql, bool throwErros){
            int rst = 0;
            SqlConnection myConn = null;
            try {
                SqlCommand dc = this.conn.CreateCommand();
                dc.CommandText = sql;
                using SqlDataReader tb = dc.ExecuteReader(System.Data.CommandBehavior.SingleResult);
                if (await tb.ReadAsync()) {
                    try {
                        if (tb[0] != null) {
                            rst = (int)tb[0];
                        }
                    }
                    catch {
                        try {
                            if (tb[0] != null) {
                                rst = int.Parse(tb[0].ToString());
                            }
                        }
                        catch {
                        }
                    }
                }
                try {
                    tb.Close();
                }
                catch {
                }
            }
            catch {
                if (throwErros) {
                    try {
                        myConn.Close();
                    }
                    catch {
                    }
                    throw;
                }
            }
            try {
                myConn.Close();
            }
            catch {
            }
            return rst;
        }
        public async Task<int> SQLGetIntAsync(String sql){
            return await SQLGetIntAsync(sql, true);
        }


        /// <summary>
        /// Uses the local clock when Banco.IniFusoLocal is set. Otherwise it reads the server time
        /// without rethrowing, falls back to the local clock when Util.IsNull judges the result
        /// empty, and else adds 350 ms.
        /// </summary>
        public async Task<DateTime> DataHoraAtualAsync(){
            DateTime dt = DateTime.Now;
            if (!Banco.IniFusoLocal) {
                dt = await SQLGetDateTimeAsync("SELECT GetDate()", false);
                if (Util.IsNull(dt)) {
                    dt = DateTime.Now;
                }
                else {
                    dt = dt.AddMilliseconds(350);
                }
            }
            return dt;
        }


        /// <summary>
        /// Suppressing finalization stops the finalizer from closing the connection a second time.
        /// </summary>
        public void Dispose() {
            this.conn.Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This finalizer runs only when the object is garbage collected without Dispose, not when
        /// it goes out of scope, so the connection stays open until then.
        /// </summary>
        ~MyConnection() {
            // Exceptions are swallowed because one escaping a finalizer ends the process.
            try {
                if (this.conn != null) {
                    this.conn.Close();
                }
            }
            catch {
            }
        }
    }
}
