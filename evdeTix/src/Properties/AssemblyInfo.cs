using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("EvdeTix.Tests")]
