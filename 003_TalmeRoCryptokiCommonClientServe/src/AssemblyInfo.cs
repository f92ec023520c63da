using System.Reflection;

[assembly: AssemblyVersion(CommonAssemblyInfo.AssemblyVersion)]
[assembly: AssemblyFileVersion(CommonAssemblyInfo.AssemblyVersion)]
[assembly: AssemblyProduct("TalmeRo")]

[assembly: AssemblyCulture("")]
[assembly: AssemblyKeyName("")]
