using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("valmeTia.Tests")]
