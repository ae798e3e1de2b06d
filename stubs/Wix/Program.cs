// Stand-in for WiX's candle.exe and light.exe on Mono: hands the call on to the real tool of the wix 3.14.1 package,
// run in this process. Under Mono, WiX takes any argument that starts with '/' for a switch, so each absolute path
// (those in an @response file too) is handed on written with backslashes, which MONO_IOMAP=all maps back (run it with
// MONO_IOMAP=all). light is given -xo, WiX's own linked-output format, since writing an .msi needs Windows Installer
// (msi.dll); the output goes to the -out path asked for. As -xo skips binding, the stand-in first looks for every
// file the objects name (relative to the -b paths), as light's binder does, and fails with LGHT0103 for a missing one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string tool = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        string tools = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "WixTools").Value;

        // The library writes its response file with one quoted path a line.
        var handedOn = new List<string>();
        foreach (string arg in args)
        {
            if (arg.StartsWith("@"))
                handedOn.AddRange(File.ReadAllLines(arg.Substring(1)).Select(l => l.Trim().Trim('"')).Where(l => l.Length > 0));
            else
                handedOn.Add(arg);
        }
        if (tool == "light.exe")
        {
            var bindPaths = handedOn.Where((a, i) => i > 0 && handedOn[i - 1] == "-b").ToList();
            // The source of a WixFile row is its seventh field.
            var missing = handedOn.Where(a => a.EndsWith(".wixobj", StringComparison.OrdinalIgnoreCase))
                .SelectMany(o => XDocument.Load(o).Descendants().Where(t => t.Name.LocalName == "table" && (string)t.Attribute("name") == "WixFile"))
                .SelectMany(t => t.Elements()).Select(r => (string)r.Elements().ElementAt(6))
                .FirstOrDefault(f => !File.Exists(f) && !bindPaths.Any(b => File.Exists(Path.Combine(b, f))));
            if (missing != null)
            {
                Console.Error.WriteLine("light.exe : error LGHT0103 : The system cannot find the file '{0}'.", missing);
                return 103;
            }
            handedOn.Insert(0, "-xo");
        }

        var setup = new AppDomainSetup { ApplicationBase = tools, ConfigurationFile = Path.Combine(tools, tool + ".config") };
        return AppDomain.CreateDomain(tool, null, setup).ExecuteAssembly(Path.Combine(tools, tool),
            handedOn.Select(a => a.StartsWith("/") ? a.Replace('/', '\\') : a).ToArray());
    }
}
