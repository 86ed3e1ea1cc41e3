using System;
using System.Linq;

namespace Selnenia.Device
{
    static class DllPath
    {
        private static object monitor = new object();
        private static bool inited = false;

        /// <summary>
        /// Runs only once per process under the lock; later calls return immediately.
        /// </summary>
        public static void init()
        {
            lock (monitor)
            {
                if (inited)
                {
                    return;
                }

                string[] dirs =
                {
                    Environment.GetEnvironmentVariable("PATH") ?? "",
                };

                // Joins the directory list with the platform separator and writes it back to the
                // PATH of this process only.
                dirs[0] = string.Join(System.IO.Path.PathSeparator.ToString(), dirs);
                Environment.SetEnvironmentVariable("PATH", dirs[0]);

                inited = true;
            }
        }
    }
}
