// Stand-in for Visual Studio's MSBuild.exe (<VS>\MSBuild\Current\Bin[\amd64]\MSBuild.exe), which this machine
// does not have: every call is handed on to the .NET SDK's "dotnet msbuild", which takes the same Windows-style
// switches (/restore, /t:, /p:, /logger:). Added for classic .NET Framework projects on Linux: their reference
// assemblies (Mono's 4.8-api folder as FrameworkPathOverride), and no node reuse, so that no MSBuild node outlives
// the build holding the caller's output pipes. Beside a process that evaluates projects in-process, this file and
// its MSBuild.exe.config (the toolset of the .NET SDK the build used) are what Microsoft.Build looks for.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Garvotia.MelraVia.VisualStudioStandIn
{
    public static class Program
    {
        public static int Main(string[] argv)
        {
            // <prefix>/lib/mono/4.5/ beside <prefix>/lib/mono/4.8-api/ (the trailing '/' lets MSBuild find its Facades/)
            var frameworkPath = Path.Combine(Path.GetDirectoryName(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd('/', '\\')), "4.8-api/");
            var arguments = new[] { "msbuild", "-nodeReuse:false", "-p:FrameworkPathOverride=" + frameworkPath }.Concat(argv);

            var startInfo = new ProcessStartInfo("dotnet", string.Join(" ", arguments.Select(Quote))) { UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Quotes one argument for Mono's command-line splitting, which follows the shell's rules.
        /// </summary>
        static string Quote(string argument)
        {
            return "\"" + string.Concat(argument.Select(c => "\\\"$`".IndexOf(c) >= 0 ? "\\" + c : c.ToString())) + "\"";
        }
    }
}
