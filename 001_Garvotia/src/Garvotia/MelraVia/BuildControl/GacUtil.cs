using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Garvotia.MelraVia.BuildControl
{
    public static class GacUtil
    {
        /// <summary>
        /// True when an assembly of that simple name is in the global assembly cache or in the
        /// framework folder of the running runtime (.NET Framework or Mono).
        /// </summary>
        public static bool IsAssemblyInGAC(string simpleName)
        {
            var runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
            if (File.Exists(Path.Combine(runtimeDir, simpleName + ".dll")))
                return true;

            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var gacRoots = new[]
            {
                // Mono: <prefix>/lib/mono/4.5/ beside <prefix>/lib/mono/gac/
                Path.Combine(Path.GetDirectoryName(runtimeDir.TrimEnd('\\', '/')), "gac"),
                Path.Combine(windir, "Microsoft.NET", "assembly", "GAC_MSIL"),
                Path.Combine(windir, "Microsoft.NET", "assembly", "GAC_32"),
                Path.Combine(windir, "Microsoft.NET", "assembly", "GAC_64"),
                Path.Combine(windir, "assembly", "GAC"),
                Path.Combine(windir, "assembly", "GAC_MSIL"),
                Path.Combine(windir, "assembly", "GAC_32"),
                Path.Combine(windir, "assembly", "GAC_64"),
            };
            return gacRoots.Any(root => Directory.Exists(Path.Combine(root, simpleName)));
        }
    }
}
