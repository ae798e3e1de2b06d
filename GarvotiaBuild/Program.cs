/*
 * Parses the command line into build options, a set of ProcessCommands flags, an optional root
 * file, unit path and kit file, then runs them against the build tree. When no root file is given,
 * FindRootFile searches upward from the current folder and may also choose the unit. Ctrl+C is
 * turned into a cancellation token carried by the arguments. Run reads the RootFile and passes the
 * commands to the whole product or to one matching subsystem, module or component. It then runs
 * the build-info, solution-removal and kit steps. The exit code is 0 on success, 1 on failure or
 * cancellation, and 2 for a bad command line or a missing root file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// The command-line start of the build control library:
    /// GarvotiaBuild.exe [root Build.abc] command... [options]. The projects that the library
    /// generates call it in their own folder as "-updateversion" and "-restoreversion -i -target X".
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed for -?, -h and -help, and after every command-line error message.
        /// </summary>
        const string Usage =
@"Usage: GarvotiaBuild.exe [<root .abc file>] <command>... [options]
Commands: AnalyseDependencies, WriteSingleSolution, Clean, Build, Install, BuildAndInstall,
          UpdateVersion, RestoreVersion, RunUnitTests (any ProcessCommands name, any case)
  -unit <path>        process only this subsystem, module or component (path below src)
  -target <config>    build configuration (default Release)
  -toolsversion <n>   major version of the Visual Studio (MSBuild) tools (default 17)
  -parallel           build components in parallel, critical path first
  -stoponerror        stop at the first failing component
  -v, -vv             verbose, very verbose output
  -forcerebuild       rebuild kits and outputs even when up to date
  -flare              update the online help's flare files (O file instructions)
  -warnings           collect the build warning statistics (AutoBuildWarningLog.csv)
  -buildable          write buildable solutions (with the generated install/prebuild projects)
  -tfs                add the generated files to the TFS workspace
  -allowoutoforder    only warn when a component depends on a later one
  -buildinfo          write the build info file into the product folder
  -removesolution     remove the generated single solutions
  -kit <file.wsx>     build the installation kit from the kit definition
  -updateversion, -restoreversion, -i   same as UpdateVersion, RestoreVersion, Install
Without a root file the tree is found from the current folder (a folder below ...SDK\src).";

        public static int Main(string[] argv)
        {
            // Defaults apply until an option overrides them; when an option is repeated, the last
            // value wins.
            var args = new BuildControlArguments { Target = "Release", ToolsVersion = 17 };
            var commands = ProcessCommands.None;
            string rootFileName = null, unitPath = null, kitFile = null;
            bool buildInfo = false, removeSolution = false;

            // Options that take a value read it with argv[++i], which also skips that value in the
            // loop. A value missing at the end, such as a trailing "-target", indexes past argv
            // and is caught below.
            for (int i = 0; i < argv.Length; i++)
            {
                var arg = argv[i];
                try
                {
                    // Options match in any case, and commands are ORed together, so "Build -i"
                    // gives Build | Install.
                    switch (arg.ToLowerInvariant())
                    {
                        case "-unit": unitPath = argv[++i]; break;
                        case "-target": args.Target = argv[++i]; break;
                        case "-toolsversion": args.ToolsVersion = int.Parse(argv[++i]); break;
                        case "-parallel": args.ParallelProcessing = true; break;
                        case "-stoponerror": args.AbortOnError = true; break;
                        case "-v": args.IsVerbose = true; break;
                        case "-vv": args.IsVerbose = args.IsVeryVerbose = true; break;
                        case "-forcerebuild": args.ForceRebuild = true; break;
                        case "-flare": args.UpdateFlareInputFiles = true; break;
                        case "-warnings": args.CollectWarningStats = true; break;
                        case "-buildable": args.GenerateBuildableSolutions = true; break;
                        case "-tfs": args.WriteSolutionInTFS = true; break;
                        case "-allowoutoforder": args.AllowOutOfOrderBuildDependencies = true; break;
                        case "-buildinfo": buildInfo = true; break;
                        case "-removesolution": removeSolution = true; break;
                        case "-kit": kitFile = argv[++i]; break;
                        case "-updateversion": commands |= ProcessCommands.UpdateVersion; break;
                        case "-restoreversion": commands |= ProcessCommands.RestoreVersion; break;
                        case "-i": commands |= ProcessCommands.Install; break;
                        // Help ends the run at once with exit code 0, ignoring any arguments that
                        // follow.
                        case "-?": case "-h": case "-help": Console.WriteLine(Usage); return 0;
                        default:
                            ProcessCommands command;
                            // A bare word is first tried as a ProcessCommands name, ignoring case.
                            // If that fails, the first existing file becomes the root file. A
                            // second file, or any unknown word or dash option, ends the run with
                            // exit code 2.
                            if (!arg.StartsWith("-") && Enum.TryParse(arg, true, out command))
                                commands |= command;
                            else if (!arg.StartsWith("-") && rootFileName == null && File.Exists(arg))
                                rootFileName = Path.GetFullPath(arg);
                            else
                                return WrongCommandLine("Unknown command or option '{0}'.", arg);
                            break;
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
                {
                    // Only value problems reach here: a missing value (IndexOutOfRangeException),
                    // or a -toolsversion value that is not a number or does not fit in an int.
                    return WrongCommandLine("Missing or wrong value for option '{0}'.", arg);
                }
            }

            var reporter = new ConsoleReporter();
            // The search runs only when no root file was given. It may also set unitPath from the
            // current folder, but only if -unit was not given.
            if (rootFileName == null && (rootFileName = FindRootFile(Environment.CurrentDirectory, ref unitPath)) == null)
            {
                reporter.ReportError("No root file given, and none found above {0}", Environment.CurrentDirectory);
                return 2;
            }

            // The handler sets e.Cancel so the process keeps running, letting the work stop at its
            // token checks. The resulting OperationCanceledException becomes exit code 1.
            using (var cancellation = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    reporter.ReportWarning("Cancelling ...");
                    cancellation.Cancel();
                };
                args.CancellationToken = cancellation.Token;

                try
                {
                    // Run's success maps to exit code 0 and its failure to 1.
                    return Run(rootFileName, unitPath, commands, kitFile, buildInfo, removeSolution, args, reporter) ? 0 : 1;
                }
                catch (OperationCanceledException)
                {
                    reporter.ReportError("Cancelled.");
                    return 1;
                }
            }
        }

        /// <summary>
        /// Tells what is wrong with the command line, with the usage; returns the exit code for it.
        /// </summary>
        static int WrongCommandLine(string format, string arg)
        {
            // The format holds one placeholder for the offending argument.
            Console.Error.WriteLine(format, arg);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        static bool Run(string rootFileName, string unitPath, ProcessCommands commands, string kitFile, bool buildInfo, bool removeSolution,
            BuildControlArguments args, IBuildControlReporter reporter)
        {
            // The product version must be set before the tree is read.
            args.VersionHelper = new VersionHelper();
            var root = new RootFile();
            root.Read(Path.GetDirectoryName(rootFileName), Path.GetFileName(rootFileName), reporter);
            if (!root.LoadedCorrectly)
            {
                reporter.ReportError("Root file {0} could not be loaded: {1}", rootFileName, root.ErrorReason);
                return false;
            }
            // A version read from the Wix file replaces the default helper; when the read returns
            // null, the default is kept.
            args.VersionHelper = root.TryGetVersionFromWixFile() ?? args.VersionHelper;
            args.FlareContentPath = root.FlareContentPath;
            // Either version command enables version updating.
            args.IsUpdateVersionEnabled = (commands & (ProcessCommands.UpdateVersion | ProcessCommands.RestoreVersion)) != 0;
            reporter.Report("Product {0}: {1} components", root.Name, root.GetComponents().Count());

            bool success = true;
            // With no unit, the whole product is processed.
            if (unitPath == null)
                success = root.ProcessUnit(commands, root.ProductPath, args.Target, args, reporter, null);
            else
            {
                // Both sides have backslashes turned into slashes and outer slashes trimmed, so
                // "\Sub\Mod\" and "Sub/Mod" both match a LocalPath of "Sub/Mod". The final
                // comparison is case-sensitive.
                var unitName = unitPath.Replace('\\', '/').Trim('/');
                Func<BuildControlUnit, bool> isUnit = u => u.LocalPath.Replace('\\', '/').Trim('/') == unitName;
                var subsystem = root.Subsystems.FirstOrDefault<SubsystemFile>(isUnit);
                var module = root.Subsystems.SelectMany(s => s.Modules).FirstOrDefault<ModuleFile>(isUnit);
                var component = root.GetComponents().FirstOrDefault<ComponentFile>(isUnit);
                // A subsystem match is taken before a module match, and a module match before a
                // component match.
                if (subsystem != null)
                    success = subsystem.ProcessUnit(commands, root.ProductPath, args.Target, args, reporter, null);
                else if (module != null)
                    success = module.ProcessUnit(commands, root.ProductPath, args.Target, args, reporter, null);
                else if (component != null)
                    success = component.ProcessUnit(commands, root.ProductPath, args.Target, args, reporter);
                else
                {
                    reporter.ReportError("No subsystem, module or component [{0}] in {1}", unitPath, rootFileName);
                    return false;
                }
            }

            // The follow-up steps run in this fixed order, each only if everything before it
            // succeeded.
            if (success && buildInfo)
                success = root.WriteBuildInfo(args, reporter);
            if (success && removeSolution)
                success = root.RemoveSingleSolution(reporter);
            if (success && kitFile != null)
                success = root.BuildInstallationKit(args, reporter, Path.GetFullPath(kitFile), new ConsoleProgressReporter());

            if (success)
                reporter.Report("Done.");
            else
                reporter.ReportError("Failed.");
            return success;
        }

        /// <summary>
        /// Finds Build.abc in the ...SDK\src folder above the given folder, and the unit that folder
        /// belongs to (null for the src folder itself).
        /// </summary>
        static string FindRootFile(string folder, ref string unitPath)
        {
            // The walk goes up one parent at a time; at the drive root Path.GetDirectoryName
            // returns null and the loop ends.
            for (var dir = folder; dir != null; dir = Path.GetDirectoryName(dir))
            {
                var parent = Path.GetDirectoryName(dir);
                // A folder matches when it is named src (any case), its parent's name ends with
                // SDK, and it contains Build.abc. For example, starting in C:\X\FooSDK\src\Sub\Mod
                // gives C:\X\FooSDK\src\Build.abc.
                if (Path.GetFileName(dir).Equals("src", StringComparison.OrdinalIgnoreCase) && parent != null &&
                    Path.GetFileName(parent).EndsWith("SDK", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(dir, "Build.abc")))
                {
                    // A -unit given on the command line is kept. When the start folder is src
                    // itself, unitPath stays null and the whole product is processed.
                    if (dir != folder && unitPath == null)
                        unitPath = PathUtils.GetRelativePath(dir, folder);
                    return Path.Combine(dir, "Build.abc");
                }
            }
            return null;
        }

        /// <summary>
        /// Each line is written under a lock on the reporter, so lines from concurrent callers do
        /// not interleave.
        /// </summary>
        class ConsoleReporter : IBuildControlReporter
        {
            /// <summary>
            /// Without arguments the text is printed as is, so a message such as "a {b}" is not
            /// parsed as a format string and cannot throw.
            /// </summary>
            static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);

            public void FailedToLoadFile(string fileName) => ReportError("Failed to load file {0}", fileName);

            public void FailedToLoadFile(string fileName, string reason) => ReportError("Failed to load file {0}: {1}", fileName, reason);

            public void Report(string format, params object[] args)
            {
                // Trailing newlines are trimmed so that WriteLine does not add blank lines.
                lock (this) Console.WriteLine(Format(format, args).TrimEnd('\n'));
            }

            public void ReportWarning(string format, params object[] args)
            {
                lock (this) Console.WriteLine("Warning: " + Format(format, args).TrimEnd('\n'));
            }

            public void ReportError(string format, params object[] args)
            {
                // Errors go to standard error; reports and warnings go to standard output.
                lock (this) Console.Error.WriteLine("Error: " + Format(format, args).TrimEnd('\n'));
            }
        }

        /// <summary>
        /// Prints one line per progress step, such as "Kit: 3/10". Reset must come first, since it
        /// sets the name and total used by SetProgress.
        /// </summary>
        class ConsoleProgressReporter : IProgressReporter
        {
            string m_workName;
            int m_totalCount;

            public void Reset(string workName, int totalCount)
            {
                m_workName = workName;
                m_totalCount = totalCount;
                Console.WriteLine("{0} ...", workName);
            }

            /// <summary>
            /// Errors are written at once, without the work name.
            /// </summary>
            public void AddError(string error) => Console.Error.WriteLine("Error: " + error);

            public void SetProgress(int progress) => Console.WriteLine("{0}: {1}/{2}", m_workName, progress, m_totalCount);
        }
    }
}
