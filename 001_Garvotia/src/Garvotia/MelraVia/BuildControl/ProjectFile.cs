using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl
{
    public class ProjectFile : BuildControlUnit
    {
        //! Guid of the project
        private Guid m_guid;
        //! Underlying microsoft project loader
        private Project m_msproject;
        //! Orginal project xml
        private string m_originalXml;
        //! Output list for current configuration
        private List<string> m_outputs;
        //! External dependency list
        private List<Dependency> m_externalDependencies = new List<Dependency>();
        //! Output List for all configurations
        private Dictionary<Solution.ConfigurationPlatform, List<string>> m_projectOutputs =
            new Dictionary<Solution.ConfigurationPlatform, List<string>>();
        //! Dependency list for all configurations
        private Dictionary<Solution.ConfigurationPlatform, List<Dependency>> m_projectDependencies =
            new Dictionary<Solution.ConfigurationPlatform, List<Dependency>>();
        //! Dependency list for current configurations
        private List<Dependency> m_dependencies;
        //! List of configurations that match the current
        private List<Solution.ConfigurationPlatform> m_currentMatchingConfigurations;
        //! Nugets referenced by the project
        private List<NugetReference> m_nugets;
        //! SCC Provider
        public string SccProvider { get; set; }
        //! SCC Path
        public string SccPath { get; set; }
        //! Solution to project config mapping
        public Dictionary<Solution.ConfigurationPlatform, Solution.ConfigurationPlatform> SolutionToProjectConfigurationPlatforms { get; private set; }
        //! Reference to owning component
        public ComponentFile Component { get; set; }
        //! All configurations of the project
        public IEnumerable<string> Configurations { get; set; }
        //! All platforms of the project
        public IEnumerable<string> Platforms { get; set; }
        //! Project defacto configuration
        public Solution.ConfigurationPlatform DefaultSolutionConfigurationPlatform { get; }
        //! Project defacto configuration
        public Solution.ConfigurationPlatform DefaultConfigurationPlatform { get => MapSolutionConfiguration(DefaultSolutionConfigurationPlatform); }
        //! Get components referenced by this project
        public override IEnumerable<ComponentFile> GetComponents()
        {
            yield break;
        }

        //! Output type of the project.  Valid values:
        //!  * Library
        //!  * Exe
        //!  * WinExe
        //!  * StaticLibrary
        //!  * Utility
        public string OutputType { get; private set; }
        //! Type of project package
        public string Type { get; private set; }
        //! Guid followed by the folder on the component level (if not present in solution)
        public Guid SolutionGuid { get; }
        //! Guid of the project
        public Guid Guid { get { return m_guid; } }
        //! Name of the copy target
        private const string CopyTargetName = "MelraViaFileInstructions";
        //! Item type of the install items
        private const string GarvotiaItemType = "GarvotiaInstall";
        //! Mapping of programs outside the sdk
        private static readonly Dictionary<string, bool> s_programIsInSdkMap =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            {
                { "copy", false },
                { "exit", false },
                { "if", false },
                { "del", false },
                { "rem", false },
                { "call", false },
                { "goto", false },
                { "echo", false },
                { "set", false },
                { "cd", false},
                { "move", false }
            };
        //! Constructor
        public ProjectFile(string basePath, SolutionProject solutionProject, ComponentFile component)
        {
            BasePath = basePath;
            Component = component;
            SolutionToProjectConfigurationPlatforms = solutionProject.SolutionToProjectConfigurations;
            LocalPath = PathUtils.GetRelativePath(basePath, solutionProject.FilePath);
            FileName = Path.Combine(BasePath, LocalPath);
            Type = solutionProject.TypeGuid;
            SolutionGuid = solutionProject.Guid;
            m_guid = solutionProject.Guid;
            Name = solutionProject.Name;
            AddExternalDependencyRange(solutionProject.DependenciesGuids.Select(d =>
                    new Dependency { Value = d.ToString(), Type = DependencyType.SolutionManual }));
            SccProvider = solutionProject.SccProvider;
            SccPath = solutionProject.SccPath;
            DefaultSolutionConfigurationPlatform = solutionProject.DefaultConfigurationPlatform;
        }
        //! Returns a list of config/platform that match the given solution configuration.  If the project requires the configuration,
        //! it will be added to the list.
        public void SetCurrentConfiguration(string configuration, IBuildControlReporter reporter)
        {
            // The platform comes from the mapped default, so only the configuration name varies.
            // MapSolutionConfiguration throws if the default solution pair has no mapping.
            var cp = new Solution.ConfigurationPlatform { Configuration = configuration, Platform = DefaultConfigurationPlatform.Platform };
            SetCurrentConfigurationPlatform(cp,reporter);
        }
        public void SetCurrentConfigurationPlatform(Solution.ConfigurationPlatform value, IBuildControlReporter reporter)
        {
            // Clearing both lists makes OutputFiles and Dependencies rebuild from the new matching
            // set on their next read.
            m_outputs = null;
            m_dependencies = null;
            // Builds the set of project configuration/platform pairs that the given value selects.
            // A null platform matches every platform and every configuration. Otherwise only
            // configurations whose names match, case-insensitively, on that one platform are kept.
            // For example, with Configurations {Debug, Release}, Platforms {x64, Any CPU} and
            // value Release|x64, the result is just Release|x64.
            m_currentMatchingConfigurations =
                (from p in Platforms
                where value.Platform == null || p.Equals(value.Platform, StringComparison.OrdinalIgnoreCase)
                from c in Configurations
                where c.Equals(value.Configuration, StringComparison.OrdinalIgnoreCase) || value.Platform == null
                select new Solution.ConfigurationPlatform { Configuration = c, Platform = p })
                .ToList();
            if (m_currentMatchingConfigurations.Count == 0)
                reporter.ReportWarning($"  Unable to find matching for {value} for project {LocalPath}");
        }
#region Gather project information

        private void UpdateOutputs()
        {
            // A null m_outputs means stale. Any change to outputs or to the current configuration
            // sets it back to null.
            if (m_outputs != null) return;

            m_outputs = new List<string>();
            // When no configuration has been selected yet, the result is an empty list rather than
            // null.
            if (m_currentMatchingConfigurations == null) return;

            // For all dependencies coresponding to the current configuration
            foreach (var cp in m_currentMatchingConfigurations)
            {
                List<string> outputList;
                if (!m_projectOutputs.TryGetValue(cp, out outputList)) continue;
                // Add dependencies that match the current configuration and aren't already present
                foreach (var d in outputList)
                {
                    if (!m_outputs.Contains(d))
                    {
                        m_outputs.Add(d);
                    }
                }
            }
        }

        private void UpdateDependencies()
        {
            // Same lazy rebuild as the outputs. AddDependency, AddExternalDependency and a
            // configuration change all reset this to null.
            if (m_dependencies != null) return;

            // Add the external dependencies
            m_dependencies = new List<Dependency>(m_externalDependencies);
            if (m_currentMatchingConfigurations == null) return;

            // For all dependencies coresponding to the current configuration
            foreach (var cp in m_currentMatchingConfigurations)
            {
                List<Dependency> outputList;
                if (!m_projectDependencies.TryGetValue(cp, out outputList)) continue;

                // Add dependencies that match the current configuration and aren't already present
                foreach (var d in outputList)
                {
                    // Uses Dependency equality here. AddDependency instead compares Type and Value
                    // only.
                    if (!m_dependencies.Contains(d))
                        m_dependencies.Add(d);
                }
            }
        }

        //! Returns the list of output file names
        public IEnumerable<string> OutputFiles
        {
            get
            {
                UpdateOutputs();
                return m_outputs;
            }
        }
        //! Returns the list of dependencies
        public IEnumerable<Dependency> Dependencies 
        {
            get
            {
                UpdateDependencies();
                return m_dependencies;
            }
        }
        //! Gets the nugets referenced by the instructions
        public IEnumerable<NugetReference> ReferencedNugets
        {
            get
            {
                UpdateNugets();
                return m_nugets;
            }
        }

        private void UpdateNugets()
        {
            // Package references are read once and then kept for the lifetime of this object.
            // Later edits to packages.config are not seen.
            if (m_nugets != null) return;
            m_nugets = new List<NugetReference>();

            var dir = Path.GetDirectoryName(FileName);
            if (dir == null) return;

            // Check if the project has a package.config
            var packageConfigFile = Path.Combine(dir, "packages.config");
            if (!File.Exists(packageConfigFile)) return;

            var doc = XDocument.Load(packageConfigFile);
            if (doc.Root == null) return;

            // A package element without an id or version attribute gives a null field rather than
            // an error.
            var nugets = from elem in doc.Root.Elements("package")
                    select new NugetReference
                    {
                        PackageName = (string) elem.Attribute("id"),
                        Version = (string) elem.Attribute("version")
                    };
            m_nugets.AddRange(nugets);
        }

        //! Adds in a range of external dependencies
        public void AddExternalDependencyRange(IEnumerable<Dependency> dependency)
        {
            foreach(var d in dependency)
            {
                AddExternalDependency(d);
            }
        }

        //! Adds in an external dependency
        public void AddExternalDependency(Dependency dependency)
        {
            // Resets the cached merged list so the new external dependency shows up on the next
            // read.
            m_dependencies = null;
            m_externalDependencies.Add(dependency);
        }

        //! Maps the given solution configuration to the project
        public Solution.ConfigurationPlatform MapSolutionConfiguration(Solution.ConfigurationPlatform solutionConfiguration)
        {
            Solution.ConfigurationPlatform cp;
            // Every solution pair used here must appear in the mapping, or an exception is thrown
            // instead of returning a default.
            if (!SolutionToProjectConfigurationPlatforms.TryGetValue(solutionConfiguration, out cp))
            {
                throw new Exception(
                    "Solution is missing a configuration platform for \"" + solutionConfiguration?.Configuration + ":" + solutionConfiguration?.Platform + "\"");
            }

            return cp;
        }

#endregion
#region Cache Functions

        //! Creates a filename for cache data
        private string GetCacheFileName()
        {
            // The cache sits beside the project, e.g. App.csproj gives App.csproj.depcache.xml.
            return FileName + ".depcache.xml";
        }
#endregion

        //! Converts the ProjectFile into a string
        public override string ToString()
        {
            return LocalPath;
        }

        protected IEnumerable<string> Content { get; private set; }

        //! Does the project file exist
        private bool ShouldIncludeInSolution()
        {
            return File.Exists(FileName);
        }
        //! Checks if the dependency will be generated as part of the project build
        private static bool DependencyIsProjectGenerated(Dependency d)
        {
            // Only these dependency kinds are produced by building another project. All other
            // types give false.
            switch(d.Type)
            {
                case DependencyType.Library: return true;
                case DependencyType.Project: return true;
                case DependencyType.Assembly: return true;
                case DependencyType.Program: return true;
            }
            return false;
        }

        public bool Read(Dictionary<Guid, ProjectFile> idSet, TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            bool success;
            // A valid cache skips MSBuild evaluation entirely. The cache is written only after a
            // successful parse, so a failed parse never leaves a cache behind.
            if (IsCacheValid())
            {
                success = ReadCache(idSet, args, reporter);
            }
            else
            {
                success = ReadProjectFile(idSet, tfs, args, reporter);
                if (success) success = WriteCache(tfs, args, reporter);
            }
            if (success)
            {
                // Update matching configurations
                SetCurrentConfigurationPlatform(DefaultConfigurationPlatform, reporter);
            }
            return success;
        }

        //! Reads the ProjectFile from msbuild
        public bool ReadProjectFile(Dictionary<Guid, ProjectFile> idSet, TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (!File.Exists(FileName))
            {
                reporter.ReportError("Failed to load project file \"{0}\": File does  not exist", LocalPath);
                return false;
            }

            // Cancellation is checked before the costly MSBuild load, not during the
            // per-configuration loop.
            args.CancellationToken.ThrowIfCancellationRequested();

            if (args.IsVerbose)
            {
                reporter.Report("Parsing project file \"{0}\"", LocalPath);
            }

            // The collection is disposed at the end of this block, but m_msproject keeps referring
            // to the project loaded into it.
            using (var pc = new ProjectCollection())
            {
                m_msproject = new Project(FileName, null, null, pc);
                var targets = m_msproject.Targets.Values.Where(t => !String.IsNullOrEmpty(t.Outputs)).ToArray();

                // Get the projects guid
                {
                    var guidValue = m_msproject.GetPropertyValue("ProjectGuid");
                    // An empty ProjectGuid property keeps the guid taken from the solution. A
                    // non-empty value must parse, or the read fails.
                    if (string.IsNullOrEmpty(guidValue) && m_guid != Guid.Empty)
                    {

                    }
                    else if (!Guid.TryParse(guidValue, out m_guid))
                    {
                        reporter.ReportError("Failed to parse guid \"{0}\" of project {1}", guidValue, LocalPath);
                        return false;
                    }
                }

                //! Lock the id lookup table for duplication checking
                lock (idSet)
                {
                    // Check if already in set
                    if (idSet.ContainsKey(m_guid))
                    {
                        var p = idSet[m_guid];
                        if (p.LocalPath == LocalPath)
                        {
                            reporter.ReportError(
                                "Project \"{0}\" is included in multiple solutions:\n" +
                                "  \"{1}\"\n  \"{2}\"",
                                LocalPath,
                                Path.Combine(Component.LocalPath, Component.Workspace),
                                Path.Combine(p.Component.LocalPath, p.Component.Workspace));
                            return false;
                        }


                        // Duplicate id
                        reporter.ReportError("Duplicate guids on projects {0} and {1}", LocalPath, p.LocalPath);
                        return false;
                    }

                    // Add to lookup table
                    idSet.Add(Guid, this);
                }

                // Store orignal xml
                m_originalXml = m_msproject.Xml.RawXml;

                Configurations = new List<string>();
                Platforms = new List<string>();
                // Get the configuration and platform
                var configPattern = new Regex(@"'\$\(Configuration\)\|\$\(Platform\)' *== *'(?<config>[^|]+)\|(?<platform>[^']+)'", RegexOptions.ExplicitCapture);
                var cfgs = m_msproject.Xml.AllChildren.Where(e => e.Condition != null)
                    .Select(e=> new { element = e,match = configPattern.Match(e.Condition) })
                    .Where(a=> a.match.Success)
                    .Select(a => new Solution.ConfigurationPlatform
                    {
                        Configuration = a.match.Groups["config"].Value,
                        Platform = a.match.Groups["platform"].Value.Replace("AnyCPU", "Any CPU")
                    }).ToList();
                // Configurations and platforms are deduplicated and sorted separately. The loop
                // below therefore visits their full cross product, including pairs the file never
                // declares.
                Configurations = cfgs.Select(c => c.Configuration).Distinct().OrderBy(c => c).ToArray();
                Platforms = cfgs.Select(c => c.Platform).Distinct().OrderBy(c => c).ToArray();

                //
                // Supply defaults if it is non-buildable project
                //
                if (!Configurations.Any()) Configurations = new[] { "Debug" };
                if (!Platforms.Any()) Platforms = new[] { "Any CPU" };

                m_projectDependencies.Clear();
                m_projectOutputs.Clear();
                    
                // For all configurations and platforms set the location
                // and read in the outputs and dependencies
                foreach (var c in Configurations)
                {
                    // Each global property change requires the ReevaluateIfNecessary call below
                    // before any property or item value reflects the new pair.
                    m_msproject.SetGlobalProperty("Configuration", c);

                    foreach (var p in Platforms)
                    {
                        var cp = new Solution.ConfigurationPlatform { Configuration = c, Platform = p };
                        m_msproject.SetGlobalProperty("platform", p);
                        m_msproject.ReevaluateIfNecessary();

                        // All readers run against the same evaluated project, so they must stay
                        // after the reevaluation for this pair.
                        ReadImports(cp);
                        ReadOutputs(cp, reporter);
                        ReadVcDependencies(cp, tfs);
                        ReadItemsDeps(cp, tfs);
                        ReadCustomBuildSteps(cp, tfs);
                    }
                }

            }

            return true;
        }

        //! Finds out the output files of the project
        private void AddOutputFile(Solution.ConfigurationPlatform cp, string file)
        {
            // Creates the per-pair list on first use, so a pair with no outputs has no key at all.
            if (!m_projectOutputs.ContainsKey(cp))
                m_projectOutputs[cp] = new List<string>();
            var outputSet = m_projectOutputs[cp];

            // Only the file name is stored. Outputs with the same name in different folders
            // collapse into one entry.
            file = Path.GetFileName(file);
            if (!outputSet.Contains(file))
            {
                m_outputs = null;
                outputSet.Add(file);
            }
        }
        
        //! Adds a dependency to the current config/platform
        private void AddDependency(Solution.ConfigurationPlatform cp, Dependency dep)
        {
            if (!m_projectDependencies.ContainsKey(cp))
                m_projectDependencies[cp] = new List<Dependency>();
            var depSet = m_projectDependencies[cp];

            // Don't add duplicate dependencies
            if (depSet.Any(d=>d.Type == dep.Type && d.Value == dep.Value)) return;

            m_dependencies = null;
            depSet.Add(dep);
        }

        //! Finds out the output files of the project
        private void ReadOutputs(Solution.ConfigurationPlatform cp, IBuildControlReporter reporter)
        {
            string outputType = m_msproject.GetPropertyValue("OutputType");
            string targetName = m_msproject.GetPropertyValue("TargetName");

            // check if the project imports an output file or pdb
            var lib = m_msproject.ItemDefinitions["Lib"];
            var link = m_msproject.ItemDefinitions["Link"];
            if (lib != null)
            {
                AddOutputFile(cp, lib.GetMetadataValue("OutputFile"));
                if (link != null)
                {
                    AddOutputFile(cp, link.GetMetadataValue("ProgramDatabaseFile"));
                }
            }
            else if (link != null)
            {
                // A Link-only project yields the linked binary, its pdb and its import library.
                AddOutputFile(cp, link.GetMetadataValue("OutputFile"));
                AddOutputFile(cp, link.GetMetadataValue("ProgramDatabaseFile"));
                AddOutputFile(cp, link.GetMetadataValue("ImportLibrary"));
            }
            else
            {

                // Without C++ item definitions, the outputs are guessed from OutputType and
                // TargetName. For example, a library named Core gives Core.dll, Core.lib,
                // CoreD.lib and Core.pdb.
                switch (outputType.ToLower())
                {
                    case "library": //              Compile a .dll
                        AddOutputFile(cp, targetName + ".dll");
                        AddOutputFile(cp, targetName + ".lib");
                        AddOutputFile(cp, targetName + "D.lib");
                        AddOutputFile(cp, targetName + ".pdb");
                        break;
                    case "exe":     //               Compile a .exe file
                    case "winexe":  //              Compile a Windows program
                        AddOutputFile(cp, targetName + ".exe");
                        AddOutputFile(cp, targetName + ".pdb");
                        break;
                    case "staticlibrary": //        Compile a .lib file
                        AddOutputFile(cp, targetName + ".lib");
                        AddOutputFile(cp, targetName + "D.lib");
                        break;
                    // An empty OutputType yields no outputs and no error.
                    case "": ////////////////////////// Project probably doesn't use code
                        break;
                    default:
                        reporter.ReportError("Project \"{0}\": Parsing error: Unknown output type \"{1}\" ", LocalPath, outputType);
                        break;
                }
            }

            string docFile = m_msproject.GetPropertyValue("DocumentationFile");
            if (!string.IsNullOrEmpty(docFile))
            {
                // The documentation file is recorded by name only, like every other output.
                AddOutputFile(cp, Path.GetFileName(docFile));
            }
        }

        //! Imports
        private void ReadImports(Solution.ConfigurationPlatform cp)
        {
            var imports =
                        from import in m_msproject.Xml.Imports
                        let path = m_msproject.ExpandString(import.Project)
                        where !Path.IsPathRooted(path)
                        select new
                        {
                            Filename = Path.GetFileName(path),
                            FullPath = path
                        };

            // Hash the result to remove duplicates
            var hash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var import in imports)
            {
                // Duplicates are keyed on the file name, case-insensitively. When two imports
                // share a name in different folders, only the first is kept.
                if (!hash.Add(import.Filename)) continue; // Skip duplicated filename
                AddDependency(cp,new Dependency(import.Filename, import.FullPath) { Type = DependencyType.File });
            }
        }

        //! Predicate for VC dependencies
        private bool ShouldAddDependency(string filePath, TfsWorkspace tfs)
        {
            // if it's in the product path, add it as a dependency
            if (filePath.StartsWith(ProductPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            else
            // if it's in SDK, 
            if (filePath.StartsWith(SDKPath, StringComparison.OrdinalIgnoreCase))
            {
                // Make sure it's not in the same folder as this project or below (ie generated)
                if (filePath.StartsWith(Path.GetDirectoryName(Component.FileName),
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    return false;
                }
                // If it's under source control assume it's a file that we'll be checked in
                if (tfs != null)
                {
                    bool isInVc;
                    if (tfs.TryCheckIsVersionControlled(filePath, out isInVc) && isInVc)
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        //! Reads the LibraryPath field
        private void ReadVcDependencies(Solution.ConfigurationPlatform cp, TfsWorkspace tfs)
        {
            // Read VC specific dependencies
            if (!m_msproject.ItemDefinitions.ContainsKey("Link") &&
                !m_msproject.ItemDefinitions.ContainsKey("Lib")) return;
            //
            // Link dependencies


            // Fetch the base path
            var basePath = BasePath;
            while (basePath != null && !basePath.EndsWith("SDK")) basePath = Path.GetDirectoryName(basePath);

            // Fetch lookup directories
            var libDirs = (m_msproject.ItemDefinitions["Link"].GetMetadataValue("AdditionalLibraryDirectories") ?? "").Split(';')
                .Select(p=>p.Replace("\"","")).Where(path => path != "").ToList();
            // Add from library path
            libDirs.AddRange(m_msproject.GetPropertyValue("LibraryPath").Split(';').Select(p => p.Replace("\"", ""))
                .Where(path => path != ""));
            // An empty entry combines with the project directory below, so the project folder
            // itself is searched last.
            libDirs.Add(""); //  The project directory is in the library path by default
            
            var additionalLibs = new List<string>();
            // Depends on whether we are compiling a library or an executable
            string outputType = m_msproject.GetPropertyValue("OutputType").ToLower();
            // Static libraries take their inputs from Lib. Everything else takes them from Link.
            if (outputType == "staticlibrary")
            {
                additionalLibs.AddRange((m_msproject.ItemDefinitions["Lib"].GetMetadataValue("AdditionalDependencies") ?? "").Split(';').Where(path => path != ""));
            }
            else
            {
                additionalLibs.AddRange((m_msproject.ItemDefinitions["Link"].GetMetadataValue("AdditionalDependencies") ?? "").Split(';').Where(path => path != ""));
            }
            // For all entries in the additional libs
            foreach (var dep in additionalLibs)
            {
                // For all lookup directories
                var found =
                    (from dir in libDirs
                        // Check for rooted directories
                        let rootedDir = Path.IsPathRooted(dir) ? dir : Path.Combine(m_msproject.DirectoryPath, dir)
                        // Combine the directory and file name
                        let path = PathUtils.Simplify(Path.Combine(rootedDir, dep))
                        // Filter out non existant files
                        where File.Exists(path)
                        select path);
                // Check if the result is not for an sdk directory and we are under source control
                var skip = false;
                // skip becomes true only when some found path fails ShouldAddDependency, and that
                // library is then skipped. firstFound holds the last path examined, or null when
                // no file was found. A library that was not found is still recorded, with a null
                // path.
                string firstFound = null;
                foreach(var f in found)
                {
                    firstFound = f;
                    if(!ShouldAddDependency(f, tfs))
                    {
                        skip = true;
                        break;
                    }
                }
                if (!skip)
                {
                    var filename = Path.GetFileName(dep);

                    // Fixup dependencies pointing to SDK to be relative to this project
                    var actualPath = firstFound;
                    if (actualPath != null && actualPath.StartsWith(SDKPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Paths under the SDK are stored relative to this project's folder, so the
                        // cache does not depend on where the tree is checked out.
                        actualPath = PathUtils.GetRelativePath(Path.GetDirectoryName(FileName), actualPath);
                    }

                    AddDependency(cp,new Dependency(filename, actualPath) { Type = DependencyType.Library });
                }
            }
        }

       
        //! Reads in the custom build steps
        private void ReadCustomBuildSteps(Solution.ConfigurationPlatform cp,TfsWorkspace tfs)
        {
            // Collects every command line the build may run: the pre-build and post-build events
            // plus the commands of each CustomBuildStep and CustomBuild item.
            var usedProcesses = new List<string>();
            // check pre and post build steps
            usedProcesses.Add(m_msproject.GetPropertyValue("PostBuildEvent"));
            usedProcesses.Add(m_msproject.GetPropertyValue("PreBuildEvent"));

            // chekc for CustomBuildStep
            foreach (var i in m_msproject.GetItems("CustomBuildStep"))
                {
                    usedProcesses.Add(i.GetMetadataValue("Command"));
            }

            // Check for CustomBuild
            foreach (var i in m_msproject.GetItems("CustomBuild"))
            {
                usedProcesses.Add(i.GetMetadataValue("Command"));
            }

            // All used processes are seperate lines
            foreach (var p in usedProcesses.SelectMany(step=>step.Split('\n')))
            {
                //! Skip empty lines
                if (String.IsNullOrEmpty(p)) continue;
                string process = null;
                //! Check if the program is quoted
                if (p[0] == '"')
                {
                    var endIndex = p.IndexOf('"', 1);
                    if (endIndex == -1) continue;
                    process = p.Substring(1, endIndex - 1);
                }
                else
                {
                    //! Check for program with no args
                    int index = p.IndexOf(' ');
                    if (index == -1) index = p.Length;
                    process = p.Substring(0, index);
                }
                if (process == null) continue;
                
                //! Skip the program if it contains invalid path characters
                if (process.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                {
                    continue;
                }
                
                //! Get the filename without the extension
                string programFile = Path.GetFileNameWithoutExtension(process);

                //! Check if the program should be included in the project file
                if (IsProgramDependency(process, tfs))
                {
                    AddDependency(cp, new Dependency { Type = DependencyType.Program, Value = programFile });
                }
            }
        }

        //! Should the given program be included in the project file
        private bool IsProgramDependency(string program,TfsWorkspace tfs)
        {
            // Lower-casing and trimming make dictionary keys match regardless of how the command
            // was written.
            program = program.ToLower().Trim();

            // Skip empty programs
            if (program == "")
                return false;

            // Remove echo stuff
            if (program == "echo") return false;
            // Covers forms like echo. and echo.off, which the first-word split leaves attached.
            if (program.StartsWith("echo.", StringComparison.OrdinalIgnoreCase)) return false;
            if (program == "ren") return false;

            // Check if program has an extension
            var programPath = program;
            var ext = Path.GetExtension(program);
            var validExts = new[] {".exe", ".bat", ".cmd", ".ps1"};
            // Assume an exe if the program has no known extension
            if (String.IsNullOrEmpty(ext) || !validExts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                programPath += ".exe";

            // Check if path is local
            if(!Path.IsPathRooted(programPath))
            {
                // Get project path and append program
                var path = Path.GetDirectoryName(FileName);
                programPath = Path.Combine(path, programPath);
            }

            // Check if file exits in project directory
            if (File.Exists(programPath)) return false;

            // Lowercased program because of dictionary lookup requirement
            program = program.ToLower();

            // Check if the program is in the dictionary

            // Lock dictionary
            bool isInSdk;
            // The map is static and shared by every project and thread, so access is locked. It is
            // pre-seeded with shell built-ins mapped to false, and each new program name is
            // resolved once per process.
            lock (s_programIsInSdkMap)
            {
                // for speed
                if (!s_programIsInSdkMap.TryGetValue(program, out isInSdk))
                {
                    // Check if the program exists in any of the path variables
                    isInSdk = true;
                    // Get binary paths
                    var paths = m_msproject.GetPropertyValue("ExecutablePath")
                        .Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)
                        .ToList();
                    // Add VisualStudio paths 
                    if (paths.Count == 0)
                        paths = Environment.GetEnvironmentVariable("PATH").Split(new[] {Path.PathSeparator}, StringSplitOptions.RemoveEmptyEntries)
                            .ToList();

                    // For all paths
                    foreach (var path in paths)
                    {
                        // Create file name
                        var file = PathUtils.Simplify(Path.Combine(path, program));
                        // Add extenstion into account
                        if (String.IsNullOrEmpty(ext) || !validExts.Contains(ext, StringComparer.OrdinalIgnoreCase)) file += ".exe";
                        // Find out if it matches
                        if (File.Exists(file))
                        {
                            isInSdk = ShouldAddDependency(file, tfs);
                            break;
                        }
                    }

                    s_programIsInSdkMap[program] = isInSdk;
                }
            }

            return isInSdk;
        }

        private string GetComFiles(string clsid)
        {
            // The CLSID must be a GUID string, or the Guid constructor throws. A type that
            // resolves returns its assembly's location.
            var type = Marshal.GetTypeFromCLSID(new Guid(clsid));
            if (type != null) return type.Assembly.Location;
            // Type not found, look it up in the registry
            using (var regKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            {
                // Looks first in the 32-bit view, then in the native CLSID key, then in TypeLib.
                var clsidKey = regKey.OpenSubKey(@"Wow6432Node\CLSID\" + clsid);
                if (clsidKey == null) clsidKey = regKey.OpenSubKey(@"CLSID\" + clsid);
                if (clsidKey == null) clsidKey = regKey.OpenSubKey(@"TypeLib\" + clsid);

                if (clsidKey != null)
                {
                    // Returns the first existing dll found under the key, searching depth-first.
                    var res = FindDllKey(clsidKey);
                    clsidKey.Dispose();
                    return res;
                }
                return null;
            }
        }

        //! search key for file ending  with dll
        private string FindDllKey(RegistryKey key)
        {
            // Check this key
            var dll = key.GetValue("") as string ?? string.Empty;
            if (dll.EndsWith(".dll", StringComparison.CurrentCultureIgnoreCase) && File.Exists(dll))
                return dll;

            // check sub keys
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                // Subkeys are opened read-only and disposed after each recursive step.
                using (var subkey = key.OpenSubKey(subKeyName,false))
                {
                    var subRes = FindDllKey(subkey);
                    if (subRes != null)
                        return subRes;
                }
            }

            return null;
        }

        //! Reads the items from the project
        private void ReadItemsDeps(Solution.ConfigurationPlatform cp, TfsWorkspace tfs)
        {
            foreach (var item in m_msproject.Items)
            {
                string fileName; // File name of DLL
                switch (item.ItemType)
                {
                    // if we find any file dependencies
                    case "Reference":
                        fileName = item.EvaluatedInclude;
                        // Strip the extenstion if it's a dll
                        if (fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            fileName = Path.GetFileNameWithoutExtension(fileName);
                        }
                        else
                        {
                            // Strip off things after the comma (gets rid of some ugly culture, version, and publicKey)
                            fileName = item.UnevaluatedInclude.Split(',').First();
                            // Strip off ending backslash
                            if (fileName.EndsWith("\\")) fileName = fileName.Substring(0, fileName.Length - 1);
                        }
                        // Look up the hint path of the reference
                        var hintPath = item.DirectMetadata?.FirstOrDefault(md => md.Name == "HintPath")
                            ?? item.Metadata?.FirstOrDefault(md => md.Name == "HintPath");
                        AddDependency(cp, new Dependency(fileName, hintPath?.EvaluatedValue) { Type = DependencyType.Assembly });
                        break;

                    case "COMReference":

                        // remove extra commad stuff in the filename (assume the path is in the sdk dir)
                        fileName = item.UnevaluatedInclude.Split(',').First();
                        // strip off the ending backslash
                        if (fileName.EndsWith("\\")) fileName = fileName.Substring(0, fileName.Length - 1);

                        // Match for file
                        var clsid = item.GetMetadataValue("Guid");
                        var comFilePath = GetComFiles(clsid);
                        // A COM reference whose server file cannot be found is still recorded.
                        if (comFilePath == null || ShouldAddDependency(comFilePath,tfs))
                        {
                            AddDependency(cp, new Dependency { Type = DependencyType.Assembly, Value = fileName });
                        }
                        break;

                    case "ProjectReference":
                        // Project references are normalised to the braced GUID form, e.g.
                        // {0f8fad5b-d9cb-469f-a165-70867728950e}. Metadata that is not a GUID
                        // throws here.
                        var guidString = Guid.Parse(item.GetMetadataValue("Project")).ToString("B");
                        var name = item.GetMetadataValue("Name");
                        AddDependency(cp, new Dependency { Type = DependencyType.Project, Value = guidString });
                        break;

                    case "Shadow":
                        var shadowName = Path.GetFileNameWithoutExtension(item.EvaluatedInclude);
                        break;
                    // Install items written by this tool are not treated as dependencies.
                    case GarvotiaItemType:
                        break;

                    default:
                        fileName = item.EvaluatedInclude;
                        // Strip path if the file contains bad path chars
                        if (!Path.GetInvalidPathChars().Any(ic => fileName.Contains(ic)))
                        {
                            fileName = Path.GetFileName(fileName);
                        }
                        break;
                }
            }
        }

        //! Checks if the cache is valid
        public bool IsCacheValid()
        {
            var cacheFilename = GetCacheFileName();
            if (!File.Exists(cacheFilename)) return false;

            // The cache is stale when it is older than the project file.
            if (File.GetLastWriteTime(cacheFilename) < File.GetLastWriteTime(FileName)) return false;

            // The cache is also stale when it is older than the calling assembly, so rebuilding
            // that assembly forces every project to be parsed again.
            if (File.GetLastWriteTime(cacheFilename) < File.GetLastWriteTime(System.Reflection.Assembly.GetCallingAssembly().Location)) return false;

            return true;
        }

        //! Reads the xml data
        public bool ReadCache(Dictionary<Guid, ProjectFile> idSet, BuildControlArguments args, IBuildControlReporter reporter)
        {
            string cacheFilename = GetCacheFileName();
            if (!File.Exists(cacheFilename)) return false;

            if (args.IsVerbose)
            {
                reporter.Report("Reading cached project file \"{0}\"", LocalPath);
            }

            var serializer = new DataContractSerializer(typeof(ProjectFileCache));
            ProjectFileCache cache;
            // The stream is closed after the read, and also when a deserialization exception
            // propagates to the caller.
            using (FileStream fileStream = File.OpenRead(cacheFilename))
            {
                cache = (ProjectFileCache)serializer.ReadObject(fileStream);
            }
            m_guid = cache.Guid;
            // Replaces the per-pair dictionaries entirely, so anything collected earlier is
            // discarded.
            m_projectOutputs = cache.OutputFiles;
            m_projectDependencies = cache.Dependencies;
            Platforms = cache.Platforms;
            Configurations = cache.Configurations;

            //! Lock the id lookup table for duplication checking
            lock (idSet)
            {
                // Check if already in set
                if (idSet.ContainsKey(m_guid))
                {
                    var p = idSet[Guid];
                    if (p.LocalPath == LocalPath)
                    {
                        reporter.ReportError(
                            "Project \"{0}\" is included in multiple solutions:\n" +
                            "  \"{1}\"\n  \"{2}\"",
                            LocalPath,
                            Path.Combine(Component.LocalPath, Component.Workspace),
                            Path.Combine(p.Component.LocalPath, p.Component.Workspace));
                        return false;
                    }


                    // Duplicate id
                    reporter.ReportError("Duplicate guids on projects {0} and {1}", LocalPath, idSet[Guid].LocalPath);
                    return false;
                }

                // Add to lookup table
                idSet.Add(Guid, this);
            }

            return true;
        }

        public void RemoveCache(TfsWorkspace tfs, IBuildControlReporter reporter)
        {
            TfsWorkspace.Delete(tfs, GetCacheFileName(), reporter);
        }

        //! Writes the cache file
        public bool WriteCache(TfsWorkspace tfs,BuildControlArguments args,IBuildControlReporter reporter)
        {
            var serializer = new DataContractSerializer(typeof(ProjectFileCache));
            var cache = new ProjectFileCache();
            cache.Guid = Guid;
            cache.Type = Type;
            cache.OutputFiles = m_projectOutputs;
            cache.Dependencies = m_projectDependencies;
            cache.Platforms = Platforms.ToList();
            cache.Configurations = Configurations.ToList();

            string cacheFilename = GetCacheFileName();
            // check out if it exists
            bool cacheExisted = File.Exists(cacheFilename);
            // An existing cache file is checked out under version control, or has its attributes
            // cleared so a read-only file can be overwritten.
            if (cacheExisted)
            {
                // check out solution
                if (args.WriteSolutionInTFS && tfs != null)
                {
                    if (!tfs.CheckOut(cacheFilename,reporter))
                    {
                        reporter.ReportError("Unable to write project cache file \"{0}\"", cacheFilename);
                        return false;
                    }
                }
                else
                {
                    File.SetAttributes(cacheFilename, FileAttributes.Normal);
                }
            }

            // The cache is always rewritten in full with indented XML.
            var writer = XmlWriter.Create(cacheFilename, new XmlWriterSettings { Indent = true });
            serializer.WriteObject(writer, cache);
            writer.Close();

            // Only a newly created cache file is added to the workspace. An existing one was
            // already checked out above.
            if (!cacheExisted)
            {
                // Add to tfs workspace
                if (args.WriteSolutionInTFS && tfs != null)
                {
                    if (!tfs.Add(cacheFilename, reporter))
                    {
                        reporter.ReportError("Unable to write project cache file \"{0}\"", cacheFilename);
                        return false;
                    }
                }
            }

            return true;
        }

        public IEnumerable<SolutionProject> GenerateSolutionProject(SolutionProject parentProject)
        {
            // A project whose file is missing yields no solution entry.
            if (!ShouldIncludeInSolution()) yield break;
            // Create the solution Project and use it as the parent
            var solutionProject = new SolutionProject(Type, Name, FileName, Guid, parentProject);
            {
                solutionProject.Platforms = Platforms;
                solutionProject.Configurations = Configurations;
                solutionProject.SolutionToProjectConfigurations = SolutionToProjectConfigurationPlatforms;
                solutionProject.SccPath = SccPath;
                solutionProject.SccProvider = SccProvider;

                // Project -> Solution dependcies
                solutionProject.DependenciesGuids = Dependencies
                    .Where(dp => dp.Resolution != null)
                    .Select(dp => dp.Resolution.GetDependencyGuid())
                    .Distinct().ToList();
            }
            yield return solutionProject;
        }

        private bool SaveChanges(TfsWorkspace tfs, IBuildControlReporter reporter)
        {
            // Save
            if (m_msproject != null && m_msproject.Xml.RawXml != m_originalXml)
            {
                if (tfs != null && tfs.IsVersionControlled(m_msproject.FullPath))
                {
                    if (!tfs.CheckOut(m_msproject.FullPath,reporter))
                    {
                        reporter.ReportError("Unable to save changes to project \"{0}\"", m_msproject.FullPath);
                        return false;
                    }
                }
                else
                {
                    // Files outside version control, or any file when no workspace is given, have
                    // their read-only flag cleared instead.
                    File.SetAttributes(m_msproject.FullPath, FileAttributes.Normal);
                }
                m_msproject.Save();
            }

            return true;
        }

        //! Writes a build project
        public bool WriteBuildProject(ComponentFile component,TfsWorkspace tfs,BuildControlArguments args,IBuildControlReporter reporter)
        {
            // Replaces $(SolutionDir) references before saving, so the project builds from the
            // component folder.
            FixSolutionOutDir(component);
            return SaveChanges(tfs, reporter);
        }

        //! Writes the install project
        public bool WriteInstallProject(ComponentFile component, TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            // An existing file is loaded and its XML captured, so SaveChanges can tell whether
            // this rewrite changed anything.
            if (File.Exists(FileName))
            {
                // As in ReadProjectFile, the project stays usable after its collection is disposed.
                using (var pc = new ProjectCollection())
                {
                    m_msproject = new Project(FileName, null, null, pc);
                    m_originalXml = m_msproject.Xml.RawXml;
                }
            }
            else
            {
                // Create new project
                m_msproject = new Project();
                // A new file is saved empty first so that it exists on disk before being added to
                // the workspace.
                m_msproject.Save(FileName);
                if (args.WriteSolutionInTFS && tfs != null)
                    if (!tfs.Add(FileName, reporter))
                        return false;
            }

            //
            // Clean the project
            //

            var remove = new List<ProjectElement>();
            // Removes every target, item group and property group. Imports and other elements
            // remain.
            remove.AddRange(m_msproject.Xml.Targets.ToList());
            remove.AddRange(m_msproject.Xml.ItemGroups);
            remove.AddRange(m_msproject.Xml.PropertyGroups);
            foreach (var r in remove) m_msproject.Xml.RemoveChild(r);

            Platforms = new[] { "Any CPU", "x86", "x64" };
            Configurations = new[] { "Debug", "Release" };
            foreach (var c in Configurations)
            {
                foreach (var p in Platforms)
                {
                    // Writes one empty property group for each of the six pairs, converting Any
                    // CPU back to AnyCPU. For example, Release|Any CPU becomes 'Release|AnyCPU'.
                    m_msproject.Xml.AddPropertyGroup().Condition = $"'$(Configuration)|$(Platform)' == '{c}|{p.Replace("Any CPU", "AnyCPU")}'";
                }
            }

            m_msproject.Xml.DefaultTargets = "Build";
            // The project GUID is written in upper-case braced form.
            m_msproject.Xml.AddProperty("ProjectGuid", Guid.ToString("B").ToUpper());
            // The Build target only runs GarvotiaBuild.exe with the current configuration.
            var target = m_msproject.Xml.AddTarget("Build");

            var task = target.AddTask("Exec");
            var command = $"GarvotiaBuild.exe -restoreversion -i -target \"$(Configuration)\"";
            task.SetParameter("Command", command);

            // These targets delegate to Build or do nothing, so Visual Studio and MSBuild callers
            // find the names they expect.
            m_msproject.Xml.AddTarget("Rebuild").DependsOnTargets = "Clean;Build";
            m_msproject.Xml.AddTarget("GetNativeManifest").DependsOnTargets = "Build";
            m_msproject.Xml.AddTarget("GetCopyToOutputDirectoryItems").DependsOnTargets = "Build";
            m_msproject.Xml.AddTarget("Clean");


            // Supplies Debug|AnyCPU when the build is invoked without a configuration or platform.
            m_msproject.Xml.AddProperty("Configuration", "Debug").Condition = " '$(Configuration)' == '' ";
            m_msproject.Xml.AddProperty("Platform", "AnyCPU").Condition = " '$(Platform)' == '' ";

            return SaveChanges(tfs, reporter);
        }

        public bool WritePrebuildProject(ComponentFile component, TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (File.Exists(FileName))
            {

                // Same load-or-create sequence as the install project. Only the Exec command
                // differs below.
                using (var pc = new ProjectCollection())
                {
                    m_msproject = new Project(FileName, null, null, pc);
                    m_originalXml = m_msproject.Xml.RawXml;
                }
            }
            else
            {
                // Create new project
                m_msproject = new Project();
                m_msproject.Save(FileName);
                if (args.WriteSolutionInTFS && tfs != null)
                    if (!tfs.Add(FileName, reporter))
                        return false;
            }

            // Clean the project
            var remove = new List<ProjectElement>();
            remove.AddRange(m_msproject.Xml.Targets.ToList());
            remove.AddRange(m_msproject.Xml.ItemGroups);
            remove.AddRange(m_msproject.Xml.PropertyGroups);
            foreach (var r in remove) m_msproject.Xml.RemoveChild(r);

            Platforms = new string[] { "Any CPU", "x86", "x64" };
            Configurations = new string[] { "Debug", "Release" };
            foreach (var c in Configurations)
            {
                foreach (var p in Platforms)
                {
                    m_msproject.Xml.AddPropertyGroup().Condition = $"'$(Configuration)|$(Platform)' == '{c}|{p.Replace("Any CPU", "AnyCPU")}'";
                }
            }

            m_msproject.Xml.DefaultTargets = "Build";
            m_msproject.Xml.AddProperty("ProjectGuid", Guid.ToString("B").ToUpper());
            var target = m_msproject.Xml.AddTarget("Build");

            var task = target.AddTask("Exec");
            // The prebuild Build target takes no configuration argument.
            var command = $"GarvotiaBuild.exe -updateversion";
            task.SetParameter("Command", command);

            m_msproject.Xml.AddTarget("Rebuild").DependsOnTargets = "Clean;Build";
            m_msproject.Xml.AddTarget("GetNativeManifest").DependsOnTargets = "Build";
            m_msproject.Xml.AddTarget("GetCopyToOutputDirectoryItems").DependsOnTargets = "Build";
            m_msproject.Xml.AddTarget("Clean");


            m_msproject.Xml.AddProperty("Configuration", "Debug").Condition = " '$(Configuration)' == '' ";
            m_msproject.Xml.AddProperty("Platform", "AnyCPU").Condition = " '$(Platform)' == '' ";


           return SaveChanges(tfs, reporter);
        }

        //! FixSolutionOutDir"
        private void FixSolutionOutDir(ComponentFile component)
        {
             if (m_msproject == null) return;
            // calculate relative path from the SDK
            string relDir = PathUtils.GetRelativePath(Path.GetDirectoryName(FileName), Path.GetDirectoryName(component.FileName));
            // if It's empty, use the current folder
            if (relDir == "")
            {
                relDir = ".";
            }
            // The trailing backslash matches $(SolutionDir), which ends in one, so replaced paths
            // keep their separators.
            relDir += "\\";
            // fix up all the SolutionDir paths
            if (Path.GetExtension(FileName).Equals(".vcxproj",StringComparison.OrdinalIgnoreCase))
            {
                var vsProps = m_msproject.Xml.Properties.Where(p => p.Value.Contains("$(SolutionDir)")).ToList();
                foreach (var p in vsProps) p.Value = p.Value.Replace("$(SolutionDir)", relDir);
                // Fixup all the compiler/linker properties
                foreach (var p in m_msproject.Xml.ItemDefinitions)
                {
                    var compProps = p.Metadata.Where(m => m.Value.Contains("$(SolutionDir)")).ToList();
                    foreach (var mp in compProps) mp.Value = mp.Value.Replace("$(SolutionDir)", relDir);
                }
                // Fixup source files
                foreach (var p in m_msproject.Xml.Items)
                {
                    var compProps = p.Metadata.Where(m => m.Value.Contains("$(SolutionDir)")).ToList();
                    foreach (var mp in compProps) mp.Value = mp.Value.Replace("$(SolutionDir)", relDir);

                }

                // Check if OutDir is already set
                var outDirProp = m_msproject.Xml.Properties.FirstOrDefault(p => p.Name == "OutDir");

                // No OutDir set, set it for safety
                // OutDir controls where generated libraries get placed
                if (outDirProp == null)
                {
                    // get the original project property
                    var outDir = m_msproject.GetProperty("OutDir");
                    // Sub the $(SolutionDir) for the relative path
                    var value = outDir.UnevaluatedValue.Replace("$(SolutionDir)", relDir);
                    m_msproject.Xml.AddProperty("OutDir", value);
                }
            }

            // For every project type, any OutDir declared in a property group has $(SolutionDir)
            // replaced.
            var othDirProps =
                from pg in m_msproject.Xml.PropertyGroups
                from p in pg.Properties
                where p.Name == "OutDir"
                select p;
            foreach (var p in othDirProps)
            {
                if (p.Value.Contains("$(SolutionDir)"))
                {
                    p.Value = p.Value.Replace("$(SolutionDir)", relDir);
                }
            }
        }
    }
}
