/*
 * Appends timestamped lines to log files in a configured directory, for messages at or below a
 * configured level. The static constructor reads both settings from an XML file beside the
 * assembly; without one, the level stays None and write drops everything from Error upward. write
 * formats each message and passes it to internalWrite under one static lock. internalWrite opens a
 * new file on first use and whenever the current one reaches 10 MiB.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Threading;

namespace Selnenia.Device.Util
{
    /// <summary>
    /// A message is written when its level is not above the configured one, so Info admits Error,
    /// Warning and Info.
    /// </summary>
    public enum LogLevel
    {
        None    = 0,
        Error   = 1,
        Warning = 2,
        Info    = 3,
        Trace   = 4,
        Verbose = 5,
    }

    public class Logger
    {
        static Logger()
        {
            string config_path = Path.Combine(
                Path.GetDirectoryName(typeof(Logger).Assembly.Location), 
                "Selnenia.Device.config");
            if (File.Exists(config_path))
            {
                using (FileStream config_file = new FileStream(config_path, FileMode.Open, FileAccess.Read))
                {
                    XmlTextReader reader = new XmlTextReader(config_file);
                    // With no resolver, the config cannot pull in external entities or DTDs.
                    reader.XmlResolver = null;
                    XDocument doc = XDocument.Load(reader);
                    XElement config = (from logging in doc.Root.Elements(XName.Get("logging"))
                                       select logging).FirstOrDefault();
                    if (config != null) {
                        // A logging element without a directory, or with a non-numeric level,
                        // throws here; every later use of Logger then fails with
                        // TypeInitializationException.
                        logDir_ = Path.GetFullPath((from dir in config.Elements(XName.Get("directory")) select dir).First().Value);
                        logLevel_ = (LogLevel)int.Parse((from level in config.Elements(XName.Get("level")) select level).First().Value);
                    }
                }
            }
            if (logDir_ != null) {
               Directory.CreateDirectory(logDir_);
            }
        }

        private static object lock_ = new object();
        private static LogLevel logLevel_ = LogLevel.None;
        private static string logDir_ = null;
        private static FileStream logFile_ = null;
        private static TextWriter logWriter_ = null;

        public static bool should_log(LogLevel level)
        {
            // Lets callers skip building costly arguments when write would drop them.
            return level <= logLevel_;
        }

        public static void write(LogLevel level, string format, params object[]  args)
        {
            if (level > logLevel_)
                return;
            lock (lock_) {
                internalWrite(level, String.Format(format, args));
            }
        }

        private static void internalWrite(LogLevel level, string message) 
        {
            // Rotate log file if necessary.
            const long ROLL_LENGTH = 1024 * 1024 * 10; // 10mb
            // Position is accurate because every line is flushed; ROLL_LENGTH is 10,485,760 bytes.
            if (logFile_ != null && logFile_.Position >= ROLL_LENGTH)
            {
                try { 
                    if (logWriter_ != null)
                        logWriter_.Flush();
                } catch { }
                // Close errors are ignored so logging can continue in a fresh file.
                try {
                    if (logWriter_ != null)
                        logWriter_.Dispose();
                    if (logFile_ != null)
                        logFile_.Dispose();
                } catch { }
                logWriter_ = null;
                logFile_ = null;
            }

            // Create log file.
            if (logFile_ == null)
            {
                DateTime now = DateTime.Now;
                int nonce = 0;
                string file_name;
                do {
                    // Names use local time to the second plus a three-digit counter, raised until
                    // the name is unused; two files in the same second get counters 000 and 001.
                    file_name = String.Format("{0:0000}_{1:00}_{2:00}_{3:00}_{4:00}_{5:00}_{6:000}.txt", 
                        now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, nonce++);
                } while (File.Exists(Path.Combine(logDir_, file_name)));
                // FileShare.Read lets other processes read the log while it is open.
                logFile_ = new FileStream(Path.Combine(logDir_, file_name), FileMode.Create, FileAccess.Write, FileShare.Read);
            }

            // Create a writer for the file.
            if (logWriter_ == null)
                logWriter_ = new StreamWriter(logFile_);

            // Write a log message.
            logWriter_.WriteLine("{0,10}  {1,6}  {2,8}  {3}", 
                DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, message);

            // Need to be flushed so that the log can be dumped when the host crashes.
            logWriter_.Flush();
        }
    }
}
