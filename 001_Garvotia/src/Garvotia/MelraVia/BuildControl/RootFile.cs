using Garvotia.MelraVia.BuildControl;
using Garvotia.MelraVia.BuildControl.Installer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// This class contains all information about a CanDo Studio product, with
    /// its sub-systems and components.
    /// </summary>
    /// <remarks>
    /// Although in practice all of this data is stored on the file system, we
    /// deliberately read all of it into memory, since this makes it much easier
    /// to manipulate and check.
    /// </remarks>
    public class RootFile : SolutionGeneratingBuildUnit
    {

        #region Public Properties

        /// <summary>
        /// Gets a relative path to a csproj file, to provide the version number
        /// of the kit.
        /// </summary>
        public string Project { get; set; }

        /// <summary>
        /// Gets a path to the Flare directory that contains the content (from the PnP module) 
        /// that will be injected into the online help output
        /// </summary>
        public string FlareContentPath { get; set; } = "documentation\\OnlineHelp\\PSE OnlineHelp\\Content";

        /// <summary>
        /// Gets the textual description of the product this file describes
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets the URL of the product documentation
        /// </summary>
        public string Documents { get; set; }

        /// <summary>
        /// Gets the list of sub-system names that make up this product
        /// </summary>
        public IList<string> SubsystemNames { get; set; }

        /// <summary>
        /// Gets the collection of <see cref="SubsystemFile"/> objects that
        /// make up this product
        /// </summary>
        public IList<SubsystemFile> Subsystems { get; set; }

        /// <summary>
        /// Gets the file name of this file, excluding the file extension
        /// </summary>
        public string RootName { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a new instance of the <see cref="RootFile"/> class
        /// </summary>
        public RootFile() { }

        /// <summary>
        /// Attempts to read the build.abc file to gather the information
        /// required to read the other abc files that make up this product
        /// </summary>
        /// <param name="basePath">Base path</param>
        /// <param name="rootName">Name of the root file RELATIVE to the base path</param>
        public void Read(string basePath, string rootName, IBuildControlReporter reporter)
        {
            // Start from a failed state so that any early return below leaves the file marked as
            // not loaded, with ErrorReason holding the cause.
            LoadedCorrectly = false;
            BasePath = basePath;
            RootName = rootName;
            LocalPath = "";
            FileName = Path.Combine(BasePath, rootName);

            // Read the line from the abc file
            var reader = new Reader();
            string error = reader.Read(FileName);
            if (!string.IsNullOrEmpty(error))
            {
                ErrorReason = "Failed to open build.abc because " + error;
                return;
            }

            // ReadEntry returns null on failure and puts the cause in error, so each required
            // entry is checked for null before the next is read.
            string type = reader.ReadEntry("FileType", out error);
            if (type == null)
            {
                ErrorReason = "Invalid FileType entry for Root because " + error;
                return;
            }
            if (type != "Root")
            {
                ErrorReason = "Expected file type 'Root', got " + type;
                return;
            }

            Project = reader.ReadEntry("Project", out error);
            if (Project == null)
            {
                ErrorReason = "Invalid Project entry because " + error;
                return;
            }

            Name = reader.ReadEntry("Name", out error);
            if (Name == null)
            {
                ErrorReason = "Invalid Name entry because " + error;
                return;
            }

            string errormsg;
            // FlareContent is read as optional, and its result replaces the default path even when
            // the entry is absent, so the default survives only if the reader returns it.
            FlareContentPath = reader.ReadEntry("FlareContent", out errormsg, false);

            Description = reader.ReadMultilineEntry("Description", out error);
            if (Description == null)
            {
                ErrorReason = "Failed to read Description entry because " + error;
                return;
            }

            SubsystemNames = reader.ReadList("FunctionalSubsystems", out error);
            if (SubsystemNames == null)
            {
                ErrorReason = "Failed to read FunctionalSubsystem list because " + error;
                return;
            }

            // Set before the loop so that EnsureUniqueGuids and the other members see an empty
            // list rather than null when no subsystem loads.
            Subsystems = new List<SubsystemFile>();

            // Parsed correctly so far, so mark as loaded
            LoadedCorrectly = true;

            // Read the subsystems we've been told about
            foreach (var subsystemName in this.SubsystemNames)
            {
                var subsystem = new SubsystemFile(this);
                string subsystemDir = Path.Combine(basePath, subsystemName);
                if (!Directory.Exists(subsystemDir))
                {
                    reporter.ReportError("Subsystem [{0}] does not exist", subsystemName);
                    // Keep the first recorded cause rather than overwriting it with a later
                    // missing directory.
                    if (!this.HasErrors)
                    {
                        ErrorReason = "Directory for subsystem [" + subsystemName + "] doesn't exist";
                    }
                    this.LoadedCorrectly = false;
                }
                else
                {
                    if (!subsystem.Read(BasePath, subsystemName, reporter))
                    {
                        reporter.FailedToLoadFile(subsystem.FileName, "One or more modules failed to load");
                        ErrorReason = "Subsystem " + subsystemName + " failed to load";
                        LoadedCorrectly = false;
                    }
                    // A subsystem that failed to read is still added, so its components take part
                    // in the GUID check and later processing.
                    Subsystems.Add(subsystem);
                }
            }

            // Checked only while still loaded, so that an earlier, more specific ErrorReason is
            // not replaced by this one.
            if (LoadedCorrectly && !reader.AtEnd())
                ErrorReason = "Parser did not reach the end of the root file.";

            // Trailing unparsed content in the root file fails the load even when every subsystem
            // read correctly.
            this.LoadedCorrectly &= reader.AtEnd();
            // Runs even after a failed load, so duplicate or missing component IDs are reported
            // alongside other errors.
            EnsureUniqueGuids(reporter);
        }

        /// <summary>
        /// When overridden in a derived class, gives access to the <see cref="RootFile"/> 
        /// this item belongs to.
        /// </summary>
        public override SolutionGeneratingBuildUnit RootUnit
        {
            get { return this; }
        }

        /// <summary>
        /// Marks components with an empty or repeated Guid by setting their ErrorReason; the first
        /// component seen with a given Guid keeps it and later ones name that first one's
        /// LocalPath.
        /// </summary>
        private void EnsureUniqueGuids(IBuildControlReporter reporter)
        {
            try
            {
                var usedInIds = new Dictionary<Guid, string>();
                foreach (var component in Subsystems.SelectMany(ssf => ssf.Modules).SelectMany(mod => mod.Components))
                {
                    // An existing ErrorReason is kept, since an empty Guid is often a result of an
                    // earlier read failure.
                    if (component.Id == Guid.Empty)
                    {
                        if (string.IsNullOrEmpty(component.ErrorReason))
                            component.ErrorReason = "No Guid specified";
                    }
                    else if (usedInIds.ContainsKey(component.Id))
                        component.ErrorReason = "Guid is not unique (same as " + usedInIds[component.Id] + ")";
                    else
                        usedInIds.Add(component.Id, component.LocalPath);
                }
            }
            catch (Exception ex)
            {
                // A failure here is reported but does not change LoadedCorrectly.
                reporter.ReportError("Failed to check for GUID uniqueness: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Processes this file, an performs all required actions on it.
        /// </summary>
        /// <param name="targetDir">Target directory to write files to</param>
        /// <param name="commands">Specifies which commands to execute</param>
        /// <param name="configuration">Build configuration to use</param>
        /// <param name="args"><see cref="BuildControlArguments"/> object with the
        /// details of the options to execute with.</param>
        /// <param name="reporter"><see cref="IBuildControlReporter"/> to write messages
        /// to</param>
        /// <param name="onBuildErrorFn">A function to handler build errors: called from build error watcher thread.</param>
        /// <returns>True on success</returns>
        public bool ProcessUnit(ProcessCommands commands, string targetDir, string configuration,
            BuildControlArguments args, IBuildControlReporter reporter, Action onBuildErrorFn)
        {
            if (args.IsVerbose)
                reporter.Report("[{0}] Processing ...\n", RootName);
            bool success = true;
            // Commands is a flag set, so several steps can run in one call, in this fixed order.
            if ((commands & ProcessCommands.AnalyseDependencies) != 0)
            {
                success = ReadAndAnalyzeDependencies(GetTfs(reporter),
                                                args, reporter, null);
            }
            if (success && (commands & ProcessCommands.WriteSingleSolution) != 0)
            {
                success = WriteSingleSolution(args, reporter);
            }

            // Subsystems are processed even when an earlier step failed, and an earlier failure
            // is kept when they succeed.
            if (args.ParallelProcessing)
                success &= ProcessParallel(commands, targetDir, configuration, args, reporter, onBuildErrorFn);
            else if (this.Subsystems != null)
            {
                // Process each of its subsystem files
                foreach (var subsystem in this.Subsystems)
                {
                    if (!subsystem.ProcessUnit(commands, targetDir, configuration, args, reporter, onBuildErrorFn))
                    {
                        success = false;
                        // Without AbortOnError the remaining subsystems still run, and the result
                        // is false if any of them failed.
                        if (args.AbortOnError)
                            break;
                    }
                }
            }

            return success;
        }

        public bool WriteBuildInfo(BuildControlArguments args, IBuildControlReporter reporter)
        {
            // The folder is created first because StreamWriter does not create missing
            // directories.
            string infoFile = Path.Combine(ProductPath, "BrineRex-BuildInfo.txt");
            try
            {
                if (!Directory.Exists(ProductPath))
                    Directory.CreateDirectory(ProductPath);
                using (var writer = new StreamWriter(infoFile))
                {
                    writer.WriteLine("Date: {0:o}", DateTime.Now);
                    writer.WriteLine("User: {0}\\{1}", Environment.UserDomainName, Environment.UserName);
                    writer.WriteLine("Tools version: {0}", args.ToolsVersion);
                    writer.WriteLine("Product: {0}", ProductName);
                    writer.WriteLine("Root file: {0}", FileName);
                    writer.WriteLine("SDK Path: {0}", SDKPath);
                    writer.WriteLine("Source path: {0}", BasePath);
                    writer.WriteLine("Product path: {0}", ProductPath);
                }
                return true;
            }
            catch (Exception e)
            {
                reporter.ReportError("Failed to write build info file to {0}: {1}", infoFile, e);
                return false;
            }
        }

        public bool BuildInstallationKit(BuildControlArguments args, IBuildControlReporter reporter, string wsxFile, IProgressReporter progressReporter = null)
        {
            // Whitespace counts as missing, and it is reported as an ArgumentNullException.
            if (string.IsNullOrWhiteSpace(wsxFile))
                throw new ArgumentNullException(nameof(wsxFile), "A path to the WSX file has not been specified.");

            var kitBuilder = new KitBuilder(this, wsxFile);
            return kitBuilder.CreateKit(args, reporter, progressReporter);
        }

        public bool CanBuildInstallationKit() => WixConstants.HasWixInstalled;

        public VersionHelper TryGetVersionFromWixFile()
        {
            // The kit definition is expected beside the root file, with the same name and a .wsx
            // extension.
            string wixFile = Path.ChangeExtension(FileName, ".wsx");
            VersionHelper version;

            if (!File.Exists(wixFile))
                version = null;
            else
            {
                try
                {
                    var wixDoc = XDocument.Load(wixFile);
                    var processingInstructions = wixDoc.Root.Nodes().
                        Where(node => node.NodeType == XmlNodeType.ProcessingInstruction).
                        Select(node => node as XProcessingInstruction);

                    // Each instruction is found by substring, so the first one whose data contains
                    // the word wins.
                    var versionInstruction = processingInstructions.FirstOrDefault(i => i.Data.Contains("VERSION"));
                    var companyInstruction = processingInstructions.FirstOrDefault(i => i.Data.Contains("COMPANY"));
                    var productInstruction = processingInstructions.FirstOrDefault(i => i.Data.Contains("PRODUCT"));
                    // Takes the first double-quoted value; for example a value of "3.7.1" yields
                    // major 3 and minor 7, and any later parts are ignored.
                    var verString = Regex.Match(versionInstruction.Data, "\"[^\"]*\"").ToString().Replace("\"", "").Split('.');
                    var compString = Regex.Match(companyInstruction.Data, "\"[^\"]*\"").ToString().Replace("\"", "");
                    var prodString = Regex.Match(productInstruction.Data, "\"[^\"]*\"").ToString().Replace("\"", "");

                    version = new VersionHelper(int.Parse(verString[0]), int.Parse(verString[1]), compString, prodString);
                }
                catch (Exception)
                {
                    // Version number not found or doesn't conform to the expected format
                    version = null;
                }
            }

            return version;
        }

        public bool WriteSingleSolution(BuildControlArguments args, IBuildControlReporter reporter)
        {
            var tfs = GetTfs(reporter);
            bool success = ReadAndAnalyzeDependencies(tfs, args, reporter, null);
            if (!success)
                return false;

            return WriteSolutionFile(tfs, args, reporter);
        }

        public bool RemoveSingleSolution(IBuildControlReporter reporter)
        {
            var tfs = GetTfs(reporter);
            // The root solution files are deleted on every pass through the loop, not just once.
            foreach (var ssf in Subsystems)
            {
                ssf.RemoveSingleSolution(tfs, reporter);
                TfsWorkspace.Delete(tfs, SolutionFile, reporter);
                TfsWorkspace.Delete(tfs, BuildableSolutionFile, reporter);
            }
            return true;
        }

        /// <summary>
        /// Return all projects in the solution
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public override IEnumerable<SolutionProject> GetSolutionProjects(SolutionProject parent, BuildControlArguments args)
        {
            return Subsystems.SelectMany(c => c.GetSolutionProjects(parent, args));
        }

        /// <summary>
        /// Return all components
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<ComponentFile> GetComponents()
        {
            return Subsystems.SelectMany(s => s.Modules).SelectMany(m => m.Components);
        }

        /// <summary>
        /// Set a component index that is unique for all components.
        /// </summary>
        /// <param name="runningIndex"></param>
        public override void SetComponentIndexes(ref int runningIndex)
        {
            // The same counter runs through every subsystem in order, so each component gets an
            // index unique across the product.
            foreach (var subsystem in Subsystems)
                subsystem.SetComponentIndexes(ref runningIndex);
        }

        /// <summary>
        /// Returns the absolute path to the solution file for this unit.
        /// </summary>
        public override string SolutionFile => this.FileName + ".sln";

        #endregion

    }
}
