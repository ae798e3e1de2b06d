// Stand-in for WiX's candle.exe and light.exe on Mono: hands the call on to the real tool of the wix 3.14.1 package,
// run in this process. Under Mono, WiX takes any argument that starts with '/' for a switch, so each absolute path
// (those in an @response file too) is handed on written with backslashes, which MONO_IOMAP=all maps back (run it with
// MONO_IOMAP=all). light is given -xo, WiX's own linked-output format, since writing an .msi needs Windows Installer
// (msi.dll); the output goes to the -out path asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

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
            handedOn.Insert(0, "-xo");

        var setup = new AppDomainSetup { ApplicationBase = tools, ConfigurationFile = Path.Combine(tools, tool + ".config") };
        return AppDomain.CreateDomain(tool, null, setup).ExecuteAssembly(Path.Combine(tools, tool),
            handedOn.Select(a => a.StartsWith("/") ? a.Replace('/', '\\') : a).ToArray());
    }
}
