using System.Reflection;
using Autodesk.InventorBuilder;

[assembly: AssemblyVersion(VersionInfo.AssemblyVersion)]
[assembly: AssemblyCopyright(VersionInfo.CopyRightFrom2015)]
