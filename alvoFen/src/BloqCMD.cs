/*
 * Reads and updates the one row of tbCMDBloq kept for a device, which carries a command, its
 * parameters and a status. ComandoPendenteAsync returns a command only when it is pending (comando
 * above 0 and status 0) and no more than 120 seconds old by the database clock. An older row is
 * marked status 3 and saved, and the caller gets null. AtualizarAsync sets the row to status 1.
 * GravarAsync writes back the in-memory status, return code and message.
 */
using System;

namespace alvoFen
{
    class BloqCMD
    {
        private int idBloq;
        private int comando;
        private DateTime data;
        private int status;
        private long param1;
        private string param2 = "";
        private int codRet;
        private string msgRet = "";
        private bool vencido;
        
        public int IdBloq { get => idBloq; set => idBloq = value; }
        public int Comando { get => comando; set => comando = value; }
        public DateTime Data { get => data; set => data = value; }
        public int Status { get => status; set => status = value; }
        public long Param1 { get => param1; set => param1 = value; }
        public string Param2 { get => param2; set => param2 = value; }
        public int CodRet { get => codRet; set => codRet = value; }
        /// <summary>
        /// Null becomes "", and text longer than 1000 characters is cut to its first 1000; a
        /// 1500-character message keeps characters 0 to 999.
        /// </summary>
        public string MsgRet { get => msgRet; set { if (value == null) { msgRet = ""; } else { if (value.Length > 1000) { msgRet = value.Substring(0,1000); } else { msgRet = value; } } }}

        public bool Vencido { get => vencido; set => vencido = value; }

        public static async System.Threading.Tasks.Task<BloqCMD> ComandoPendenteAsync(int idBloq)
        {
            BloqCMD retorno = null;
            // The age test runs in SQL against GETDATE(), so expiry follows the database server's
            // clock, not this machine's.
            using (MyDataTable tbCmdBloq = await Banco.SQLSelectAsync("SELECT id_bloq, comando, data, status, param1, param2, codret, msgret, (CASE WHEN data < DATEADD(S, -120, GETDATE()) THEN 1 ELSE 0 END) AS vencido FROM tbCMDBloq WHERE id_bloq=" + idBloq, false))
            {
                // A null table gives a null result, which means no pending command.
                if (tbCmdBloq != null)
                {
                    if (tbCmdBloq.GetInt("comando") > 0 && tbCmdBloq.GetInt("status") == 0)
                    {
                        retorno = new BloqCMD();
                        retorno.IdBloq = idBloq;
                        retorno.Comando = tbCmdBloq.GetInt("comando");
                        retorno.Data = tbCmdBloq.GetDateTime("data");
                        retorno.Status = tbCmdBloq.GetInt("status");
                        retorno.Param1 = tbCmdBloq.Get64Int("param1");
                        retorno.Param2 = tbCmdBloq.GetStr("param2");
                        retorno.CodRet = tbCmdBloq.GetInt("codret");
                        retorno.MsgRet = tbCmdBloq.GetStr("msgret");
                        retorno.Vencido = tbCmdBloq.GetBool("vencido");

                        // An expired command is closed in the database, and save failures are
                        // swallowed, so the caller receives null whether or not the write
                        // succeeded.
                        if (retorno.vencido == true)
                        {
                            try
                            {
                                // Sets the fields directly, skipping the MsgRet setter; the fixed
                                // text is well under the 1000-character limit.
                                retorno.status = 3;
                                retorno.msgRet = "Comando vencido";
                                await retorno.GravarAsync();
                            }
                            catch { }
                            retorno = null;
                        }
                    }
                }
            }
            return await System.Threading.Tasks.Task.FromResult(retorno);
        }

        public async System.Threading.Tasks.Task<bool> GravarAsync()
        {
            // Doubling single quotes keeps the message inside the SQL string literal; "O'K" is
            // written as 'O''K'.
            string msgSql = (msgRet ?? "").Replace("'", "''");
            return await Banco.SQLExecuteAsync("UPDATE tbCMDBloq SET status=" + status + ", codret=" + codRet + ", msgret='" + msgSql + "' WHERE id_bloq = " + idBloq, false);
        }

        public async System.Threading.Tasks.Task<bool> AtualizarAsync()
        {
            // Changes only status, so codret and msgret stay as they were.
            return await Banco.SQLExecuteAsync("UPDATE tbCMDBloq SET status=1 WHERE id_bloq = " + idBloq, false);
        }
    }
}
