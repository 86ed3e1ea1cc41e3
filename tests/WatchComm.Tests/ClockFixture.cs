using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WatchCommTests
{
    /// <summary>
    /// Starts the PrintPoint clock stand-in with mono on a free port of 127.0.0.1, with a data file
    /// holding a serial, an employer, a DST, the paper state and punches NSR 1 to 25; it writes
    /// CHAVE&lt;serial&gt;.txt into the same temp folder.
    /// </summary>
    public class ClockFixture : IDisposable
    {
        public const string Serial = "00004004330012345";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ppclock-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process clock;

        public ClockFixture()
        {
            Directory.CreateDirectory(Folder);
            string data = Path.Combine(Folder, "clock.tsv");
            File.WriteAllLines(data, new[]
            {
                "serial\t" + Serial,
                "employer\t12345678000199\t000000000000\tEMPRESA MODELO LTDA",
                "dst\t2026-10-18\t2027-02-21",
                "paper\tFEW",
            }.Concat(Enumerable.Range(1, 25).Select(n => "punch\t" + n + "\t2026-12-01 08:" + n.ToString("00") + "\t0" + (12000000000L + n))));
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            string exe = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "stubs", "printpoint", "bin", Path.GetFileName(baseDir), "PrintPointClock.exe"));
            clock = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + data + "\" 0 \"" + Folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line = clock.StandardOutput.ReadLine();
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        public void Dispose()
        {
            if (!clock.HasExited)
            {
                clock.Kill();
            }
            clock.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
