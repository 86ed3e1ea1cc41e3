/*
 * Appends the x64 or x86 subfolder beside this assembly to the PATH of the current process, once
 * per process, so that later native DLL loads can find libraries placed there.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Selnenia.Device
{
    /// <summary>
    /// <para>내부 클래스로 다른 어셈블리에서 접근이 불가능 함.</para>
    /// 네이티브 DLL의 위치를 PATH에 추가하는 클래스이다.
    /// </summary>
    static class DllPath
    {
        /// <summary>
        /// 프로세스의 32비트/64비트 여부에 따라 DLL 경로를 PATH에 추가해주는 함수.
        /// </summary>
        public static void init()
        {
            lock(monitor)
            {
                // Checking inited under monitor means repeated or concurrent calls add the folder
                // only once.
                if (inited)
                    return;

                bool is64;                
                // A pointer size of 8 means a 64-bit process, which selects x64.
                is64 = (IntPtr.Size == 8);
                string assembly_path = typeof(DllPath).Assembly.Location;
                string path = Path.Combine(Path.GetDirectoryName(assembly_path), (is64 ? "x64" : "x86"));
                string envPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                // The folder goes last, so directories already on PATH are searched first; an
                // empty PATH yields a leading separator.
                envPath = string.Join(Path.PathSeparator.ToString(), new string[]{ envPath, path });
                Environment.SetEnvironmentVariable("PATH", envPath);
                inited = true;
            }
        }        

        static object monitor = new object();
        static bool inited = false;
    }
}
