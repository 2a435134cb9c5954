using System.Reflection;

[assembly: AssemblyTitle("CasPrepared")]
[assembly: AssemblyProduct("CasPrepared")]

[assembly: AssemblyVersion("1.3.1.0")]
