using System.IO;

namespace Selnenia.Crypto {
  // Some of the classes in this assembly require access to native libraries, but the
  // standard DLL search path includes only the root directory containing the managed
  // DLL, and the current directory. Therefore, we add a directory containing native
  // libraries for for the current process at the first use of a class accessing one
  // of the native libraries.
  //
  // If you want to load the libraries from another location, you will have to modify
  // either this file, or the environment (e.g. static constructor of the class which
  // fails to find its native part).
  internal static class DllPath {
    private static object monitor = new object();
    private static bool inited = false;
    public static void init() {
      lock(monitor) {
        if(inited) return;
        bool x64 = System.IntPtr.Size == 8; // system bitness

        string full_path = typeof(DllPath).Assembly.Location;
        string my_dir = Path.Combine(Path.GetDirectoryName(full_path), x64 ? "x64" : "x86");
        string path = System.Environment.GetEnvironmentVariable("PATH") ?? "";
        path = string.Join(Path.PathSeparator.ToString(), path, my_dir);
        System.Environment.SetEnvironmentVariable("PATH", path);

        inited = true;
      }
    }
  }
}
