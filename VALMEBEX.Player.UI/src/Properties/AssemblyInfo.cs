using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("VALMEBEX.Player.UI")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("VALMEBEX.Tests")]
