using System.Reflection;
using System.Runtime.CompilerServices;

// The program's version and copyright, read by ApplicationVersion (window title, About, help,
// the update check). The version is the one of the illustrated manual of this release.
[assembly: AssemblyTitle("Browser++")]
[assembly: AssemblyProduct("Browser++")]
[assembly: AssemblyVersion("0.80.2.22")]
[assembly: AssemblyFileVersion("0.80.2.22")]
[assembly: AssemblyCopyright("© 2026 mirera")]
[assembly: InternalsVisibleTo("ExplorateurPlus.Tests")]
