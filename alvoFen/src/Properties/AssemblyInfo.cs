using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("alvoFen")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("AlvoFen.Tests")]
