using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("WindowsShutdownDetection")]
[assembly: AssemblyProduct("WindowsShutdownDetection")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
