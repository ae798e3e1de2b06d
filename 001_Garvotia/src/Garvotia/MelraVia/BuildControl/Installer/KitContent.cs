/*
 * Builds an in-memory model of installer content and writes it out as WiX XML. KitContent keeps
 * the standard root directories and grows a KitDirectory tree under them on demand. Each file,
 * shortcut, folder, registry value or environment variable gets its own KitComponent, tied to a
 * KitFeature and recorded both in its directory and in a flat list used for lookups by file name.
 * Files must be added before any shortcut or service registration that names them, because those
 * look the file up by name. WriteDirectoryTreeFile hands each subtree to KitDirectory.WriteNode,
 * and the item classes below each write their own WiX elements through a WriteNode method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl.Installer
{
    internal class KitContent
    {
        /// <summary>
        /// Supplies the features, the per-path feature overrides and the WSX path used below.
        /// </summary>
        private readonly KitDefinition m_config;
        private readonly List<KitDirectory> m_directories;
        /// <summary>
        /// Every component made by CreateComponent, in creation order; GetFile searches this list,
        /// so the first added file with a given name wins.
        /// </summary>
        private readonly List<KitComponent> m_components = new List<KitComponent>();

        /// <summary>
        /// The standard directory list is kept by reference, so the tree built here grows inside
        /// the caller's KitDirectory objects.
        /// </summary>
        public KitContent(List<KitDirectory> standardDirs, KitDefinition config)
        {
            m_directories = standardDirs;
            m_config = config;
        }

        /// <summary>
        /// Shared across calls: each WriteDirectoryTreeFile call appends to this same Include
        /// element and returns it.
        /// </summary>
        readonly XElement m_includeFile = new XElement(WixConstants.GetWixNamespace() + "Include");

        /// <summary>
        /// Resolves a separator-delimited path whose first segment is a standard directory Id,
        /// creating any missing child with the Id "*" along the way; "PRODUCTFOLDER\bin\x64" finds
        /// the PRODUCTFOLDER root, then finds or adds "bin" and "x64" beneath it. Child names match
        /// case-sensitively, an unknown root throws, and an empty path throws
        /// IndexOutOfRangeException on parts[0].
        /// </summary>
        private KitDirectory GetDirectory(string path)
        {
            string[] parts = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            KitDirectory directory = m_directories.FirstOrDefault(d => d.Id == parts[0]);

            if (directory == null)
            {
                throw new Exception("\"" + parts[0] + "\" is not a standard directory.");
            }

            foreach (string dir in parts.Skip(1).ToArray())
            {
                KitDirectory entry = directory.Children.FirstOrDefault(p => p.DirectoryName == dir);

                if (entry == null)
                {
                    entry = new KitDirectory("*", dir);
                    directory.Children.Add(entry);
                }

                directory = entry;
            }

            return directory;
        }
        /// <summary>
        /// Returns the first file, across all components in creation order, whose Filename equals
        /// the name exactly (case-sensitive), or null when none matches.
        /// </summary>
        public KitFile GetFile(string filename)
        {
            return m_components.SelectMany(comp => comp.Files, (comp, file) => new { comp, file })
                .Where(a => a.file.Filename == filename).Select(a => a.file).FirstOrDefault();
        }
        /// <summary>
        /// Creates a component in the resolved directory and registers it there and in
        /// m_components. With a filename, it returns null instead when any component already in
        /// that directory holds a file or shortcut of that name, compared case-insensitively; with
        /// no filename the check is skipped and a component is always created.
        /// </summary>
        private KitComponent CreateComponent(KitFeature feature, string directory, string filename = null)
        {
            KitDirectory targetDirectory = GetDirectory(directory);

            if ((!string.IsNullOrWhiteSpace(filename) && targetDirectory.Components.Any(c => c.Files.Any(f => f.Filename.Equals(filename, StringComparison.InvariantCultureIgnoreCase))))
                ||
                (!string.IsNullOrWhiteSpace(filename) && targetDirectory.Components.Any(c => c.Shortcuts.Any(f => f.Name.Equals(filename, StringComparison.InvariantCultureIgnoreCase)))))
            {
                return null;
            }

            KitComponent kitComponent = new KitComponent(feature, targetDirectory);
            targetDirectory.Components.Add(kitComponent);
            m_components.Add(kitComponent);
            return kitComponent;
        }
        /// <summary>
        /// Turns a bracketed destination into a path for GetDirectory; for
        /// "[ProgramMenuFolder]\Tools\Sub" the split gives "[ProgramMenuFolder]" and "Tools\Sub",
        /// since Split is capped at two parts.
        /// </summary>
        private string ConvertDirRefToWixId(string path)
        {
            // Insert a separator after ] when it is not already followed by one; the backslashes
            // then become this system's separator.
            path = Regex.Replace(path, @"\]([^\\])", @"]\$1").Replace('\\', Path.DirectorySeparatorChar);

            // Splitting destination for shortcuts [ProgramMenuFolder]\ABB\Application Logger.lnk
            string[] parts = path.Split(new char[] { Path.DirectorySeparatorChar }, 2);

            //To handle case with DRAVEVIO sub folder for DTL.
            if (parts[0] == "[ProgramMenuFolder]" && parts.Count() > 1 && parts[1] == "DRAVEVIO")
            {
                // Only a remainder of exactly DRAVEVIO lands here, and
                // "[ProgramMenuFolder]DRAVEVIO" qualifies too once the separator is inserted; the
                // bare Id must then exist among the standard directories for GetDirectory.
                return "DRAVEVIO";
            }

            // Only the root keeps its brackets stripped, e.g. "[ProgramMenuFolder]\ABB" gives
            // "ProgramMenuFolder\DRAVEVIO".
            parts[0] = parts[0].Replace("[", "").Replace("]", "");
            // Rejoins with the system separator: "[ProgramMenuFolder]\Tools" gives
            // "ProgramMenuFolder\Tools", whose first segment GetDirectory matches against a
            // standard directory Id.
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
        /// <summary>
        /// Replaces the first segment of a relative target path with the root folder Id for the
        /// build target: "Bin\tools\a.dll" for BuildTarget.SDK becomes
        /// "PRODUCTSDKFOLDER\tools\a.dll". A path with no separator is replaced whole, and any
        /// other target throws DirectoryNotFoundException.
        /// </summary>
        private string ConvertRootToWixId(string path, BuildTarget target)
        {
            // Splitting destination
            string[] parts = path.Split(new char[] { Path.DirectorySeparatorChar}, 2);

            //Convert folder name to folder reference
            switch (target)
            {
                case BuildTarget.Product:
                    parts[0] = "PRODUCTFOLDER";
                    break;
                case BuildTarget.SDK:
                    parts[0] = "PRODUCTSDKFOLDER";
                    break;
                case BuildTarget.Test:
                    parts[0] = "PRODUCTTESTFOLDER";
                    break;
                default:
                    throw new DirectoryNotFoundException(string.Format("BuildTarget: {0} could not be converted to a default folder specified in the wsx file", target));
            }

            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
        /// <summary>
        /// Adds one copied file as its own component, placed in the directory part of the WiX path
        /// built from the relative target path. Returns null when that directory already holds a
        /// file or shortcut of the same name, so the first instruction for a name wins.
        /// </summary>
        public KitComponent AddFile(FileInstruction.CopyInstruction ci, string productPath, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (ci.FileInstruction.DelaySignInteropAssembly || ci.FileInstruction.CreateWinFormsWrapperForActiveX 
                || ci.FileInstruction.MakeInteropAssemblyPrimary)
            {
                // Unsupported options only produce a warning; the file is still added without
                // them.
                reporter.ReportWarning("Unsupported file instruction ({0}): {1}", ci.FileInstruction, ci.SourcePath);
            }

            string sourcePath = ci.GetTargetFullPath(args, productPath);
            // Remove(0, 3) drops the first three characters whatever they are, and throws
            // ArgumentOutOfRangeException on a path shorter than three.
            string relativePath = ci.GetTargetRelativePath(args).Remove(0, 3); //Removes ../ from the relative path.
            string destPath = ConvertRootToWixId(relativePath, ci.FileInstruction.BuildTarget);

            KitFeature feature = null;
            // Path.GetFullPath resolves the relative path against the process's current directory,
            // so an override only matches when its key equals that resolved path.
            if (m_config.FeatureOverrides.ContainsKey(Path.GetFullPath(relativePath)))
            {
                feature = m_config.FeatureOverrides[Path.GetFullPath(relativePath)];
            }
            else if (Path.GetExtension(relativePath) == ".pdb") // we do not want pdb's in the installer (Feature independent).
            {
                // The extension test is case-sensitive, so ".PDB" falls through to the
                // build-target choice; First throws InvalidOperationException when no feature has
                // the wanted Id, here and in the cases below.
                feature = m_config.Features.First(f => f.Id == WixConstants.FeatureDebug);
            }
            else
            {
                switch (ci.FileInstruction.BuildTarget)
                {
                    case BuildTarget.Product:
                        feature = m_config.Features.First(f => f.Id == WixConstants.FeatureMain);
                        break;
                    case BuildTarget.SDK:
                        feature = m_config.Features.First(f => f.Id == WixConstants.FeatureSDK);
                        break;
                    case BuildTarget.Test:
                        feature = m_config.Features.First(f => f.Id == WixConstants.FeatureTest);
                        break;
                }
            }
            if (feature == null) throw new Exception("The feature for the copy instruction " + relativePath + " could not be determined.");

            // The duplicate check uses the destination file name, e.g. "a.dll" for
            // "PRODUCTFOLDER\bin\a.dll", within directory "PRODUCTFOLDER\bin".
            KitComponent component = CreateComponent(feature, Path.GetDirectoryName(destPath), Path.GetFileName(destPath));
            if (component == null) return null; // Duplicate

            // The relative path becomes the WiX Source; the full path is used when the file is
            // harvested.
            KitFile file = new KitFile(relativePath, sourcePath, component, ci, reporter);
            component.Files.Add(file);

            return component;
        }
        /// <summary>
        /// Places a shortcut in its own component under the converted destination, in the same
        /// feature as the file it launches. The target must already have been added through
        /// AddFile; otherwise null is returned and nothing is created.
        /// </summary>
        public KitComponent AddShortcut(ShortcutInstruction shortcut)
        {
            //Start menu
            string directory = ConvertDirRefToWixId(shortcut.Destination);
            string filename = Path.GetFileName(shortcut.Command);

            // Matches the command's file name exactly and case-sensitively, taking the first added
            // file of that name in any directory.
            KitFile file = GetFile(filename);
            if (file == null)
            {
                return null;
            }

            // No filename is passed, so two shortcuts in one directory each get a component here.
            KitComponent component = CreateComponent(file.Component.Feature, directory, null);
            if (component == null) return null;

            // The working directory is the target component's DirectoryId; the root folder is the
            // first segment of the converted destination, e.g. "ProgramMenuFolder" for
            // "ProgramMenuFolder\Tools", or "DRAVEVIO" in the special case.
            component.Shortcuts.Add(new KitShortcut(shortcut.Name, file.Id, file.Component.DirectoryId, directory.Split(Path.DirectorySeparatorChar)[0]));
            return component;
        }
        /// <summary>
        /// Creates a main-feature component marked IsEmptyFolder for a bracketed directory
        /// reference, converted the same way as shortcut destinations.
        /// </summary>
        public KitComponent AddFolder(string path)
        {
            path = ConvertDirRefToWixId(path);

            KitComponent component = CreateComponent(m_config.Features.First(f => f.Id == WixConstants.FeatureMain), path);
            if (component == null) return null; // Probably an empty folder in the project root / Duplicate

            component.IsEmptyFolder = true;
            return component;
        }
        /// <summary>
        /// Maps a full hive name to its short form, e.g. HKEY_LOCAL_MACHINE to HKLM, lower-cases
        /// the type and stores the value in a main-feature component under TARGETDIR. Hive names
        /// match case-sensitively; anything else throws ArgumentException, and a null type throws
        /// NullReferenceException at ToLower.
        /// </summary>
        public KitComponent AddRegistryKey(string root, string path, string name, string value, string type)
        {
            switch (root)
            {
                case "HKEY_CLASSES_ROOT":
                    root = "HKCR";
                    break;
                case "HKEY_CURRENT_USER":
                    root = "HKCU";
                    break;
                case "HKEY_LOCAL_MACHINE":
                    root = "HKLM";
                    break;
                case "HKEY_USERS":
                    root = "HKU";
                    break;
                case "HKEY_CURRENT_CONFIG":
                    root = "HKCC";
                    break;
                default:
                    throw new ArgumentException("\"" + root + "\" is not a valid registry root.");
            }

            type = type.ToLower();

            // "TARGETDIR" has one segment, so GetDirectory returns that standard directory itself,
            // and passing no filename skips the duplicate check.
            KitComponent component = CreateComponent(m_config.Features.First(f => f.Id == WixConstants.FeatureMain), "TARGETDIR");
            if (component == null) return null; // Duplicate

            component.RegistryKeys.Add(new KitRegistryKey(root, path, name, value, type));
            return component;
        }
        /// <summary>
        /// Wraps one environment variable in a main-feature component under TARGETDIR; the flags
        /// pass unchanged to KitSystemVariable, which decides how the value is merged.
        /// </summary>
        public KitComponent AddSystemVariable(string name, string value, bool isSystem, bool isPrefixed, bool isAppended)
        {
            KitComponent component = CreateComponent(m_config.Features.First(f => f.Id == WixConstants.FeatureMain), "TARGETDIR");
            if (component == null) return null; // Duplicate

            component.SystemVariables.Add(new KitSystemVariable(name, value, isSystem, isPrefixed, isAppended));
            return component;
        }
        /// <summary>
        /// With a WsxPath of "C:\kits\Viewer.wsx" this writes HKLM
        /// Software\&lt;CompanyName&gt;\Viewer, value AutoBuildCompliant = 1 of type integer.
        /// </summary>
        public KitComponent AddAutoBuildCompliantComponent()
        {
            // The marker is a registry value under the company key, named after the kit definition.
            return AddRegistryKey("HKEY_LOCAL_MACHINE", $@"Software\{WixConstants.CompanyName}\{Path.GetFileNameWithoutExtension(m_config.WsxPath)}", "AutoBuildCompliant", "1", "integer");
        }
        /// <summary>
        /// Marks an already added file for service installation, found with GetFile's first-match
        /// lookup; it throws when no file has that name, so it must run after that file's AddFile.
        /// </summary>
        public void AddServiceRegistration(string filename)
        {
            KitFile file = GetFile(filename);

            if (file == null)
            {
                throw new Exception("Service registration: \"" + filename + "\" could not be found in the content.");
            }

            file.ServiceReg = true;
        }
        /// <summary>
        /// Emits one DirectoryRef per standard directory that has child directories, in the
        /// standard list's order, filled through each child's WriteNode. Components held directly
        /// by a standard directory, such as those placed on TARGETDIR, are not written by this
        /// loop.
        /// </summary>
        public XElement WriteDirectoryTreeFile()
        {
            XNamespace ns = WixConstants.GetWixNamespace();

            foreach (KitDirectory dir in m_directories)
            {
                //Folders that has no files (empty folders).
                if (! dir.Children.Any() )
                {
                    // We skip empty folders, we should not have them but if we do they should not be written...
                }
                else
                {
                    XElement directoryRef = new XElement(ns + "DirectoryRef", new XAttribute("Id", dir.Id));
                    foreach (KitDirectory child in dir.Children)
                    {
                        child.WriteNode(ns, directoryRef);
                    }
                    m_includeFile.Add(directoryRef);
                }
            }

            return m_includeFile;
        }
    }
    /// <summary>
    /// Identifies the feature a component belongs to; AddFile and the other Add methods pick
    /// features by comparing this Id with the WixConstants feature Ids.
    /// </summary>
    public class KitFeature
    {
        public KitFeature(string id)
        {
            Id = id;
        }

        public string Id
        {
            get;
            private set;
        }
    }
    /// <summary>
    /// One installed file with its registration options; they start from the copy instruction, and
    /// AddServiceRegistration can switch ServiceReg on later.
    /// </summary>
    [DebuggerDisplay("[{Filename}]")]
    class KitFile
    {
        public KitFile(string sourceRelativePath, string sourceAbsolutePath, KitComponent component, FileInstruction.CopyInstruction ci, IBuildControlReporter reporter)
        {
            Filename = Path.GetFileName(sourceRelativePath);	// "Application Log Server.exe"
            RelativeSource = sourceRelativePath;				// "Binaries\projects\ApplicationLogServer\bin\Debug\Application.exe"
            AbsoluteSource = sourceAbsolutePath;
            Component = component;
            // Takes the first 30 characters of the name, strips all but letters, digits, dots and
            // underscores, then appends a fresh GUID in 32-digit form: "Application Log
            // Server.exe" gives "file_ApplicationLogServer.exe_" plus the GUID. The Id is unique
            // but differs on every build.
            Id = string.Format("file_{0}_{1:N}", Regex.Replace(String.Join("", Filename.Take(30)), "[^a-zA-Z0-9._]", ""), Guid.NewGuid());

            RegisterGAC = ci.FileInstruction.RegisterGacAfterInstall;
            ServiceReg = ci.FileInstruction.RegisterServiceAfterInstall;
            RegisterAssemblyCom = ci.FileInstruction.RegisterAssemblyComAfterInstall;
            // Native COM self-registration is kept only for files other than .exe; for an .exe the
            // warning is reported and SelfReg stays false. The extension test is case-sensitive.
            if (ci.FileInstruction.RegisterNativeComAfterInstall && Path.GetExtension(Filename) == ".exe")
                reporter.ReportWarning("Executable COM objects not yet supported by the installer: {0}", ci.FileInstruction);
            else
                SelfReg = ci.FileInstruction.RegisterNativeComAfterInstall;
        }

        public string Id { get; }
        public string Filename { get; }
        public string RelativeSource { get; }
        public string AbsoluteSource { get; }

        public string Arguments { get; set; }
        public bool SelfReg { get; set; }
        public bool RegisterGAC { get; set; }
        public bool ServiceReg { get; set; }
        public bool RegisterAssemblyCom { get; set; }

        public KitComponent Component { get; }

        /// <summary>
        /// Appends this file's WiX elements to the given parent. COM-registered assemblies are
        /// harvested with heat; every other file becomes a File element plus optional GAC, policy
        /// config and service elements.
        /// </summary>
        public void WriteNode(XNamespace ns, XElement root, BuildControlArguments buildArgs, IBuildControlReporter reporter)
        {
            if (RegisterAssemblyCom)
            {
                var heat = WixConstants.Executables.Heat;
                string assemblyAbsolutePath = AbsoluteSource;
                // The harvest output sits next to the source with its extension changed, e.g.
                // "bin\Lib.dll" gives "bin\Lib.harvest", and is deleted after use.
                string harvestOutputAbsolutePath = Path.ChangeExtension(AbsoluteSource, "harvest");
                string args = WixConstants.GetHeatArguments(assemblyAbsolutePath, harvestOutputAbsolutePath);
                if (buildArgs.IsVeryVerbose)
                    reporter.Report("Calling " + heat + " with args: " + args);
                // If heat writes no output file, the failure surfaces as an exception from
                // XDocument.Load below.
                CommandLineProgramProcessResult result = CommandLineProgramProcess.RunProgram(heat, Path.GetDirectoryName(AbsoluteSource), args, buildArgs.CancellationToken);
                var xmlHarvest = XDocument.Load(harvestOutputAbsolutePath);
                // Each harvested File Source is set to the relative source, the same path form the
                // hand-written File elements use.
                var sourceFileAttributesToReplace = xmlHarvest.Descendants().Where(e => e.Name == WixConstants.GetWixNamespace() + "File").Select(element => element.Attributes("Source")).SelectMany(attributes => attributes, (element, attribute) => attribute);
                foreach (var sourceFileAttribute in sourceFileAttributesToReplace)
                    sourceFileAttribute.Value = RelativeSource;
                // Only the children of each harvested Component are kept, so the harvested file
                // and its registration entries join the caller's element instead of forming
                // components of their own. SelfReg, GAC and service settings are not applied on
                // this path.
                var xmlComponents = xmlHarvest.Descendants().Where(e => e.Name == WixConstants.GetWixNamespace() + "Component").SelectMany(comp => comp.Elements(), (comp, element) => element);
                root.Add(xmlComponents);
                File.Delete(harvestOutputAbsolutePath);
            }
            else
            {
                var fileNode = new XElement(ns + "File",
                        new XAttribute("Id", Id),
                        new XAttribute("KeyPath", "yes"),
                        new XAttribute("Source", RelativeSource));

                XElement configNode = null;

                // SelfRegCost makes Windows Installer self-register the file during installation.
                if (SelfReg)
                    fileNode.Add(new XAttribute("SelfRegCost", 1));

                if (RegisterGAC)
                {
                    // Assembly=".net" installs the file into the global assembly cache.
                    fileNode.Add(new XAttribute("Assembly", ".net"));

                    //special case for the standard Microsoft policy assembly files, these need their config files too
                    if (Filename.StartsWith("policy.") && Filename.EndsWith(".dll"))
                    {
                        // "policy.1.0.Lib.dll" gets a companion "policy.1.0.Lib.config" from the
                        // same folder; Replace changes every ".dll" in the name and path, not only
                        // the last.
                        string configFilename = Filename.Replace(".dll", ".config");
                        string configId = string.Format("file_{0}_{1:N}", Regex.Replace(String.Join("", configFilename.Take(30)), "[^a-zA-Z0-9._]", ""), Guid.NewGuid());
                        string configSource = RelativeSource.Replace(".dll", ".config");
                        configNode = new XElement(ns + "File",
                                new XAttribute("Id", configId),
                                new XAttribute("Source", configSource));
                    }
                }

                if (ServiceReg)
                {
                    // The service is named after the file without its extension and runs under the
                    // SERVICEACCOUNT and SERVICEPASSWORD installer properties; its Ids prefix the
                    // file Id so they stay unique per file.
                    XElement service = new XElement(ns + "ServiceInstall",
                            new XAttribute("Id", "si_" + Id),
                            new XAttribute("ErrorControl", "normal"),
                            new XAttribute("Name", Path.GetFileNameWithoutExtension(Filename)),
                            new XAttribute("Account", "[SERVICEACCOUNT]"),
                            new XAttribute("Password", "[SERVICEPASSWORD]"),
                            new XAttribute("Start", "auto"),
                            new XAttribute("Type", "ownProcess"));

                    service.Add(new XElement(ns + "ServiceConfig",
                            new XAttribute("DelayedAutoStart", "yes"),
                            new XAttribute("OnInstall", "yes"),
                            new XAttribute("OnReinstall", "yes")));

                    // Starts the service on install, stops it on both install and uninstall,
                    // removes it on uninstall and waits for each step.
                    XElement serviceControl = new XElement(ns + "ServiceControl",
                            new XAttribute("Id", "sc_" + Id),
                            new XAttribute("Name", Path.GetFileNameWithoutExtension(Filename)),
                            new XAttribute("Start", "install"),
                            new XAttribute("Stop", "both"),
                            new XAttribute("Remove", "uninstall"),
                            new XAttribute("Wait", "yes"));

                    root.Add(service);
                    root.Add(serviceControl);
                }

                // Children end up ordered as service elements, then the key-path File, then the
                // optional policy config File.
                root.Add(fileNode);

                if (configNode != null)
                {
                    root.Add(configNode);
                }
            }
        }
    }

    /// <summary>
    /// One registry value written as its component's key path; Root must already be a short hive
    /// name and Type lower-case, as AddRegistryKey supplies them.
    /// </summary>
    class KitRegistryKey
    {
        public KitRegistryKey(string root, string path, string name, string value, string type)
        {
            Root = root;
            Path = path;
            Name = name;
            Value = value;
            Type = type;
        }

        public string Root { get; }
        public string Path { get; }
        public string Name { get; }
        public string Value { get; }
        public string Type { get; }

        public void WriteNode(XNamespace ns, XElement root)
        {
            XElement registryValue = new XElement(ns + "RegistryValue",
                new XAttribute("Root", Root),
                new XAttribute("Key", Path),
                new XAttribute("Name", Name),
                new XAttribute("Type", Type),
                new XAttribute("Value", Value),
                new XAttribute("KeyPath", "yes"));

            root.Add(registryValue);
        }
    }

    /// <summary>
    /// A command line run during installation through the WiX quiet-exec custom action;
    /// ConvertCommand derives its target, schedule and condition from a setup instruction line.
    /// </summary>
    class KitSetupCommand
    {
        public KitSetupCommand(string target, string sequence, string condition = null)
        {
            // This Id is also the property name through which the deferred action receives its
            // command line.
            Id = string.Format("command_{0:N}", Guid.NewGuid());
            Target = target;
            Sequence = sequence;
            Condition = condition;
        }

        public string Id { get; }
        public string Target { get; }
        public string Sequence { get; }
        public string Condition { get; }

        /// <summary>
        /// Writes an immediate action that stores Target in a property named after Id, and a
        /// deferred CAQuietExec action with that same Id, which reads its command line from that
        /// property, runs without impersonation and ignores failures. The setter is scheduled just
        /// before the executor; the executor is placed as Sequence says.
        /// </summary>
        public void WriteNode(XNamespace ns, XElement root, XElement sequence)
        {
            var set = new XElement(ns + "CustomAction",
                    new XAttribute("Id", "set_" + Id),
                    new XAttribute("Property", Id),
                    new XAttribute("Value", Target),
                    new XAttribute("Execute", "immediate"));

            var exec = new XElement(ns + "CustomAction",
                    new XAttribute("Id", Id),
                    new XAttribute("BinaryKey", "WixCA"),
                    new XAttribute("DllEntry", "CAQuietExec"),
                    new XAttribute("Execute", "deferred"),
                    new XAttribute("Return", "ignore"),
                    new XAttribute("Impersonate", "no"));

            root.Add(set);
            root.Add(exec);

            var custom = new XElement(ns + "Custom",
                    new XAttribute("Action", "set_" + Id),
                    new XAttribute("Before", Id));

            // "After|InstallServices" becomes After="InstallServices"; a Sequence without '|'
            // would use the whole string as both attribute name and value.
            var schedule = new XElement(ns + "Custom",
                    new XAttribute("Action", Id),
                    new XAttribute(Sequence.Split('|').FirstOrDefault(), Sequence.Split('|').LastOrDefault()));

            // The condition is the element text; empty text leaves the action unconditional.
            custom.Value = Condition ?? string.Empty;
            schedule.Value = Condition ?? string.Empty;

            sequence.Add(custom);
            sequence.Add(schedule);
        }
        /// <summary>
        /// Returns false when no known command pattern matches, leaving sequence and condition null
        /// but target set. The rules test substrings in order, so an early broad one such as "-r"
        /// wins for any target containing it.
        /// </summary>
        public static bool ConvertCommand(SetupCommandInstruction ci, out string target, out string sequence, out string condition)
        {
            // Every pair of single quotes is removed before the line is split on single spaces.
            string command = ci.Line.Replace("''", "").Trim();
            string[] parts = command.Split(' ');
            // Drops the last two space-separated tokens of the line; with fewer than three tokens
            // the command becomes empty, and no rule below matches it.
            command = string.Join(" ", parts.Take(parts.Length - 2));
            // Greedy match: removes everything from the start through the last spot where any
            // character plus "vbs" is followed by two more characters, which go too; `cscript
            // "C:\s.vbs" "start"` leaves `"start"`, and lines with no such spot stay unchanged.
            command = Regex.Replace(command, ".+(?=.vbs)......", "").Trim();
            target = command;
            string app = target.Split(' ').FirstOrDefault();

            // The first token is quoted unless it already holds a quote: `C:\bin\svc.exe
            // /regserver` becomes `"C:\bin\svc.exe" /regserver`; Replace quotes every occurrence
            // of that token in the line.
            if (app.Length > 0 && !app.Contains('\"'))
                target = target.Replace(app, "\"" + app + "\"");

            sequence = null;
            condition = null;

            // Install-side commands get "NOT Installed AND NOT REMOVE", so they run only on a
            // first install, and removal commands get "REMOVE"; the /regserver example above
            // selects Before|InstallFinalize.
            if (target.Contains("\\regapplogservice") || target.Contains("-r") || target.Contains("-install")) // regapplogservice -r "install"
                { sequence = "After|InstallServices"; condition = "NOT Installed AND NOT REMOVE"; }
            else if (target.Contains("unregapplogservice") || target.Contains("-u")) // unregapplogservice -u "install"
                { sequence = "After|DeleteServices"; condition = "REMOVE"; }
            else if (target.Contains("\"start\""))
                { sequence = "After|StartServices"; condition = "NOT Installed AND NOT REMOVE"; }
            else if (target.Contains("\"stop\""))
                { sequence = "After|StopServices"; condition = "REMOVE"; }
            else if (target.Contains("/regserver"))
                { sequence = "Before|InstallFinalize"; condition = "NOT Installed AND NOT REMOVE"; }
            else if (target.Contains("/unregserver"))
                { sequence = "After|InstallInitialize"; condition = "REMOVE"; }
            else if (target.Contains("CreateEventSource"))// Used by BuildFunctions to create custom event source.
                { sequence = "Before|InstallFinalize"; condition = "NOT Installed AND NOT REMOVE"; }
            else return false;

            return true;
        }
    }

    /// <summary>
    /// A shortcut to an installed file, written together with a RemoveFolder entry and an HKCU
    /// registry value.
    /// </summary>
    [DebuggerDisplay("[{Target}] {Shortcutname}")]
    class KitShortcut
    {
        public KitShortcut(string name, string fileId, string workingDirectory, string rootFolder)
        {
            Id = string.Format("shortcut_{0:N}", Guid.NewGuid());
            Name = name;
            FileId = fileId;
            WorkingDirectory = workingDirectory;
            RootFolder = rootFolder;
        }

        public string Id { get; }
        public string Name { get; }
        public string FileId { get; }
        public string WorkingDirectory { get; }
        public string RootFolder { get; }

        /// <summary>
        /// Target "[#Id]" resolves to the installed path of the file with that Id. The RemoveFolder
        /// Id reuses the GUID, "shortcut_&lt;guid&gt;" becoming "remove_&lt;guid&gt;", and with no
        /// Directory attribute it removes the component's own folder on uninstall. The value name
        /// joins root folder and shortcut name, e.g. "ProgramMenuFolder_Logger", so same-named
        /// shortcuts under different roots keep separate values.
        /// </summary>
        public void WriteNode(XNamespace ns, XElement root, string productName)
        {
            var shortcut = new XElement(ns + "Shortcut",
                new XAttribute("Id", Id),
                new XAttribute("Name", Name),
                new XAttribute("Target", "[#" + FileId + "]"),
                new XAttribute("WorkingDirectory", WorkingDirectory));

            var removefolder = new XElement(ns + "RemoveFolder",
                                new XAttribute("Id", Id.Replace("shortcut","remove")),
                                new XAttribute("On", "uninstall"));

            // The registry value is required for a product shortcut.
            var regvalue = new XElement(ns + "RegistryValue",
                new XAttribute("Root", "HKCU"),
                new XAttribute("Key", @"Software\DRAVEVIO\" + productName + @"\Shortcuts"),
                new XAttribute("Name", RootFolder + "_" + Name),
                new XAttribute("Type", "integer"),
                new XAttribute("Value", "1"),
                new XAttribute("KeyPath", "yes"));

            root.Add(shortcut);
            root.Add(removefolder);
            root.Add(regvalue);
        }
    }

    /// <summary>
    /// One environment variable, set on install and, with Permanent set to no, removed again on
    /// uninstall.
    /// </summary>
    [DebuggerDisplay("[{Name}] {Id}")]
    class KitSystemVariable
    {
        public KitSystemVariable(string name, string value, bool isSystem, bool isPrefixed, bool isAppended)
        {
            Id = string.Format("comp_{0:N}", Guid.NewGuid());
            Name = name;
            Value = value;
            IsSystem = isSystem;
            IsPrefixed = isPrefixed;
            IsAppended = isAppended;
        }

        public string Id { get; }
        public string Name { get; }
        public string Value { get; }
        public bool IsSystem { get; }
        public bool IsPrefixed { get; }
        public bool IsAppended { get; }

        public void WriteNode(XNamespace ns, XElement root)
        {
            var env = new XElement(ns + "Environment",
                new XAttribute("Id", Id),
                new XAttribute("Action", "set"),
                new XAttribute("Name", Name),
                new XAttribute("Permanent", "no"),
                new XAttribute("System", IsSystem ? "yes" : "no"),
                new XAttribute("Value", Value));

            // IsPrefixed wins when both flags are set and puts the value in front of the existing
            // one; IsAppended puts it at the end, and with neither flag the whole variable is
            // replaced.
            if (IsPrefixed)
                env.Add(new XAttribute("Part", "first"));
            else if (IsAppended)
                env.Add(new XAttribute("Part", "last"));
            else
                env.Add(new XAttribute("Part", "all"));

            root.Add(env);
        }
    }
}
