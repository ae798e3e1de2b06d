/*
 * Gives each test a private copy of the sample products in a new temporary folder, a reporter that
 * keeps every message, warning and error, and helpers to read, edit and delete that copy. The
 * static constructor sets VSINSTALLDIR once for the test process, and the instance constructor
 * copies the tree. Read parses FooSDK/src/Build.abc into a new RootFile, and Dispose removes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.Tests
{
    /// <summary>
    /// A fresh copy of the sample product (tests/Sample) in a temporary folder, and a reporter
    /// that keeps what the library tells.
    /// </summary>
    public sealed class SampleTree : IDisposable
    {
        /// <summary>
        /// From an output folder such as tests/Garvotia.Tests/bin/Debug/&lt;framework&gt;/, four
        /// steps up reach tests, and Sample is then added.
        /// </summary>
        public static readonly string SourceFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Sample"));

        /// <summary>
        /// A new Guid in N form, 32 hex digits, keeps the folders of different instances apart, so
        /// a copy never meets existing files.
        /// </summary>
        public string Kits { get; } = Path.Combine(Path.GetTempPath(), "garvotia-" + Guid.NewGuid().ToString("N"));

        public string Src => Path.Combine(Kits, "FooSDK", "src");

        public Reporter Reporter { get; } = new Reporter();

        /// <summary>
        /// Only sets VSINSTALLDIR when it is unset, so a value already present in the environment
        /// is kept.
        /// </summary>
        static SampleTree()
        {
            // MSBuild is taken from the stand-in Visual Studio folder, as from a developer prompt.
            if (Environment.GetEnvironmentVariable("VSINSTALLDIR") == null)
                Environment.SetEnvironmentVariable("VSINSTALLDIR", Path.GetFullPath(Path.Combine(SourceFolder, "..", "..", "stubs", "VisualStudio")));
        }

        public SampleTree()
        {
            Copy(SourceFolder, Kits);
        }

        /// <summary>
        /// Every call makes a new RootFile from the current state of the files, and all calls share
        /// one Reporter, so errors pile up across calls.
        /// </summary>
        public RootFile Read()
        {
            var root = new RootFile();
            root.Read(Src, "Build.abc", Reporter);
            return root;
        }

        /// <summary>
        /// Creates the missing parent folders, replaces any existing file, and returns the full
        /// path.
        /// </summary>
        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(Src, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Recursive: folders named bin or obj are skipped at every depth, so build output from the
        /// sample never reaches the copy.
        /// </summary>
        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
            {
                var name = Path.GetFileName(dir);
                if (name != "bin" && name != "obj")
                    Copy(dir, Path.Combine(to, name));
            }
        }

        public void Dispose()
        {
            // Only IOException is ignored; any other exception from the delete propagates to the
            // test.
            try { Directory.Delete(Kits, true); } catch (IOException) { }
        }
    }

    public sealed class Reporter : IBuildControlReporter
    {
        public List<string> Messages { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Without arguments the text is kept as it is, so braces in a plain message such as "a
        /// {b}" cannot make string.Format throw.
        /// </summary>
        static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);

        public void FailedToLoadFile(string fileName) => Errors.Add("Failed to load " + fileName);
        public void FailedToLoadFile(string fileName, string reason) => Errors.Add("Failed to load " + fileName + ": " + reason);
        /// <summary>
        /// Each list is locked on itself, so reports that arrive at the same time from parallel
        /// processing do not corrupt it.
        /// </summary>
        public void Report(string format, params object[] args) { lock (Messages) Messages.Add(Format(format, args)); }
        public void ReportWarning(string format, params object[] args) { lock (Warnings) Warnings.Add(Format(format, args)); }
        public void ReportError(string format, params object[] args) { lock (Errors) Errors.Add(Format(format, args)); }
    }
}
