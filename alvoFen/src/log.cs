/*
 * Records activity for one numbered block. Each message is timestamped and appended to a daily log
 * file under LOG, and is also kept in an in-memory buffer of the latest 20 lines that
 * getPendentesAsync hands over and empties. The typed wrappers add a category prefix and go
 * through LogMSGAsync. LogAFDAsync instead builds a record line that is appended to a daily file
 * under MOVIM. The buffer is the only shared mutable state, and every access to it takes its lock.
 * The static ApagarLogs removes log files from older months.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace alvoFen
{
    class Log
    {
        private string sIdBloq;
        private int idBloq;
        private string caminhoLog;
        private string caminhoMovim;
        private string caminhoBatch;
        List<string> logPendentes;
        public Log(int idBloq)
        {
            this.idBloq = idBloq;
            // The formatted block id goes into every file name and every buffered line, which
            // keeps each block's files separate.
            this.sIdBloq = Util.FmtZeros(idBloq.ToString(), 3);
            caminhoLog = Directory.GetCurrentDirectory() + @"\LOG\";
            if (!Directory.Exists(this.caminhoLog)) { Directory.CreateDirectory(this.caminhoLog); }
            this.caminhoBatch = Directory.GetCurrentDirectory() + @"\BATCH\";
            if (!Directory.Exists(this.caminhoBatch)) { Directory.CreateDirectory(this.caminhoBatch); }
            this.caminhoMovim = Directory.GetCurrentDirectory() + @"\MOVIM\";
            if (!Directory.Exists(this.caminhoMovim)) { Directory.CreateDirectory(this.caminhoMovim); }
            this.logPendentes = new List<string>();
        }

        /// <summary>
        /// Copies and clears the buffer under one lock, so each buffered line reaches exactly one
        /// caller. When nothing is pending, the result is an empty list. Task.FromResult makes the
        /// call complete synchronously.
        /// </summary>
        public async Task<List<string>> getPendentesAsync()
        {
            List<string> dados = null;
            try
            {
                lock (this.logPendentes)
                {
                    dados = new List<string>();
                    foreach (string s in this.logPendentes) { dados.Add(s); }
                    this.logPendentes.Clear();
                }
            }
            catch
            {
            }
            return await Task.FromResult(dados);
        }

        /// <summary>
        /// Either argument may be null or empty and is then skipped, and one call can write both.
        /// Every I/O failure is swallowed, so logging never throws to its callers.
        /// </summary>
        async Task<object> LogMSGAsync(string msg, string afd)
        {
            if (msg != null && msg.Length > 0) {
                try
                {
                    DateTime dt = DateTime.Now;
                    string sData = dt.ToString("yyyyMMdd");
                    string lin = dt.ToString("HH:mm:ss.fff") + "; " + msg;
                    try
                    {
                        // The file name is "log", then the yyyyMMdd date, then "_" and the block
                        // id. This starts a new file each day for each block.
                        using (StreamWriter sw = File.AppendText(this.caminhoLog + "log" + sData + "_" + this.sIdBloq + ".log"))
                        {
                            sw.WriteLine(lin);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    try
                    {
                        lock (this.logPendentes)
                        {
                            // Oldest entries are dropped before the new one is added, which caps
                            // the buffer at 20 lines. Lines not collected in time are lost from
                            // the buffer but remain in the file.
                            while (this.logPendentes.Count > 19) { this.logPendentes.RemoveAt(0); }
                            this.logPendentes.Add(this.sIdBloq + "; " + lin);
                        }
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                }
            }
            if (afd != null && afd.Length > 0) {
                string sData = DateTime.Now.ToString("yyyyMMdd");
                try
                {
                    using (StreamWriter sw = File.AppendText(this.caminhoMovim + "movim" + sData + "_" + this.sIdBloq + ".txt")) {
                        sw.WriteLine(afd);
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return await Task.FromResult<object>(null);
        }

        public async Task<bool> LogInfoAsync(string msg)
        {
            // A null message becomes empty, so the line still carries its category prefix.
            await LogMSGAsync("INFO; " + (msg == null ? "" : msg),null);
            return true;
        }

        public async Task<bool> LogErroAsync(string msg)
        {
            await LogMSGAsync("ERRO; " + (msg == null ? "" : msg), null);
            return true;
        }

        public async Task<bool> LogRXAsync(string msg)
        {
            await LogMSGAsync("RX; " + (msg == null ? "" : msg), null);
            return true;
        }

        public async Task<bool> LogTXAsync(string msg)
        {
            await LogMSGAsync("TX; " + (msg == null ? "" : msg), null);
            return true;
        }

        public async Task<bool> LogAFDAsync(string sREP, string sNSR, string sPIS, DateTime dtMarc)
        {
            // The fields are joined with no separators and no padding. A fixed-width record
            // therefore depends on callers passing values of the right length.
            string s = sREP + sNSR + "3" + sPIS + dtMarc.ToString("dd/MM/yyyy HH:mm:ss");
            await LogMSGAsync(null, s);
            return true;
        }
        public static void ApagarLogs()
        {
            string caminhoLog = Directory.GetCurrentDirectory() + @"\LOG\";
            if (Directory.Exists(caminhoLog)) {
                DateTime hj = DateTime.Now;
                int iAno = hj.Year;
                int iMes = hj.Month;
                // Each pass steps back one month and wraps to December of the previous year. Only
                // passes with i > 2 delete files, so the current month and the three before it are
                // kept. For example, in month 5, passes 0 to 2 visit months 4, 3 and 2, and pass 3
                // deletes month 1. Months more than 24 back are never visited.
                for (int i = 0; i < 24;i++) {
                    iMes--;
                    if (iMes <= 0) { iMes = 12;iAno--; }
                    if (i > 2) {
                        try
                        {
                            // The wildcard after the month matches that month's files for every
                            // block.
                            string spat = @"log" + iAno.ToString().PadLeft(4,'0') + iMes.ToString().PadLeft(2, '0') + "*.log";
                            string[] files = Directory.GetFiles(caminhoLog, spat);
                            if (files != null)
                            {
                                foreach (var fil in files)
                                {
                                    File.Delete(fil);
                                }
                            }
                        }
                        catch {}
                    }
                }

            }
        }

    }
}
