using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.InventorBuilder;

[assembly: AssemblyVersion(VersionInfo.AssemblyVersion)]
[assembly: AssemblyCopyright(VersionInfo.CopyRightFrom2019)]
// The bridge's call-ins, Frame and FrameLoadTransition are internal and reached only through the
// WPF control, which does not run under Mono; the tests reach them directly.
[assembly: InternalsVisibleTo("Tests")]
