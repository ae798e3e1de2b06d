/*
 * Loads one build component from the Build.abc file in its directory, finds its solution, and
 * turns the solution's projects plus two generated projects (prebuild and install) into
 * dependency-graph nodes. After Read succeeds, ProcessUnit runs the per-component pipeline of
 * clean, version update, MSBuild build, install and unit tests. Each of those steps launches an
 * external tool through RunProcess in the component directory. Install works from the file
 * instructions read from Build.abc and generates interop, policy and manifest artifacts before it
 * copies and registers files. The same data also feeds Wix kit generation and the generated
 * solution and project files, while warning statistics are shared through a CSV beside the
 * solution file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using System.Collections;
using System.Text.RegularExpressions;

using Microsoft.Win32;
using System.Dynamic;
using Microsoft.TeamFoundation.VersionControl.Client;

using Garvotia.MelraVia.BuildControl.Installer;
using Garvotia.MelraVia.BuildControl.Solution;
using System.Resources;
using System.Diagnostics;
using System.Management;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Note - once a component is read, the Id is consider unique
    /// </summary>
    [DebuggerDisplay("Component [{LocalPath}]")]
    public class ComponentFile : BuildControlUnit, IDependencyGraphNode
    {
        /// <summary>
        /// Subsystem and module names given at construction; they are passed to the MSBuild warning
        /// logger and stored in newly created warning statistics, and both are "&lt;unknown&gt;"
        /// with the parameterless constructor.
        /// </summary>
        readonly string m_subSystemName;
        readonly string m_moduleName;

        /// <summary>
        /// The index in the component list in a product collection.
        /// </summary>
        public int IndexInBuild { get; private set; }

        /// <summary>
        /// Name of the warning statistics CSV; GetWarningLogFile places it in the solution file's
        /// directory, so the build logger, LoadWarningStats, Clean and RunUnitTests all address the
        /// same file.
        /// </summary>
        internal static readonly string WarningLogFileName = "AutoBuildWarningLog.csv";

        /// <summary>
        /// Warning statistics for this component; null until LoadWarningStats succeeds, which Read
        /// calls only when a solution file was found, and replaced after each build that collects
        /// warnings and after Clean deletes the log.
        /// </summary>
        ErrorStats m_errorStats;

        /// <summary>
        /// Projects read from the solution; the list instance never changes, ReadProjects clears
        /// and refills it, and the generated prebuild and install projects are kept in their own
        /// properties instead of here.
        /// </summary>
        readonly List<ProjectFile> m_projects = new List<ProjectFile>();

        public ComponentFile(string subSystemName, string moduleName)
        {
            m_subSystemName = subSystemName;
            m_moduleName = moduleName;
        }

        public ComponentFile() : this("<unknown>", "<unknown>")
        {
        }

        /// <summary>
        /// A single component is its own only member, so enumerating components over a tree of
        /// build units yields this instance exactly once.
        /// </summary>
        public override IEnumerable<ComponentFile> GetComponents()
        {
            yield return this;
        }

        /// <summary>
        /// Assigns the current running index and advances it by one, so a walk over all units
        /// numbers components in walk order; e.g. runningIndex 5 gives IndexInBuild 5 and leaves 6
        /// for the next component.
        /// </summary>
        public override void SetComponentIndexes(ref int runningIndex)
        {
            IndexInBuild = runningIndex;
            runningIndex += 1;
        }

        /// <summary>
        /// Returns the CSV location beside the solution file, or null when the solution path has no
        /// directory part, as when SolutionFile is null; callers treat null as "warnings cannot be
        /// logged".
        /// </summary>
        private FileInfo GetWarningLogFile()
        {
            var dirName = Path.GetDirectoryName(SolutionFile);
            if (dirName == null)
                return null;

            return new FileInfo(Path.Combine(dirName, WarningLogFileName));
        }

        public string Owner { get; set; }

        public string State { get; set; }

        public string Workspace { get; set; }

        public string Command { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Full path of the solution, set by Read only when the workspace file exists; it stays
        /// null for a component whose Workspace is None.
        /// </summary>
        public string SolutionFile { get; set; }

        public ErrorStats ErrorStatistics => m_errorStats;

        /// <summary>
        /// Components this one depends on, derived from resolved project dependencies: unresolved
        /// ones are dropped, a resolution pointing at a project is mapped to that project's
        /// component, references back to this component are removed, and Distinct collapses
        /// duplicates. A component that did not load correctly reports no dependencies at all.
        /// </summary>
        public IEnumerable<ComponentFile> Dependencies
        {
            get
            {
                if (!LoadedCorrectly)
                    return new ComponentFile[0];

                IEnumerable<ProjectFile> projs = Projects;
                // The generated projects take part as well; the prebuild project is added only
                // together with the install project, and Union drops any project listed twice.
                if (PrebuildProject != null && InstallProject != null)
                    projs = Projects.Union(new[] { InstallProject, PrebuildProject });
                else if (InstallProject != null)
                    projs = Projects.Union(new[] { InstallProject });

                // Pairs each project with each of its dependencies so the filters below can look
                // at the dependency's resolution; a resolution names either a component directly
                // or a project whose component is used.
                return projs
                    .SelectMany(project => project.Dependencies, (project, dep) => new { project, dep })
                    .Where(a => a.dep.Resolution != null)
                    .Select(a => new { a.project, a.dep, depComp = a.dep.Resolution.Component ?? a.dep.Resolution.Project.Component })
                    .Where(a => a.depComp != this)
                    .Select(a => a.depComp)
                    .Distinct();
            }
        }

        public IList<Guid> ManualDependencies { get; set; }

        public Guid Id { get; set; }

        public IList<FileInstruction> FileInstructions { get; set; }

        public IList<string> Folders { get; set; }

        public IList<ShortcutInstruction> Shortcuts { get; set; }

        public IList<SystemVariableInstruction> SystemVariables { get; set; }

        public IList<RegistryInstruction> RegistryKeys { get; set; }

        public IList<SetupCommandInstruction> SetupCommands { get; set; }

        public IList<string> FileAssociations { get; set; }

        public IList<string> ImplicitFiles { get; set; }

        public ProjectFile InstallProject { get; set; }

        public ProjectFile PrebuildProject { get; set; }

        public IList<ProjectFile> Projects => m_projects;

        /// <summary>
        /// Yields solution projects first, then the install project and then the prebuild project
        /// when each exists; unlike Dependencies, each generated project is included on its own.
        /// </summary>
        public IEnumerable<ProjectFile> ProjectsWithInstallAndPrebuild()
        {
            foreach (var proj in Projects)
                yield return proj;

            if (InstallProject != null)
                yield return InstallProject;

            if (PrebuildProject != null)
                yield return PrebuildProject;
        }

        /// <summary>
        /// Parses Build.abc from BasePath\LocalPath and fills the component properties one field
        /// after another. The first required field that cannot be read sets ErrorReason and returns
        /// false, leaving later properties unset. It then resolves the workspace to a solution file
        /// and reads its projects. The result is LoadedCorrectly, which is false when unread data
        /// remains at the end of the file even though processing continues past that point.
        /// </summary>
        public bool Read(string basePath, string localPath, IBuildControlReporter reporter)
        {
            BasePath = basePath;
            LocalPath = localPath;

            FileName = Path.Combine(Path.Combine(BasePath, LocalPath), "Build.abc");

            // A missing directory is reported before any file access; FileName is already set, so
            // messages can show where Build.abc was expected.
            if (!Directory.Exists(Path.Combine(BasePath, LocalPath)))
            {
                ErrorReason = "Component directory doesn't exist";
                return false;
            }

            var reader = new Reader();
            // A non-empty error string from the reader means the file itself could not be opened
            // or parsed, and nothing else is read.
            var err = reader.Read(FileName);

            if (!string.IsNullOrEmpty(err))
            {
                ErrorReason = "Failed to open build.abc because: " + err;
                return false;
            }

            var fileType = reader.ReadEntry("FileType", out err);
            if (fileType == null)
            {
                ErrorReason = "Invalid FileType entry for Cmoponent because " + err;
                return false;
            }

            // Only a file that declares the type Component is accepted; any other FileType value
            // rejects the whole file.
            if (fileType != "Component")
            {
                ErrorReason = "Field 'Component' was invalid because " + err;
                return false;
            }

            Owner = reader.ReadEntry("Owner", out err);
            if (Owner == null)
            {
                ErrorReason = "Field 'Owner' could not be read because " + err;
                return false;
            }

            State = reader.ReadEntry("State", out err);
            if (State == null)
            {
                ErrorReason = "Field 'State' was invalid because " + err;
                return false;
            }

            // The GUID becomes Id, which is treated as unique once read. A present but unparsable
            // value yields a message quoting it, e.g. Field 'Guid' had invalid value "abc"; an
            // absent value shows empty quotes and appends the reader's error.
            var guidStr = reader.ReadEntry("GUID", out err);
            Guid guid;
            if (guidStr == null || !Guid.TryParse(guidStr, out guid))
            {
                ErrorReason = "Field 'Guid' had invalid value \"" + guidStr + "\"";
                if (guidStr == null)
                    ErrorReason += " because " + err;
                return false;
            }

            Id = guid;

            // Workspace and Command are trimmed, so surrounding spaces affect neither the solution
            // lookup nor the program split in ProcessCustomCommand; an empty Workspace is valid
            // and triggers the solution search further down.
            Workspace = reader.ReadEntry("Workspace", out err, false)?.Trim();
            if (Workspace == null)
            {
                ErrorReason = "Field 'Workspace' was invalid because " + err;
                return false;
            }

            Command = reader.ReadEntry("Command", out err, false)?.Trim();
            if (Command == null)
            {
                ErrorReason = "Field 'Command' was invalid because " + err;
                return false;
            }

            Description = reader.ReadMultilineEntry("Description", out err, false);
            if (Description == null)
            {
                ErrorReason = "Field 'Description' was invalid because " + err;
                return false;
            }

            // Manual dependencies are component GUIDs; ResolveSolutionDependencies later turns
            // each one into a ComponentManual dependency on every solution project and on the
            // install project.
            ManualDependencies = reader.ReadManualDependencies(out err);
            if (ManualDependencies == null)
            {
                ErrorReason = "Malformed guids in manual dependencies because " + err;
                return false;
            }


            ImplicitFiles = reader.ReadLines("ImplicitFiles", out err, false);
            if (ImplicitFiles == null)
            {
                ErrorReason = "Field 'ImplicitFiles' was invalid because " + err;
                return false;
            }

            // File instructions drive both install and kit generation; a null list means the
            // section could not be read, while individually invalid instructions are handled in
            // the loop below.
            FileInstructions = reader.ReadFileInstructions(false, out err);
            if (FileInstructions == null)
            {
                ErrorReason = "No file instructions could be found because: " + err;
                return false;
            }

            // Extra policy instructions are gathered in a separate list and appended after the
            // loop, because adding to a List<T> while a foreach enumerates it throws.
            var fileinstructionslistnew = new List<FileInstruction>();
            bool oke = true;

            foreach (var f in this.FileInstructions)
            {
                // The non-short-circuit &= calls Read on every instruction even after one fails,
                // so each invalid instruction gets its own InvalidReason for the summary below.
                oke &= f.Read(this, reporter);

                // Each assembly registered in the GAC gets two more instructions that copy its
                // publisher policy config and policy assembly into bin\Policy; Install later
                // creates those files with CreatePublisherPolicyFile before its copy stage.
                if (f.RegisterGacAfterInstall)
                {
                    // Check if we already have a non-standard policy setup defined, if so, don't add our own policy 
                    if (f.Source.Contains("ASTStrongNameUtils.dll")) // ugly hack but it can't be helped
                        continue;

                    // Copy policy files to dir to insatll in 
                    var sourceDir = Path.GetDirectoryName(f.Source);

                    // Policy names use the major and minor numbers of
                    // VersionHelper.AssemblyVersion; for version 17.8 and source bin\Foo.dll this
                    // gives bin\policy.17.8.Foo.config and bin\policy.17.8.Foo.dll.
                    // GeneratePublisherPolicyFile names its output from the assembly's own
                    // version, so both must share major and minor for the copy to find the files.
                    string policyFile = Path.Combine(sourceDir, "policy." + VersionHelper.AssemblyVersion.Major.ToString() + "." + VersionHelper.AssemblyVersion.Minor.ToString() + "." + Path.GetFileNameWithoutExtension(f.Source) + ".config");
                    string policyAssembly = Path.Combine(sourceDir, "policy." + VersionHelper.AssemblyVersion.Major.ToString() + "." + VersionHelper.AssemblyVersion.Minor.ToString() + "." + Path.GetFileNameWithoutExtension(f.Source) + ".dll");
                    var addfileinstruction = new FileInstruction(policyFile, @"bin\Policy", BuildTarget.Product, true, true, false, this, reporter, Path.Combine("..", ProductName));
                    fileinstructionslistnew.Add(addfileinstruction);

                    addfileinstruction = new FileInstruction(policyAssembly, @"bin\Policy", BuildTarget.Product, true, true, true, this, reporter, Path.Combine("..", ProductName));
                    fileinstructionslistnew.Add(addfileinstruction);
                }
            }

            foreach (var f in fileinstructionslistnew)
            {
                FileInstructions.Add(f);
            }
            // Invalid file instructions only record ErrorReason here and do not stop reading; Read
            // can still return true, and Install and kit generation skip the invalid instructions
            // themselves.
            if (!oke)
            {
                var invalidfileinstructions = this.FileInstructions.Where(fi => !fi.IsValid);
                // Builds one line per invalid instruction as file name, colon and reason, so a
                // component with two bad entries gets a three-line ErrorReason including the
                // heading.
                var invalidfileinstructionsyreasons = invalidfileinstructions.Select(fi => string.Format("{0}: {1}", System.IO.Path.GetFileName(fi.Source), fi.InvalidReason));
                this.ErrorReason = "Invalid file instructions:" + Environment.NewLine + string.Join(Environment.NewLine, invalidfileinstructionsyreasons);
            }
            Folders = reader.ReadLines("Folders", out err, false);
            if (Folders == null)
            {
                ErrorReason = "Field 'Folders' was invalid because: " + err;
                return false;
            }

            Shortcuts = reader.ReadShortcuts(this, reporter, out err);
            if (Shortcuts == null)
            {
                ErrorReason = "Field 'ShortCuts' was invalid because: " + err;
                return false;
            }

            SystemVariables = reader.ReadSystemVariables(this, reporter, out err);
            if (SystemVariables == null)
            {
                ErrorReason = "Field 'SystemVariables' was invalid because: " + err;
                return false;
            }

            RegistryKeys = reader.ReadRegistryKeys(this, reporter, out err);
            if (RegistryKeys == null)
            {
                ErrorReason = "Field 'RegistryKeys' was invalid because: " + err;
                return false;
            }

            SetupCommands = reader.ReadSetupCommands(this, reporter, out err);
            if (SetupCommands == null)
            {
                ErrorReason = "Field 'SetupCommands' was invalid because: " + err;
                return false;
            }

            FileAssociations = reader.ReadLines("FileAssociations", out err, false);
            if (FileAssociations == null)
            {
                ErrorReason = "Field 'FileAssociations' was invalid because: " + err;
                return false;
            }

            // Any data left after the last section marks the component as not loaded correctly;
            // reading continues so the workspace is still resolved, but Dependencies and
            // ReadProjects then treat the component as empty.
            LoadedCorrectly = reader.AtEnd();
            if (!LoadedCorrectly)
            {
                ErrorReason = "Unknown data in build.abc file";
            }

            // Quotes are removed only to build the path; Workspace keeps its original text. For
            // Workspace "App.sln" and LocalPath Comp the candidate is BasePath\Comp\App.sln.
            var workSpace = Workspace.Replace("\"", "");
            var workspaceFile = Path.Combine(BasePath, LocalPath, workSpace);
            // An empty Workspace picks the first *.sln in the component directory and stores its
            // name without extension, so later checks see a name instead of an empty string. With
            // no solution present the path stays empty, the existence check fails and Read returns
            // false.
            if (Workspace == "")
            {
                workspaceFile = Directory.EnumerateFiles(Path.Combine(BasePath, LocalPath), "*.sln").FirstOrDefault() ?? "";
                Workspace = Path.GetFileNameWithoutExtension(workspaceFile);
            }
            // The value None, in any letter case, means the component has no solution:
            // SolutionFile stays unset, Build and Clean skip MSBuild, and no warning statistics
            // are loaded.
            if (!StrEq(Workspace, "None"))
            {
                if (File.Exists(workspaceFile))
                {
                    SolutionFile = workspaceFile;
                    LoadWarningStats();
                }
                else
                {
                    reporter.ReportError("Component \"{0}\": Workspace file {1} does not exist. If no workspace is intended, specify 'Workspace: None' in the abc file", this.LocalPath, Workspace);
                    ErrorReason = "Missing workplace file";
                    return false;
                }
            }

            // Projects are read even after leftover data was found; ReadProjects then only reports
            // the component and returns, and Read returns the false LoadedCorrectly.
            ReadProjects(reporter);

            return LoadedCorrectly;
        }

        /// <summary>
        /// Runs the requested steps in fixed order: Clean, UpdateVersion, Build, Install,
        /// RestoreVersion, RunUnitTests. The first failing step ends the run with false. When
        /// RestoreVersion is requested and Build or Install fails, the version is restored before
        /// returning, so updated version files are not left behind; a failure in Clean or
        /// UpdateVersion returns without restoring.
        /// </summary>
        public bool ProcessUnit(
            ProcessCommands commands,
            string targetDir,
            string configuration,
            BuildControlArguments args,
            IBuildControlReporter reporter)
        {

            // Commands is a flag set and each step tests its own bit, so e.g. Build combined with
            // Install runs only those two steps, still in the order shown here.
            if ((commands & ProcessCommands.Clean) != 0)
            {
                if (!Clean(configuration, args, reporter))
                    return false;
            }
            if ((commands & ProcessCommands.UpdateVersion) != 0)
            {
                if (!UpdateVersion(targetDir, args, reporter))
                    return false;
            }
            if ((commands & ProcessCommands.Build) != 0)
            {
                if (!Build(configuration, args, reporter))
                {
                    if ((commands & ProcessCommands.RestoreVersion) != 0)
                        this.RestoreVersion(targetDir, args, reporter);
                    return false;
                }
            }
            if ((commands & ProcessCommands.Install) != 0)
            {
                if (!Install(targetDir, args, reporter))
                {
                    if ((commands & ProcessCommands.RestoreVersion) != 0)
                        this.RestoreVersion(targetDir, args, reporter);
                    return false;
                }
            }
            if ((commands & ProcessCommands.RestoreVersion) != 0)
            {
                if (!RestoreVersion(targetDir, args, reporter))
                    return false;
            }
            // Unit tests run last, after installing and restoring the version, and their outcome
            // becomes the result of the whole call.
            if ((commands & ProcessCommands.RunUnitTests) != 0)
            {
                return RunUnitTests(targetDir, args, reporter);
            }

            return true;
        }

        /// <summary>
        /// Collects test assemblies from file instructions whose source is a .dll, whose
        /// instruction starts with T and whose target starts with UnitTest, all compared
        /// case-insensitively, and runs those found at the first copy instruction's source path. No
        /// test assemblies means success. Results are written into ErrorStatistics, which is saved
        /// back to the warning log when a log location exists.
        /// </summary>
        bool RunUnitTests(string targetDir, BuildControlArguments args, IBuildControlReporter reporter)
        {
            var basePath = Path.Combine(BasePath, LocalPath);
            var testFiles = new List<string>();

            foreach (var fi in FileInstructions)
            {
                if (!Path.GetExtension(fi.Source).Equals(".dll", StringComparison.CurrentCultureIgnoreCase))
                    continue;
                if (!fi.Instruction.StartsWith("T", StringComparison.CurrentCultureIgnoreCase))
                    continue;

                if (!fi.Target.StartsWith("UnitTest", StringComparison.CurrentCultureIgnoreCase))
                    continue;

                // Only the first copy instruction is consulted; its source is resolved against the
                // component directory, and a file that does not exist there is silently left out.
                var file = fi.CopyInstructions[0].GetSourceFullPath(args, basePath);
                if (File.Exists(file))
                    testFiles.Add(file);
            }
            if (!testFiles.Any())
                return true;

            var logfile = GetWarningLogFile();

            var ut = new UnitTestRunner(args, reporter);
            bool ok = ut.Run(Name, testFiles, ErrorStatistics, args.CancellationToken);
            if (CanLogWarnings)
                ErrorStatistics.SaveToDisk(logfile.FullName);

            return ok;
        }


        /// <summary>
        /// Delegates version stamping to args.VersionHelper, which receives this component and the
        /// arguments; the helper's result is returned unchanged.
        /// </summary>
        public bool UpdateVersion(string targetDir, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (args.IsVeryVerbose)
            {
                reporter.Report("[{0}] Updating version ...\n", LocalPath);
            }

            var basePath = Path.Combine(BasePath, LocalPath);
            bool res = true;

            res = args.VersionHelper.UpdateFileVersion(this, args, reporter);

            return res;
        }

        /// <summary>
        /// Counterpart of UpdateVersion; ProcessUnit also calls it after a failed Build or Install
        /// so that version changes are undone before reporting failure.
        /// </summary>
        public bool RestoreVersion(string targetDir, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (args.IsVeryVerbose)
            {
                reporter.Report("[{0}] Restoring version ...\n", LocalPath);
            }

            var basePath = Path.Combine(BasePath, LocalPath);
            bool res = true;
            res = args.VersionHelper.RestoreOriginalVersion(this, args, reporter);

            return res;
        }

        /// <summary>
        /// Installs the component into targetDir in stages: custom command with manifest embedding,
        /// interop assemblies, type library export, WinForms wrappers, publisher policies, file
        /// copy, ActiveX registration, COM registration and GAC registration. Each stage runs only
        /// while res is still true, so a failed stage skips all later ones, but within a stage
        /// every instruction is tried. Stages before the copy work on source files in the component
        /// directory; stages after it work on the copied files in targetDir.
        /// </summary>
        public bool Install(string targetDir, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (args.IsVeryVerbose)
            {
                reporter.Report("[{0}] Installing ...\n", LocalPath);
            }

            var basePath = Path.Combine(BasePath, LocalPath);
            bool res = true;

            // The custom command runs only when Command has text; its success gates every later
            // stage, starting with embedding manifests into the component's executables.
            if (!String.IsNullOrWhiteSpace(Command))
            {
                res = ProcessCustomCommand(args, reporter);

                if (res)
                {
                    var delayEmbeddedManifest = new List<string>();
                    // En los ejecutables hay que embeber el manifiesto
                    var ExecutablesInstructions = FileInstructions.Where(f => f.Source.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase) && f.IsValid);
                    // Each executable is embedded once even if several instructions name it, since
                    // the list tracks paths already handled; a failed embed is reported but leaves
                    // res unchanged.
                    foreach (var fi in ExecutablesInstructions)
                    {
                        string exeFile = fi.CopyInstructions[0].GetSourceFullPath(args, basePath);
                        if (!delayEmbeddedManifest.Contains(exeFile))
                        {
                            EmbedManifest(exeFile, Description, args, reporter);
                            delayEmbeddedManifest.Add(exeFile);
                        }
                    }
                    delayEmbeddedManifest.Clear(); // por si habia que relanzar
                }
            }

            if (FileInstructions != null)
            {
                // process interrop
                if (res)
                {
                    // Interop assemblies are generated beside the COM DLL in the source directory,
                    // so they exist by the time the copy stage runs.
                    foreach (var fi in FileInstructions.Where(f => f.IsValid && f.CreateInteropAssembly))
                    {
                        args.CancellationToken.ThrowIfCancellationRequested();

                        // Stages that need exactly one file per instruction reject instructions
                        // with more copy instructions; e.g. a count of 2 reports an error, sets
                        // res to false and moves on to the next instruction.
                        if (fi.CopyInstructions.Count != 1)
                        {
                            reporter.ReportError("Cannot create interop assembly when number of copy instructions is {0}", fi.CopyInstructions.Count);
                            res = false;
                            continue;
                        }
                        string dllFile = fi.CopyInstructions[0].GetSourceFullPath(args, basePath);
                        if (!CreateInteropAssembly(dllFile, fi.DelaySignInteropAssembly, fi.MakeInteropAssemblyPrimary, args, reporter))
                        {
                            reporter.ReportError("Failed to create interop assembly for {0}", dllFile);
                            res = false;
                        }
                    }
                }

                // export type library
                if (res)
                {
                    foreach (var fi in FileInstructions.Where(f => f.IsValid && f.RegisterAssemblyComAfterInstall))
                    {
                        args.CancellationToken.ThrowIfCancellationRequested();

                        if (fi.CopyInstructions.Count != 1)
                        {
                            reporter.ReportError("Export of type library not supported when number of copy instructions is {0}", fi.CopyInstructions.Count);
                            res = false;
                            continue;
                        }
                        string dllFile = fi.CopyInstructions[0].GetSourceFullPath(args, basePath);
                        // res is left untouched on this path, so a DLL without a type library does
                        // not stop the remaining stages.
                        if (!ExportTypeLibrary(dllFile, args, reporter))
                        {
                            // ok since some dll doesn't have a type library
                            reporter.Report("Failed to export type library from {0}", dllFile);
                        }
                    }
                }


                // process axaximp
                if (res)
                {
                    foreach (var fi in FileInstructions.Where(f => f.IsValid && f.CreateWinFormsWrapperForActiveX))
                    {
                        args.CancellationToken.ThrowIfCancellationRequested();

                        if (fi.CopyInstructions.Count != 1)
                        {
                            reporter.ReportError("Cannot create WinForms wrapper when number of copy instructions is {0}", fi.CopyInstructions.Count);
                            res = false;
                            continue;
                        }
                        string dllFile = fi.CopyInstructions[0].GetSourceFullPath(args, basePath);
                        if (!CreateWinFormsWrapper(dllFile, args, reporter))
                        {
                            reporter.ReportError("Failed to create WinForms wrapper for {0}", dllFile);
                            res = false;
                        }
                    }
                }

                // Create policy files
                if (res)
                {
                    // Policies are generated from the source assemblies before copying, so the
                    // policy config and assembly that Read added as extra file instructions exist
                    // when the copy stage reaches them.
                    foreach (var fi in FileInstructions.Where(f => f.IsValid && f.RegisterGacAfterInstall))
                    {
                        args.CancellationToken.ThrowIfCancellationRequested();

                        if (fi.CopyInstructions.Count != 1)
                        {
                            reporter.ReportError("GACing of assemblies not supported when number of copy instructions is {0}", fi.CopyInstructions.Count);
                            res = false;
                            continue;
                        }
                        // Skips the added policy entries themselves, recognised by a policy.
                        // source under a \bin\Policy target, so no policy is generated for a
                        // policy file.
                        if (fi.CopyInstructions[0].SourcePath.Contains("policy.") &&
                           fi.CopyInstructions[0].TargetPath.Contains(@"\bin\Policy"))
                            continue;

                        if (!CreatePublisherPolicyFile(fi.CopyInstructions[0].GetSourceFullPath(args, basePath), args, reporter))
                        {
                            reporter.ReportError("Failed to create publisher policy file for {0}", fi.CopyInstructions[0].GetSourceFullPath(args, basePath));
                            res = false;
                        }
                   }
                }

                // copy files
                if (res)
                {
                    // Every valid instruction is copied even after an earlier copy fails, and
                    // cancellation is checked after each file. Invalid instructions are reported
                    // and skipped without affecting res.
                    foreach (var fi in FileInstructions)
                    {
                        if (!fi.IsValid)
                        {
                            reporter.Report("Skipping {0}: {1}\n", fi.Source, fi.InvalidReason);
                            continue;
                        }

                        if (!fi.Install(this, basePath, targetDir, args, reporter))
                        {
                            // keep processing
                            res = false;
                        }
                        args.CancellationToken.ThrowIfCancellationRequested();
                    }
                }

                // register active X
                if (res)
                {
                    // Registration uses the copied file in targetDir, which is why it has to come
                    // after the copy stage.
                    foreach (var fi in FileInstructions.Where(f => f.RegisterNativeComAfterInstall && f.IsValid))
                    {
                        args.CancellationToken.ThrowIfCancellationRequested();

                        if (fi.CopyInstructions.Count != 1)
                        {
                            reporter.ReportError("Registration of ActiveX not supported when number of copy instructions is {0}", fi.CopyInstructions.Count);
                            res = false;
                            continue;
                        }
                        string dllFile = fi.CopyInstructions[0].GetTargetFullPath(args, targetDir);
                        if (!RegisterActiveX(dllFile, args, reporter))
                        {
                            reporter.ReportError("Failed to register {0}", dllFile);
                            res = false;
                        }

                    }
                }


                // register assembly com
                if (res)
                {
                    foreach (var fi in FileInstructions.Where(f => f.IsValid && f.RegisterAssemblyComAfterInstall))
                    {
                        args.CancellationToken.ThrowIfCancellationRequested();

                        if (fi.CopyInstructions.Count != 1)
                        {
                            reporter.ReportError("Registration of COM Assemblies not supported when number of copy instructions is {0}", fi.CopyInstructions.Count);
                            res = false;
                            continue;
                        }
                        string dllFile = fi.CopyInstructions[0].GetTargetFullPath(args, targetDir);
                        // The GAC flag is passed on so that assemblies also placed in the GAC are
                        // registered for COM without a code base.
                        if (!RegisterAssemblyCom(dllFile, fi.RegisterGacAfterInstall, args, reporter))
                        {
                            reporter.ReportError("Failed to register {0}", dllFile);
                            res = false;
                        }

                    }
                }

                // register assembly in GAC
                if (res)
                {
                    foreach (var fi in FileInstructions.Where(f => f.IsValid && f.RegisterGacAfterInstall))
                    {
                        args.CancellationToken.ThrowIfCancellationRequested();

                        if (fi.CopyInstructions.Count != 1)
                        {
                            reporter.ReportError("GACing of assemblies not supported when number of copy instructions is {0}", fi.CopyInstructions.Count);
                            res = false;
                            continue;
                        }
                        string dllFile = fi.CopyInstructions[0].GetTargetFullPath(args, targetDir);
                        // The assembly matched by name here is excluded from GAC registration, in
                        // line with the same exclusion in Read and CreatePublisherPolicyFile.
                        if (dllFile.Contains("ASTStrongNameUtils.dll"))
                            continue;
                        if (!RegisterAssemblyInGac(dllFile, args, reporter))
                        {
                            reporter.ReportError("Failed to register in GAC {0}", dllFile);
                            res = false;
                        }

                    }
                }
            }

            if (args.IsVeryVerbose)
            {
                if (res)
                    reporter.Report("[{0}] Processed\n", LocalPath);
                else
                    reporter.Report("[{0}] Processing FAILED\n", LocalPath);
            }

            return res;
        }

        /// <summary>
        /// Builds the solution with MSBuild in the component directory. A Workspace of None means
        /// nothing to build and succeeds; a missing SolutionFile fails. Arguments are assembled as
        /// restore for ToolsVersion above 15, the Rebuild or Build target, the configuration,
        /// nologo, the optional warning logger and the solution file name. E.g. ToolsVersion 16, no
        /// forced rebuild, Release and C:\src\Comp\Comp.sln give /restore /t:Build
        /// /p:Configuration=Release  /nologo "Comp.sln".
        /// </summary>
        public bool Build(string configuration, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (StrEq(Workspace, "None"))
            {
                if (args.IsVerbose)
                {
                    reporter.Report("[{0}] No build\n", LocalPath);
                }
                return true;
            }

            if (string.IsNullOrEmpty(SolutionFile))
            {
                reporter.ReportError("[{0}] The solution file could not be found. Building is not possible", LocalPath);
                return false;
            }

            if (args.IsVerbose)
            {
                reporter.Report("[{0}] Building ...\n", LocalPath);
            }

            // Modern VS installations should always have at least vs-2019 installed
            var msBuildargs = new StringBuilder();

            if (args.ToolsVersion > 15)
                msBuildargs.Append("/restore ");

            if (args.ForceRebuild)
                msBuildargs.Append("/t:Rebuild ");
            else
                msBuildargs.Append("/t:Build ");

            msBuildargs.AppendFormat("/p:Configuration={0} ", configuration);
            msBuildargs.Append(" /nologo ");

            // The warning logger is this tool's own assembly, loaded by MSBuild through a
            // WarningLogger class whose parameters are separated by semicolons: log file,
            // component name, subsystem and module. Without a log location the build still runs,
            // only without statistics.
            if (args.CollectWarningStats)
            {
                var logger = Assembly.GetExecutingAssembly().Location;
                if (!File.Exists(logger))
                {
                    reporter.ReportError("Internal error: Cannot find warning statistics logger");
                    return false;
                }
                var logfile = GetWarningLogFile();

                if (logfile == null)
                {
                    reporter.ReportWarning("[{0}] Log file location cannot be determined. No warning stats will be collected", LocalPath);
                }
                else
                {
                    msBuildargs.AppendFormat("\"/logger:WarningLogger,{0};{1};{2};{3};{4}\" ", logger, logfile.FullName, Name, m_subSystemName, m_moduleName);
                }
            }

            // Only the file name is passed; RunProcess starts MSBuild in BasePath\LocalPath, the
            // directory where Read looked up the solution.
            if (!string.IsNullOrEmpty(SolutionFile))
            {
                msBuildargs.AppendFormat("\"{0}\"", Path.GetFileName(SolutionFile));
            }

            // Statistics are reloaded after the build whether it succeeded or not, so
            // ErrorStatistics reflects what the logger wrote during this run.
            bool result = ProcessBuild(msBuildargs.ToString(), args, reporter);
            if (args.CollectWarningStats)
                this.LoadWarningStats();
            return result;
        }

        /// <summary>
        /// Builds the Wix fragment for this component: one kit component per copied file, plus
        /// shortcuts, setup commands, registry keys, system variables and folders, then writes the
        /// fragment and returns what WriteWixFile returns, or null if writing throws. File
        /// associations are not emitted, only warned about.
        /// </summary>
        internal virtual IList<String> GenerateKitFragment(BuildControlArguments args, IBuildControlReporter reporter, KitContent kitContent)
        {
            WarnIfNotSupported(FileAssociations, "FileAssociations", reporter);

            KitFragment fragment = new KitFragment(this);

            if (args.IsVerbose)
                reporter.Report("Generating Wix source file for [{0}]\n", LocalPath);

            foreach (var fileInstr in FileInstructions)
            {
                // Indirect instructions are expanded first so that their copy instructions exist
                // before the inner loop enumerates them.
                if (fileInstr.IsIndirect)
                    fileInstr.ProcessIndirect(this, reporter);

                foreach (var copyInstr in fileInstr.CopyInstructions)
                {
                    // Optional files that were not produced are skipped instead of being added to
                    // the kit; other missing files still go to AddFile.
                    if (fileInstr.OptionalFile && !File.Exists(copyInstr.GetSourceFullPath(args, Path.Combine(BasePath, LocalPath))))
                    {
                        if (args.IsVerbose)
                        {
                            reporter.Report("Skipped optional file as it could not be found: {0}", copyInstr.GetSourceFullPath(args, Path.Combine(BasePath, LocalPath)));
                        }
                        continue;
                    }
                    // Omit generation of end user oriented config files when building the kits, we only need end user oriented config files for the install project
                    if (copyInstr.TargetPath.Contains(@"\bin\Policy\") &&
                        copyInstr.GetSourceFullPath(args, Path.Combine(BasePath, LocalPath)).EndsWith(".config"))
                        continue;

                    // A null result adds nothing to the fragment; for shortcuts a null result is
                    // also reported as a warning, whereas for files, registry keys and system
                    // variables it passes silently.
                    KitComponent com =
                        kitContent.AddFile(copyInstr, ProductPath, args, reporter);
                    if (com != null)
                    {
                        fragment.AddComponent(com);
                    }
                }
            }

            foreach (var s in Shortcuts)
            {
                KitComponent cp = kitContent.AddShortcut(s);
                if (cp != null)
                {
                    fragment.AddComponent(cp);
                }
                else
                {
                    reporter.ReportWarning("\"" + s.Command + "\" could not be found in the content for the shortcut " + s.Destination + ".");
                }
            }

            foreach (var s in SetupCommands)
            {
                string command, message, arguments;

                // A setup command that ConvertCommand cannot parse is left out of the fragment
                // with a warning; a parsed one contributes its command, arguments and message.
                if (!KitSetupCommand.ConvertCommand(s, out command, out arguments, out message))
                {
                    reporter.ReportWarning(
                        "Could not parse command: {0}, the setup command might not work properly.", s.Line
                    );
                }
                else
                    fragment.AddSetupCommand(command, arguments, message);
            }

            foreach (var r in RegistryKeys)
            {
                KitComponent cp =
                    kitContent.AddRegistryKey(r.Root, r.Location, r.Name, r.Value, r.Type);
                if (cp != null)
                {
                    fragment.AddComponent(cp);
                }
            }

            foreach (var v in SystemVariables)
            {
                KitComponent cp =
                    kitContent.AddSystemVariable(v.Name, v.Value, v.IsSystem, v.IsPrefixed, v.IsAppended);
                if (cp != null)
                {
                    fragment.AddComponent(cp);
                }
            }

            foreach (var s in Folders)
            {
                // Strips one pair of single quotes enclosing the whole entry, e.g. 'Data Files'
                // becomes Data Files, while Data 'x' stays as it is.
                string folder = Regex.Replace(s, "^'(.*)'$", "$1");

                // A folder that cannot be added only produces a warning, so the rest of the
                // fragment is still written.
                try
                {
                    KitComponent component = kitContent.AddFolder(folder);
                    if (component != null)
                    {
                        fragment.AddComponent(component);
                    }
                }
                catch (Exception ex)
                {
                    reporter.ReportWarning("[{0}] Failed to add folder: {1}", LocalPath, ex.Message);
                }
            }

            try
            {
                return fragment.WriteWixFile(reporter, args);
            }
            catch (Exception e)
            {
                reporter.ReportError("[{0}] Failed to update Wix file: {1}", LocalPath, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Compiles the component's Wix source into a .wixobj with candle. An object newer than its
        /// source is reused unless a rebuild is forced. Returns the object path, or null when the
        /// run is cancelled or candle exits with a non-zero code, in which case both output streams
        /// are reported.
        /// </summary>
        public string CompileWixObj(string definitionFilesPath, BuildControlArguments buildArgs, IBuildControlReporter reporter)
        {
            var installerTool = WixConstants.Executables.Candle;

            var wixSource = WixConstants.GetWixSourceFilename(this);
            var target = Path.ChangeExtension(wixSource, ".wixobj");

            string argl = WixConstants.GetCandleArguments(wixSource, target, definitionFilesPath);
            // An object written after the last change of its source counts as up to date;
            // ForceRebuild bypasses this check entirely.
            if (File.Exists(target) && File.GetLastWriteTime(target) > File.GetLastWriteTime(wixSource) && !buildArgs.ForceRebuild)
            {
                if (buildArgs.IsVeryVerbose)
                {
                    reporter.Report("Wix object file is up to date, no need to rebuild");
                }
                return target;
            }

            // We need to rebuild
            buildArgs.CancellationToken.ThrowIfCancellationRequested();

            if (buildArgs.IsVerbose)
                reporter.Report("Compiling Wix source file for [{0}]\n", LocalPath);

            if (buildArgs.IsVeryVerbose)
                reporter.Report("Calling " + installerTool + " with args: " + argl);

            // Candle's working directory is the directory that holds Build.abc.
            var result = CommandLineProgramProcess.RunProgram(installerTool,
                Path.GetDirectoryName(FileName), argl, buildArgs.CancellationToken);
            if (result.WasCancelled)
                return null;

            if (result.ExitCode != 0)
            {
                reporter.ReportError(string.Format("Failed to build wix source for {0}: {1} returned {2}\n",
                    Name, installerTool, result.ExitCode) +
                    "[Standard Output:]\n" + result.StandardOutput +
                    "\n[Standard Error:]\n" + result.StandardError);
                return null;
            }

            return target;
        }

        /// <summary>
        /// Loads statistics from the CSV beside the solution, or creates empty statistics with
        /// subsystem, module and component name when no CSV exists yet. Returns false when no
        /// location exists or loading throws; a failed load leaves the previous statistics in
        /// place.
        /// </summary>
        private bool LoadWarningStats()
        {
            var logFile = GetWarningLogFile();
            if (logFile == null)
                return false;

            if (logFile.Exists)
            {
                try
                {
                    m_errorStats = ErrorStats.LoadFromFile(logFile);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                m_errorStats = new ErrorStats(m_subSystemName, m_moduleName, Name);
            }
            return true;
        }


        /// <summary>
        /// Runs MSBuild with the Clean target, e.g. Debug gives /p:Configuration=Debug /t:Clean
        /// /nologo "Comp.sln". When warning statistics are collected, the log is deleted and
        /// statistics recreated empty so counts start fresh for the next build; any error there is
        /// ignored so the clean itself still runs.
        /// </summary>
        public bool Clean(string configuration, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (StrEq(Workspace, "None"))
            {
                if (args.IsVerbose)
                {
                    reporter.Report("[{0}] No clean\n", LocalPath);
                }
                return true;
            }

            if (args.IsVerbose)
            {
                reporter.Report("[{0}] Cleaning ...\n", LocalPath);
            }

            string msbuildArgs = "/p:Configuration=" + configuration + " /t:Clean /nologo";

            if (!String.IsNullOrEmpty(SolutionFile))
            {
                msbuildArgs += string.Format(" \"{0}\"", Path.GetFileName(SolutionFile));
            }

            if (args.CollectWarningStats && CanLogWarnings)
            {
                try
                {
                    var logFile = GetWarningLogFile();
                    logFile.Delete();
                    LoadWarningStats();
                }
                catch
                {}
            }

            return ProcessBuild(msbuildArgs, args, reporter);
        }

        /// <summary>
        /// True when the solution path yields a directory for the CSV; the file itself need not
        /// exist yet.
        /// </summary>
        public bool CanLogWarnings => GetWarningLogFile() != null;


        #region Private methods

        /// <summary>
        /// Splits Command at the first space into program and arguments, e.g. make.bat -x y gives
        /// make.bat and -x y. A relative program is looked for in the component directory and then
        /// in SDKPath\bin, trying no extension, .exe, .bat and .com in that order; the first
        /// existing file wins. When none exists, the name is passed to RunProcess unchanged.
        /// </summary>
        bool ProcessCustomCommand(BuildControlArguments buildControlArgs, IBuildControlReporter reporter)
        {
            string[] commandArgument = Command.Split(new char[] { ' ' }, 2);
            string cmd = commandArgument[0];
            string arguments = commandArgument.Length == 2 ? commandArgument[1] : "";
            if (!Path.IsPathRooted(cmd))
            {
                string[] paths = new[] { Path.Combine(BasePath, LocalPath), Path.Combine(SDKPath, "bin") };
                var a = paths.SelectMany(location => new[] { "", ".exe", ".bat", ".com" }, (location, ext) => Path.Combine(location, cmd + ext));

                var found = a.FirstOrDefault(File.Exists);
                if (found != null)
                    cmd = found;
            }

            return RunProcess(cmd, arguments, buildControlArgs, reporter);
        }

        /// <summary>
        /// Launches the MSBuild found by MSDevToolUtils; the existence check is only a debug
        /// assertion, and because the path ends with MSBuild.exe RunProcess may route the call
        /// through a build wrapper.
        /// </summary>
        bool ProcessBuild(string msbuildArgs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            var msbuildPath = MSDevToolUtils.GetMSBuildExe(args);

            Debug.Assert(File.Exists(msbuildPath));

            return RunProcess(msbuildPath, msbuildArgs, args, reporter);
        }

        /// <summary>
        /// Registers a native COM server by extension, compared case-insensitively: an .exe
        /// registers itself with /regserver, a .dll or .ocx is registered silently by regsvr32, and
        /// any other extension fails with an error.
        /// </summary>
        private bool RegisterActiveX(string filename, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Registering ActiveX component '{1}'\n", LocalPath, filename);
            }

            var extension = Path.GetExtension(filename).ToLowerInvariant();
            if (extension == ".exe")
            {
                return RunProcess(filename, @"/regserver", buildControlArguments, reporter);
            }
            if (extension == ".dll" || extension == ".ocx")
            {
                string arguments = String.Format("/s \"{0}\"", filename);
                return RunProcess(@"regsvr32.exe", arguments, buildControlArguments, reporter);
            }
            reporter.ReportError("Cannot register ActiveX with extension {0}", extension);
            return false;
        }

        /// <summary>
        /// Runs regasm with /tlb on the assembly to produce its type library; Install treats a
        /// failure here as non-fatal.
        /// </summary>
        private bool ExportTypeLibrary(string filename, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Registering .NET assembly for COM interop '{1}'\n", LocalPath, filename);
            }

            var regasmPath = MSDevToolUtils.GetRegasmExe(buildControlArguments);

            Debug.Assert(File.Exists(regasmPath));

            var sb = new StringBuilder("/nologo /tlb");

            sb.AppendFormat(" \"{0}\"", filename);

            return RunProcess(regasmPath, sb.ToString(), buildControlArguments, reporter);
        }


        /// <summary>
        /// Writes a manifest beside the executable if none exists and embeds it as resource 1 with
        /// the manifest tool. The tool is tried up to 10 times with a 500 ms pause after each
        /// failure; retries starts at 10 and the pre-decrement reaches 0 after the tenth failure.
        /// Returns false when the manifest cannot be written or every attempt fails.
        /// </summary>
        private bool EmbedManifest(string filename, string description, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            string manifestFilename = filename + ".manifest";
            if (CreateManifestFile(filename, description, manifestFilename, buildControlArguments, reporter))
            {
                // mt.exe -manifest Example.exe.manifest -outputresource:Example.exe;1
                var toolsPath = MSDevToolUtils.GetManifestToolExe(buildControlArguments);
                Debug.Assert(File.Exists(toolsPath), "Manifest tool '" + toolsPath + "' not found!!!");
                var sb = new StringBuilder("");
                sb.AppendFormat("-manifest \"{0}\" -outputresource:\"{1}\";1", manifestFilename, filename);

                // retries
                bool result = false;
                int retries = 10;
                do
                {
                    result = RunProcess(toolsPath, sb.ToString(), buildControlArguments, reporter);
                    if (result == false)
                    {
                        if (buildControlArguments.IsVeryVerbose)
                        {
                            reporter.Report("[{0}] Failed to embedded manifest into file '{1}', retrying...\n", LocalPath, filename);
                        }
                        // Sometimes, if a file of the same name is deployed, we fail.
                        System.Threading.Thread.Sleep(500);
                    }
                }
                while (result == false && --retries > 0);

                if (result)
                {
                    reporter.Report("[{0}] Embedded manifest into file '{1}'\n", LocalPath, filename);
                    return true;
                }
                reporter.Report("[{0}] Failed to embed manifest into file '{1}'\n", LocalPath, filename);
                return false;
            }

            return false;
        }

        // New manifest as per dr 4182 WI 2803
        private bool CreateManifestFile(string exeFilename, string description, string manifestFilename, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (File.Exists(manifestFilename))
            {
                if (buildControlArguments.IsVeryVerbose)
                {
                    reporter.Report("[{0}] Manifest file {1} already exists'\n", LocalPath, manifestFilename);
                }
                return true;
            }
            var manifestContents = new StringBuilder();
            manifestContents.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
            manifestContents.AppendLine(@"<assembly xmlns=""urn:schemas-microsoft-com:asm.v1"" manifestVersion=""1.0"">");
            manifestContents.AppendLine(@"  <assemblyIdentity");
            manifestContents.AppendLine(@"    version=""5.6.0.0""");
            manifestContents.AppendLine(@"    processorArchitecture=""X86""");
            manifestContents.AppendLine(@"    name=""" + Path.GetFileName(exeFilename) + @"""");
            manifestContents.AppendLine(@"    type=""win32""");
            manifestContents.AppendLine(@"  />");
            // SecurityElement.Escape replaces XML-special characters such as < and & so the
            // description cannot break the manifest's markup.
            manifestContents.AppendLine(@"  <description>" + System.Security.SecurityElement.Escape(description) + @"</description>");
            manifestContents.AppendLine(@"  <trustInfo xmlns=""urn:schemas-microsoft-com:asm.v3"">");
            manifestContents.AppendLine(@"    <security>");
            manifestContents.AppendLine(@"      <requestedPrivileges>");
            manifestContents.AppendLine(@"        <requestedExecutionLevel");
            manifestContents.AppendLine(@"          level=""asInvoker""");
            manifestContents.AppendLine(@"          uiAccess=""false"" />");
            manifestContents.AppendLine(@"      </requestedPrivileges>");
            manifestContents.AppendLine(@"    </security>");
            manifestContents.AppendLine(@"  </trustInfo>");
            manifestContents.AppendLine(@"  <compatibility xmlns=""urn:schemas-microsoft-com:compatibility.v1"">");
            manifestContents.AppendLine(@"    <application>");
            manifestContents.AppendLine(@"      <!--Windows 10-->");
            manifestContents.AppendLine(@"      <supportedOS Id=""{8e0f7a12-bfb3-4fe8-b9a5-48fd50a15a9a}""/>");
            manifestContents.AppendLine(@"      <!--Windows 8.1-->");
            manifestContents.AppendLine(@"      <supportedOS Id=""{1f676c76-80e1-4239-95bb-83d0f6d0da78}""/>");
            manifestContents.AppendLine(@"      <!--Windows Vista-->");
            manifestContents.AppendLine(@"      <supportedOS Id=""{e2011457-1546-43c5-a5fe-008deee3d3f0}""/>");
            manifestContents.AppendLine(@"      <!--Windows 7-->");
            manifestContents.AppendLine(@"      <supportedOS Id=""{35138b9a-5d96-4fbd-8e2d-a2440225f93a}""/>");
            manifestContents.AppendLine(@"      <!--Windows 8-->");
            manifestContents.AppendLine(@"      <supportedOS Id=""{4a2f28e3-53b9-4441-ba9c-d69d4a4a6e38}""/>");
            manifestContents.AppendLine(@"    </application>");
            manifestContents.AppendLine(@"  </compatibility>");
            manifestContents.AppendLine(@"</assembly>");
            try
            {
                if (File.Exists(manifestFilename))
                    File.SetAttributes(manifestFilename, FileAttributes.Archive);

                using (var sw = new StreamWriter(manifestFilename))
                {
                    sw.Write(manifestContents.ToString());
                    if (buildControlArguments.IsVeryVerbose)
                    {
                        reporter.Report("[{0}] Wrote manifest file {1}'\n", LocalPath, manifestFilename);
                    }
                }
            }
            catch (Exception e)
            {
                reporter.ReportError("[{0}] Failed to write manifest file {1}: {2}", LocalPath, manifestFilename, e.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Registers a .NET assembly for COM with regasm. /codebase records the file's path in the
        /// registration and is added only for assemblies not placed in the GAC, since GAC
        /// assemblies are located through the GAC.
        /// </summary>
        private bool RegisterAssemblyCom(string filename, bool isGacAssembly, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Registering .NET assembly for COM interop '{1}'\n", LocalPath, filename);
            }

            var regasmPath = MSDevToolUtils.GetRegasmExe(buildControlArguments);

            Debug.Assert(File.Exists(regasmPath));

            var sb = new StringBuilder("/nologo");

            if (!isGacAssembly)
            {
                sb.Append(" /codebase");
            }

            sb.AppendFormat(" \"{0}\"", filename);

            return RunProcess(regasmPath, sb.ToString(), buildControlArguments, reporter);
        }

        /// <summary>
        /// Installs the assembly into the GAC with gacutil -i and the full quoted path.
        /// </summary>
        private bool RegisterAssemblyInGac(string filename, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Registering .NET assembly in GAC '{1}'\n", LocalPath, filename);
            }

            var gacUtilPath = MSDevToolUtils.GetGacUtilExe(buildControlArguments);

            var arguments = string.Format("-i \"{0}\"", filename);
            return RunProcess(gacUtilPath, arguments, buildControlArguments, reporter);
        }

        /// <summary>
        /// Removes an assembly from the GAC with gacutil -u, passing only the file name part of the
        /// path.
        /// </summary>
        private bool UnregisterAssemblyFromGac(string filename, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Unregistering .NET assembly from GAC '{1}'\n", LocalPath, filename);
            }

            var gacUtilPath = MSDevToolUtils.GetGacUtilExe(buildControlArguments);

            var justTheFilename = Path.GetFileName(filename);

            var arguments = string.Format("-u \"{0}\"", justTheFilename);
            return RunProcess(gacUtilPath, arguments, buildControlArguments, reporter);
        }

        /// <summary>
        /// Produces the publisher policy config and policy assembly for an assembly that will be
        /// GAC'd. The assembly matched by name is skipped with success. Others need readable
        /// assembly info, an existing file, a generated config and SDKPath\public.snk, and the
        /// result is true only when the policy DLL exists after linking.
        /// </summary>
        private bool CreatePublisherPolicyFile(string filename, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            // Hack-test for ASTStrongNameUtils.dll
            if (filename.Contains("ASTStrongNameUtils.dll"))
                return true;

            string publicKeyFile = Path.Combine(SDKPath, "public.snk");

            // Assembly info is read here for the processor architecture;
            // GeneratePublisherPolicyFile reads it again for the full name.
            var assemblyInfo = AssemblyInfoUtils.GetAssemblyInfo(filename);
            if (!assemblyInfo.IsValid)
            {
                reporter.ReportError("[{0}] Failed to get assembly architecture for file {1}\n", LocalPath, filename);
                return false;
            }

            string configFile = null;
            if (File.Exists(filename))
            {
                string version;
                configFile = GeneratePublisherPolicyFile(filename, out version, buildControlArguments, reporter);
                if ((configFile != null) && File.Exists(configFile))
                {
                    if (!File.Exists(publicKeyFile))
                    {
                        reporter.ReportError("[{0}] Missing public key file '{1}'\n", LocalPath, publicKeyFile);
                        return false;
                    }

                    string policyFile = GeneratePublisherPolicyAssembly(configFile, publicKeyFile, version, assemblyInfo.AssemblyArchitecture, buildControlArguments, reporter);
                    // GeneratePublisherPolicyAssembly deletes the old DLL before linking, so this
                    // check reflects the current run; a null path from a failed link also yields
                    // false.
                    if (File.Exists(policyFile))
                    {
                        return true;
                    }

                    return false;
                }

                return false;
            }
            else
            {
                reporter.ReportError("[{0}] Can't find assembly file {1}\n", LocalPath, filename);
                return false;
            }
        }

        /// <summary>
        /// Fills the publisher policy template for an assembly and writes it as
        /// policy.&lt;major&gt;.&lt;minor&gt;.&lt;name&gt;.config beside it, returning that path
        /// and passing the assembly's version out. Any failure is reported and returns null,
        /// including a full name with fewer than four comma-separated parts or a version that does
        /// not parse.
        /// </summary>
        public string GeneratePublisherPolicyFile(string dllFile, out string version, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            version = null;
            try
            {
                var assemblyInfo = AssemblyInfoUtils.GetAssemblyInfo(dllFile);
                if (!assemblyInfo.IsValid)
                {
                    reporter.ReportError("[{0}] Failed to get assembly info for file {1}\n", LocalPath, dllFile);
                    return null;
                }

                // Get name, version and key from dll

                /// NmDbGateway, Version=4.5.6.0, Culture=neutral, PublicKeyToken=c2f4b7f1dbd47b66
                string[] tokens = assemblyInfo.AssemblyFullName.Split(new char[] { ',' });
                string name = tokens[0];

                string ver = tokens[1];
                ver = ver.Substring(ver.IndexOf("=") + 1);
                version = ver;

                string lang = tokens[2];
                lang = lang.Substring(lang.IndexOf("=") + 1);

                string token = tokens[3];
                token = token.Substring(token.IndexOf("=") + 1);

                string template = GetPolicyTemplate();
                if (template == null)
                {
                    reporter.ReportError("[{0}] Publisher policy template file does not exist.", LocalPath);
                    return null;
                }

                // Substitute values
                template = template.Replace("$name$", name);

                // Extract various fragments of input version, we need to take things like "17.8" out of 17.8.1.3
                Version actualVersion = System.Version.Parse(ver);
                Version minVersion = new Version(
                        actualVersion.Major,
                        actualVersion.Minor,
                        0, 0); // DR1001

                int build = actualVersion.Build;
                int revision = actualVersion.Revision;
                if (actualVersion.Revision == 0)
                {
                    // DR1001
                    build = Math.Max(actualVersion.Build - 1, 0);
                    revision = 43219;
                }

                Version maxVersion = new Version(
                       actualVersion.Major,
                       actualVersion.Minor,
                        build,
                  revision);

                // ToString(4) writes all four parts, so every version placeholder receives a full
                // four-part version.
                template = template.Replace("$newVersion$", actualVersion.ToString(4));
                template = template.Replace("$minVersion$", minVersion.ToString(4));
                template = template.Replace("$maxVersion$", maxVersion.ToString(4));

                template = template.Replace("$culture$", lang);
                template = template.Replace("$publicKeyToken$", token);

                // Write out to
                // policy.a.b.<dllname>.config

                string[] verb = ver.Split(new char[] { '.' });

                string configname = "policy." + verb[0] + "." + verb[1] + "." + name + ".config";

                var destDir = Path.GetDirectoryName(dllFile);
                string filename = Path.Combine(destDir, configname);

                try
                {
                    // Setting only the Archive attribute clears read-only and similar flags so an
                    // existing config can be overwritten.
                    if (File.Exists(filename))
                        File.SetAttributes(filename, FileAttributes.Archive);
                    using (var sw = new StreamWriter(filename))
                    {
                        sw.Write(template);
                        if (buildControlArguments.IsVerbose)
                        {
                            reporter.Report("[{0}] Wrote publisher policy file {1}'\n", LocalPath, filename);
                        }
                    }
                }
                catch (Exception e)
                {
                    reporter.ReportError("[{0}] Failed to write publisher policy file {1}: {2}", LocalPath, filename, e.Message);
                    return null;
                }

                return filename;
            }
            catch (Exception e)
            {
                reporter.ReportError("[{0}] Failed to generate publisher policy file for {1}: {2}", LocalPath, dllFile, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads an install directory from the 32-bit view of HKLM and returns the text of
        /// Data\PublisherPolicy.xml under it. A missing value, a missing file or any exception
        /// yields null, which the caller reports as a missing template.
        /// </summary>
        string GetPolicyTemplate()
        {
            try
            {
                string path = Get32bitRegistryValue(@"Software\DRAVEVIO\DRAVEVIO NM Studio", "InstallDir") as string;
                if (!string.IsNullOrEmpty(path))
                {
                    path = System.IO.Path.Combine(path, "Data", "PublisherPolicy.xml");
                }

                if (path == null || !System.IO.File.Exists(path))
                    return null;

                return System.IO.File.ReadAllText(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string GeneratePublisherPolicyAssembly(string policyFile, string keyFile, string version, System.Reflection.ProcessorArchitecture platform, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            try
            {
                // Create policy assembly
                // al /delaysign+ /version="2.0.0.0" /link:"tmp\policy.2.0.VersionLib.dll.config" /out:"tmp\policy.2.0.VersionLib.dll" /keyfile:"..\..\resources\release\public.snk" /platform:x86
                string fileName = Path.ChangeExtension(policyFile, ".dll");

                var sb = new StringBuilder("/delaysign+ ");

                sb.AppendFormat("/Version:{0} /fileversion:{0}", version);
                sb.Append(" /link:\"" + policyFile + "\"");
                sb.Append(" /out:\"" + fileName + "\"");
                sb.Append(" /keyfile:\"" + keyFile + "\"");
                // MSIL adds no /platform switch; X86, IA64 and Amd64 map to x86, Itanium and x64.
                // Arm, None and any other value only produce a warning and also leave the switch
                // out.
                switch (platform)
                {
                    case System.Reflection.ProcessorArchitecture.MSIL: { break; }
                    //neutral
                    case System.Reflection.ProcessorArchitecture.X86:
                        {
                            sb.Append(" /platform:x86");
                            break;
                        }
                    case System.Reflection.ProcessorArchitecture.IA64:
                        {
                            sb.Append(" /platform:Itanium");
                            break;
                        }
                    case System.Reflection.ProcessorArchitecture.Amd64:
                        {
                            sb.Append(" /platform:x64");
                            break;
                        }
                    case System.Reflection.ProcessorArchitecture.Arm:
                    case System.Reflection.ProcessorArchitecture.None:
                    default:
                        {
                            reporter.ReportWarning("[{0}] Unknown processor architecture specified when generating policy assembly: {1}", LocalPath, platform);
                            break;
                        }
                }

                // Delete old 
                if (File.Exists(fileName))
                {
                    // The old DLL is removed first so a failed link cannot leave an earlier policy
                    // assembly behind that CreatePublisherPolicyFile would take as success.
                    File.Delete(fileName);
                }

                var toolsPath = MSDevToolUtils.GetAssemblyLinkerExe(buildControlArguments);
                if (RunProcess(toolsPath, sb.ToString(), buildControlArguments, reporter))
                {
                    return fileName;
                }

                reporter.ReportError("[{0}] Failed to generate publisher policy assembly file {1}.", LocalPath, fileName);
                return null;
            }
            catch (Exception e)
            {
                reporter.ReportError("[{0}] Failed to generate publisher policy assembly file for {1}: {2}", LocalPath, policyFile, e.Message);
                return null;
            }
        }

        private bool CreateInteropAssembly(string dllFile, bool delaySign, bool primary, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Creating .NET interrop assembly from COM object '{1}'\n", LocalPath, dllFile);
            }

            string toolsPath = MSDevToolUtils.GetTlbImpExe(buildControlArguments);
            if (string.IsNullOrEmpty(toolsPath))
            {
                reporter.ReportError("[{0}] tlbimp.exe couldn't be found. Cannot create interrop assembly", LocalPath);
                return false;
            }

            string outPath;
            // trying to retrieve library name
            var libname = ComUtils.GetTypeLibName(dllFile);
            if (string.IsNullOrEmpty(libname))
            {
                // fall back to default naming
                outPath = Path.Combine(Path.GetDirectoryName(dllFile), "Interop." + Path.GetFileNameWithoutExtension(dllFile) + ".dll");
            }
            else
            {
                // use lib name
                outPath = Path.Combine(Path.GetDirectoryName(dllFile), libname + ".dll");
            }


            var sb = new StringBuilder();

            sb.AppendFormat("\"{0}\"", dllFile);
            sb.AppendFormat(" /out:\"{0}\"", outPath);
            sb.Append(" /nologo");

            // Add the application version
            var version = Get32bitRegistryValue(@"Software\DRAVEVIO\DRAVEVIO NM Studio\Current Product Details", "ProductAssemblyVersion") as string;
            // The product assembly version from the 32-bit registry view becomes the interop
            // assembly version when the value is present and not empty.
            if (!string.IsNullOrEmpty(version))
            {
                sb.AppendFormat(" /asmversion:{0}", version);
            }

            if (delaySign)
            {
                string publicKeyFile = Path.Combine(SDKPath, "public.snk");
                if (!File.Exists(publicKeyFile))
                {
                    reporter.ReportError("[{0}] Cannot sign .NET assembly {1}, because keyfile {2} doesn't exist", LocalPath, dllFile, publicKeyFile);
                    return false;
                }
                sb.AppendFormat(" /delaysign /publickey:\"{0}\"", publicKeyFile);
                if (primary)
                {
                    sb.Append(" /primary");
                }
            }

            if (buildControlArguments.VersionHelper != null)
            {
                string company = VersionHelper.CompanyName;
                if (!string.IsNullOrEmpty(company))
                {
                    sb.AppendFormat(" /company:\"{0}\"", company);
                }

                string copyright = VersionHelper.Copyright;
                if (!string.IsNullOrEmpty(copyright))
                {
                    sb.AppendFormat(" /copyright:\"{0}\"", copyright);
                }

                string product = VersionHelper.ProductName;
                if (!string.IsNullOrEmpty(product))
                {
                    sb.AppendFormat(" /product:\"{0}\"", product);
                }
            }

            return RunProcess(toolsPath, sb.ToString(), buildControlArguments, reporter);
        }

        /// <summary>
        /// Runs sn -Vr on the DLL, which registers it to skip strong-name verification on this
        /// machine; it fails when sn.exe cannot be located.
        /// </summary>
        private bool RemoveStrongNameVerification(string dllFile, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Removing strong name verification for DLL '{1}'\n", LocalPath, dllFile);
            }

            var toolsPath = MSDevToolUtils.GetStrongNameUtilExe(buildControlArguments);
            if (string.IsNullOrEmpty(toolsPath))
            {
                reporter.ReportError("[{0}] sn.exe couldn't be found. Cannot remove strong name verification", LocalPath);
                return false;
            }

            var arguments = $@"-Vr ""{dllFile}""";
            return RunProcess(toolsPath, arguments, buildControlArguments, reporter);
        }

        /// <summary>
        /// Generates a WinForms wrapper for an ActiveX control with aximp. Without a type library
        /// name the output is AxInterop.&lt;dll name&gt;.dll and /rcw points to Interop.&lt;dll
        /// name&gt;.dll, the default name CreateInteropAssembly uses, so an interop assembly from
        /// the earlier stage is reused. A missing key file only warns and leaves the wrapper
        /// unsigned.
        /// </summary>
        private bool CreateWinFormsWrapper(string dllFile, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            if (buildControlArguments.IsVerbose)
            {
                reporter.Report("[{0}] Creating Winforms wrapper for ActiveX control '{1}'\n", LocalPath, dllFile);
            }

            string toolsPath = MSDevToolUtils.GetAximpExe(buildControlArguments);
            if (string.IsNullOrEmpty(toolsPath))
            {
                reporter.ReportError("[{0}] aximp.exe couldn't be found. Cannot create WinForms wrapper", LocalPath);
                return false;
            }

            var sb = new StringBuilder();

            sb.AppendFormat("\"{0}\"", dllFile);
            // trying to retrieve library name
            var libname = ComUtils.GetTypeLibName(dllFile);
            if (string.IsNullOrEmpty(libname))
            {
                // fall back to default naming
                string outPath = Path.Combine(Path.GetDirectoryName(dllFile), "AxInterop." + Path.GetFileNameWithoutExtension(dllFile) + ".dll");
                sb.AppendFormat(" /out:\"{0}\"", outPath);

                string rcwPath = Path.Combine(Path.GetDirectoryName(dllFile), "Interop." + Path.GetFileNameWithoutExtension(dllFile) + ".dll");
                sb.AppendFormat(" /rcw:\"{0}\"", rcwPath);
            }
            else
            {
                // use lib name
                string outPath = Path.Combine(Path.GetDirectoryName(dllFile), libname + ".dll");
                sb.AppendFormat(" /out:\"{0}\"", outPath);
            }

            string publicKeyFile = Path.Combine(SDKPath, "public.snk");
            if (!File.Exists(publicKeyFile))
            {
                reporter.ReportWarning("[{0}] Cannot delay sign WinForms Wrapper for {1}, because keyfile {2} doesn't exist", LocalPath, dllFile, publicKeyFile);
            }
            else
            {

                sb.AppendFormat(" /delaysign /publickey:\"{0}\"", publicKeyFile);
            }

            return RunProcess(toolsPath, sb.ToString(), buildControlArguments, reporter);
        }


        /// <summary>
        /// Starts a tool in the component directory, waits for it and captures both output streams;
        /// success means exit code 0. Output is reported on failure or at very verbose level.
        /// Cancellation throws before the start and kills a running process, which then returns
        /// false; exceptions while launching are reported and return false.
        /// </summary>
        private bool RunProcess(string command, string arguments, BuildControlArguments buildControlArguments, IBuildControlReporter reporter)
        {
            bool regasm = false;

            string processPath = command;
            string processArgs = arguments;

            // Only a command whose path literally starts with "regasm" is launched through the
            // shell, which cannot redirect its streams, so its output is not captured. Regasm is
            // normally passed as a full path, so this usually stays false.
            if (processPath.StartsWith("regasm", StringComparison.OrdinalIgnoreCase))
            {
                regasm = true;
            }

            // A configured build wrapper runs in place of MSBuild and receives the wrapper
            // arguments, the MSBuild path and the original arguments. E.g. wrapper w.exe with
            // arguments -q and MSBuild arguments /t:Build give program w.exe and arguments " -q
            // <MSBuild path> /t:Build".
            if (!String.IsNullOrEmpty(buildControlArguments.BuildWrapper) && processPath.EndsWith(@"MSBuild.exe"))
            {
                processArgs = " " + processPath + " " + processArgs;
                processPath = buildControlArguments.BuildWrapper;
                if (!string.IsNullOrEmpty(buildControlArguments.BuildWrapperArgs))
                {
                    processArgs = " " + buildControlArguments.BuildWrapperArgs + " " + processArgs;
                }
            }

            // Redirect the output stream of the child process, unless it runs through the shell.
            ProcessStartInfo psi = new ProcessStartInfo(processPath, processArgs)
            {
                CreateNoWindow = true,
                WorkingDirectory = Path.Combine(BasePath, LocalPath),
                UseShellExecute = regasm,
                RedirectStandardOutput = !regasm,
                RedirectStandardError = !regasm,
                RedirectStandardInput = !regasm
            };
            // Output lines from the asynchronous read events below are collected here and read
            // only after the process has exited.
            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();

            MSDevToolUtils.CheckToolsPath(buildControlArguments);

            buildControlArguments.CancellationToken.ThrowIfCancellationRequested();
            Process proc = null;
            try
            {
                if (buildControlArguments.IsVeryVerbose)
                {
                    reporter.Report("Starting process [{0}] with argument [{1}]...", processPath, processArgs);
                }
                proc = Process.Start(psi);
                Debug.Assert(proc != null, "Failed to launch process");
                // If cancellation is requested while the process runs, the child process is
                // killed. The IsCancellationRequested check after WaitForExit then reports failure
                // regardless of the exit code. The registration ends with this run.
                using (buildControlArguments.CancellationToken.Register(() => CommandLineProgramProcess.TryKillProcess(proc)))
                {
                    try
                    {
                        // Runs the tool at below-normal priority; setting it throws
                        // InvalidOperationException when the process has already exited, and that
                        // case is ignored.
                        proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                    }
                    catch(InvalidOperationException)
                    { }

                    // The events fire on other threads; a null Data, sent when a stream closes, is
                    // recorded as an empty line.
                    proc.OutputDataReceived += (s, e) => stdout.AppendLine(e.Data ?? "");
                    proc.ErrorDataReceived += (s, e) => stderr.AppendLine(e.Data ?? "");

                    // Asynchronous reads can only start on redirected streams, which
                    // shell-launched commands do not have.
                    if (!regasm)
                    {
                        proc.BeginOutputReadLine();
                        proc.BeginErrorReadLine();
                    }
                    // WaitForExit without a timeout, once asynchronous reads have begun, also
                    // waits for the output events to finish, so the builders are complete when
                    // read below.
                    proc.WaitForExit();
                }
            }
            catch (Exception e)
            {
                reporter.ReportError("[{0}] Failed to run {1}: {2}", LocalPath, processPath, e.Message);
                proc?.Dispose();
                return false;
            }

            if (buildControlArguments.CancellationToken.IsCancellationRequested)
            {
                proc.Dispose();
                return false;
            }

            bool success = proc.ExitCode == 0;

            // if this fails we want to dump output no matter what verbosity setting
            if (!success || buildControlArguments.IsVeryVerbose)
            {
                reporter.Report(string.Format("\nComponent: {0} - Exit code: {1}\n", LocalPath, proc.ExitCode));

                var so = stdout.ToString().Trim();
                if (so.Length > 0)
                {
                    reporter.Report("----------------[ Standard Out ] --------------------\n\n");
                    reporter.Report(so);
                }
                else
                {
                    reporter.Report(" [ No output on Standard Out ]  ");
                }

                so = stderr.ToString().Trim();
                if (so.Length > 0)
                {
                    reporter.Report("---------------[ Standard Error ] -------------------\n\n");
                    reporter.Report(so);
                }
                else
                {
                    reporter.Report(" [ No output on Standard Error ]  ");
                }
            }
            proc.Dispose();
            return success;
        }

        /// <summary>
        /// Compares case-insensitively with the invariant culture; two nulls are equal and a single
        /// null is unequal, e.g. none matches None.
        /// </summary>
        private bool StrEq(string str1, string str2)
        {
            if (str1 == str2)
                return true;

            if (str1 == null || str2 == null)
                return false;

            return String.Compare(str1, str2, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Generated project files are recognised by a case-sensitive suffix, Name.prebuild.proj or
        /// Name.install.proj; null is never a generated project.
        /// </summary>
        public static bool IsPrebuildProject(string path)
        {
            return path != null && path.EndsWith(".prebuild.proj");
        }

        public static bool IsInstallProject(string path)
        {
            return path != null && path.EndsWith(".install.proj");
        }

        public static bool IsGeneratedProject(string path)
        {
            return IsInstallProject(path) || IsPrebuildProject(path);
        }

        /// <summary>
        /// Rebuilds the project list from the solution, then adds the generated prebuild and
        /// install projects and resolves dependencies within the component. The order matters: the
        /// prebuild dependency is attached only to projects already in the list, and resolution
        /// needs the install project in place. A component not loaded correctly is only reported,
        /// and true is returned.
        /// </summary>
        public bool ReadProjects(IBuildControlReporter reporter)
        {
            if (!LoadedCorrectly)
            {
                reporter.Report("Ignoring component {0} because it wasn't loaded correctly", this.Name);
                return true;
            }

            Projects.Clear();

            if (SolutionFile != null)
            {
                // Configurations lists each solution configuration name once regardless of
                // platform, e.g. Debug|x86 and Debug|x64 give just Debug; without a solution file
                // it keeps its earlier value.
                var sr = new SolutionReader(SolutionFile);

                sr.Read();

                foreach (SolutionProject project in sr.Projects)
                {
                    // Solution folders are not buildable projects and are left out of the list.
                    if (project.IsFolder)
                        continue;

                    var projFile = new ProjectFile(BasePath, project, this);
                    Projects.Add(projFile);
                }

                // keep track of possible configurations and platforms
                Configurations = sr.SolutionConfigurationPlatforms
                    .Select(c => c.Configuration)
                    .Distinct()
                    .ToList();
            }

            AddPrebuildProject();
            AddInstallProject();

            ResolveSolutionDependencies();

            return true;
        }

        /// <summary>
        /// Creates the generated prebuild project, named from the component name with slashes
        /// replaced, e.g. Core/Net gives Core_Net.prebuild.proj in the component directory. Its
        /// solution GUID is derived from the local path string and its default configuration is
        /// Debug|Mixed Platforms. Every solution project gets a Prebuild dependency already
        /// resolved to it.
        /// </summary>
        void AddPrebuildProject()
        {
            string prebuildProj = Name.Replace("/", "_") + ".prebuild.proj";
            string prebuildLocalPath = Path.Combine(LocalPath, prebuildProj);
            string prebuildFileName = Path.Combine(BasePath, prebuildLocalPath);
            PrebuildProject = new ProjectFile(
                BasePath,
                new SolutionProject(
                    SolutionProject.CSharpTypeGuid, Path.GetFileNameWithoutExtension(prebuildProj),
                    prebuildFileName, prebuildLocalPath.StringToGUID(), null
                )
                {
                    DefaultConfigurationPlatform = new Solution.ConfigurationPlatform() { Configuration = "Debug", Platform = "Mixed Platforms" }
                },
                this
                );

            var dep = new Dependency()
            {
                Type = DependencyType.Prebuild,
                Value = PrebuildProject.SolutionGuid.ToString(),
                Resolution = new DependencyResolution()
                {
                    Type = DependencyResolutionType.ProjectId,
                    Project = PrebuildProject
                }
            };

            foreach (var p in Projects)
            {
                p.AddExternalDependency(dep);
            }
        }

        /// <summary>
        /// Creates the generated install project the same way and makes it depend on every solution
        /// project by GUID, left unresolved here for ResolveSolutionDependencies, and on the
        /// prebuild project, resolved directly.
        /// </summary>
        void AddInstallProject()
        {
            string installProj = Name.Replace("/", "_") + ".install.proj";
            string installLocalPath = Path.Combine(LocalPath, installProj);
            string installFileName = Path.Combine(BasePath, installLocalPath);

            InstallProject = new ProjectFile(
                BasePath,
                new SolutionProject(
                    SolutionProject.CSharpTypeGuid, Path.GetFileNameWithoutExtension(installProj),
                    installFileName, installLocalPath.StringToGUID(), null
                ),
                this);

            foreach (var p in Projects)
            {
                InstallProject.AddExternalDependency(new Dependency() { Type = DependencyType.Install, Value = p.SolutionGuid.ToString() });
            }

            if (PrebuildProject != null)
            {
                InstallProject.AddExternalDependency(new Dependency()
                {
                    Type = DependencyType.Project,
                    Value = PrebuildProject.SolutionGuid.ToString(),
                    Resolution = new DependencyResolution()
                    {
                        Type = DependencyResolutionType.ProjectId,
                        Project = PrebuildProject
                    }
                });
            }
        }

        /// <summary>
        /// Reads every project even after a failure, since &amp;= does not short-circuit, and
        /// returns whether all reads succeeded.
        /// </summary>
        bool ReadProjectDependencies(Dictionary<Guid, ProjectFile> idSet, TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            bool ok = true;
            foreach (var p in Projects)
                ok &= p.Read(idSet, tfs, args, reporter);

            return ok;
        }

        public List<string> Configurations { get; private set; }

        /// <summary>
        /// Adds the manual component dependencies from Build.abc to every solution project and to
        /// the install project, then resolves SolutionManual and Install dependencies whose GUID
        /// names a project of this solution. Dependencies on projects outside the solution stay
        /// unresolved here, and the prebuild project gets no manual dependencies.
        /// </summary>
        private void ResolveSolutionDependencies()
        {
            var componentDependencies = ManualDependencies.Select(depGuid => new Dependency {Value = depGuid.ToString(), Type = DependencyType.ComponentManual}).ToList();

            // External dependencies set in the abc file
            foreach (var p in Projects.Union(new[] { InstallProject }))
            {
                p.AddExternalDependencyRange(componentDependencies);
            }

            // Solution dependencies
            foreach (var d in Projects.Union(new[] { InstallProject }).SelectMany(p => p.Dependencies).Where(d => d.Type == DependencyType.SolutionManual || d.Type == DependencyType.Install))
            {
                // Value holds the GUID text of the target project; e.g. the install project's
                // dependency on a solution project matches that project's SolutionGuid and is
                // resolved to it.
                Guid depGuid = Guid.Parse(d.Value);
                var proj = Projects.FirstOrDefault(p => p.SolutionGuid == depGuid);
                if (proj != null)
                {
                    d.Resolution = new DependencyResolution()
                    {
                        Type = DependencyResolutionType.SolutionProjectId,
                        Project = proj
                    };
                }
            }
        }

        /// <summary>
        /// Builds the solution entries for this component. If any project name does not start with
        /// the component name, a folder named after the component is created under parentProject
        /// and holds the projects; otherwise they go directly under parentProject. The install
        /// project is added only for buildable solutions and the prebuild project only when version
        /// updating is enabled; the folder entry comes last.
        /// </summary>
        public List<SolutionProject> GenerateSolutionProject(SolutionProject parentProject, BuildControlArguments args)
        {
            var subProj = Projects.Any(p => !p.Name.StartsWith(Name)) ? SolutionProject.CreateFolder(Name, parentProject) : null;

            var folder = subProj ?? parentProject;
            var slnProjects = Projects.SelectMany(p => p.GenerateSolutionProject(folder)).ToList();

            if (args.GenerateBuildableSolutions && InstallProject != null)
            {
                var slnProj = InstallProject.GenerateSolutionProject(folder).First();
                slnProjects.Add(slnProj);
            }

            if (args.IsUpdateVersionEnabled && PrebuildProject != null)
            {
                var slnProj = PrebuildProject.GenerateSolutionProject(folder).First();
                slnProjects.Add(slnProj);
            }

            if (subProj != null)
                slnProjects.Add(subProj);

            return slnProjects;
        }

        /// <summary>
        /// Writes the generated install and prebuild projects, then each solution project's build
        /// project. All stops at the first project whose write returns false, so later projects are
        /// not written in that call.
        /// </summary>
        public bool WriteProjectChanges(TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (InstallProject != null)
            {
                if (args.IsVeryVerbose)
                {
                    reporter.Report("[{0}] Writing install project", LocalPath);
                }

                InstallProject.WriteInstallProject(this, tfs, args, reporter);
            }

            if (PrebuildProject != null)
            {
                if (args.IsVeryVerbose)
                {
                    reporter.Report("[{0}] Writing prebuild project", LocalPath);
                }
                PrebuildProject.WritePrebuildProject(this, tfs, args, reporter);
            }

            return Projects.All(p => p.WriteBuildProject(this, tfs, args, reporter));
        }

        /// <summary>
        /// Deletes the generated project files through the TFS workspace and clears the caches of
        /// all projects; the install project is expected to exist, while the prebuild project is
        /// optional.
        /// </summary>
        public void RemoveSingleSolution(TfsWorkspace tfs, IBuildControlReporter reporter)
        {
            // Remove temp project file
            TfsWorkspace.Delete(tfs, InstallProject.FileName, reporter);
            InstallProject.RemoveCache(tfs, reporter);

            if (PrebuildProject != null)
            {
                TfsWorkspace.Delete(tfs, PrebuildProject.FileName, reporter);
                PrebuildProject.RemoveCache(tfs, reporter);
            }

            foreach (var proj in Projects)
            {
                proj.RemoveCache(tfs, reporter);
            }
        }

        /// <summary>
        /// The dependency graph walks the same components that Dependencies yields.
        /// </summary>
        IEnumerable<IDependencyGraphNode> IDependencyGraphNode.ThisDependsOn => Dependencies;

        /// <summary>
        /// Longest path lengths in the dependency graph, stored here for the graph code that
        /// computes them.
        /// </summary>
        public int ThisDependsOnMaxPathLength { get; set; }

        public int DependingOnThisMaxPathLength { get; set; }

        /// <summary>
        /// Reads a value from HKLM through the 32-bit registry view whatever the process bitness,
        /// returning null when the key or value does not exist.
        /// </summary>
        object Get32bitRegistryValue(string keyName, string valueName)
        {
            object result = null;
            using (RegistryKey view32key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                if (view32key != null)
                {
                    RegistryKey subKey = view32key.OpenSubKey(keyName);
                    if (subKey != null)
                    {
                        result = subKey.GetValue(valueName);
                        subKey.Close();
                    }
                    view32key.Close();
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Warns once for a non-empty list; the format puts the name first, e.g. FileAssociations
        /// are not yet supported by the installer: [Comp\Sub].
        /// </summary>
        private void WarnIfNotSupported<T>(IList<T> list, string name, IBuildControlReporter reporter)
        {
            if (list != null && list.Count > 0)
            {
                reporter.ReportWarning("{1} are not yet supported by the installer: [{0}]", LocalPath, name);
            }
        }
    }
}
