using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Win32;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Sets the current product version, and stamps it into the version attributes and properties
    /// of a component's projects, keeping the originals beside them until they are restored.
    /// </summary>
    public class VersionHelper
    {
        const string BackupExtension = ".VersionBackup";

        // Latin-1 turns each byte into one char and back, so every byte that is not a version
        // stays as it was, whatever the file's encoding.
        static readonly Encoding s_bytes = Encoding.GetEncoding(28591);
        static readonly Regex s_versionAttribute = new Regex(@"(Assembly(?:File|Informational)?Version(?:Attribute)?\s*\(\s*"")[^""]*("")");
        // Only properties: a <Version> inside an item group is the version of a package reference.
        static readonly Regex s_propertyGroup = new Regex(@"<PropertyGroup\b[^>]*(?<!/)>.*?</PropertyGroup>", RegexOptions.Singleline);
        static readonly Regex s_versionProperty = new Regex(@"(<(Version|AssemblyVersion|FileVersion|InformationalVersion)>)[^<]*(</\2>)");
        static readonly Regex s_assemblyInfoItem = new Regex(@"<Compile\s+Include=""([^""]*AssemblyInfo[^""]*)""");

        /// <summary>
        /// The current product version; its major.minor names the publisher policy files.
        /// </summary>
        public static Version AssemblyVersion { get; private set; }

        /// <summary>
        /// The company of the current product, given to tlbimp.
        /// </summary>
        public static string CompanyName { get; private set; }

        /// <summary>
        /// The copyright of the current product, given to tlbimp.
        /// </summary>
        public static string Copyright { get; private set; }

        /// <summary>
        /// The name of the current product, given to tlbimp.
        /// </summary>
        public static string ProductName { get; private set; }

        /// <summary>
        /// Sets the current product version without a root: the product assembly version of the
        /// installed product from the registry, else the version of this tool's own assembly.
        /// Company, copyright and product are not known then.
        /// </summary>
        public VersionHelper()
        {
            string version;
            using (var view32key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var subKey = view32key.OpenSubKey(@"Software\DRAVEVIO\DRAVEVIO NM Studio\Current Product Details"))
                version = subKey?.GetValue("ProductAssemblyVersion") as string;

            Version parsed;
            AssemblyVersion = Version.TryParse(version, out parsed) ? parsed : typeof(VersionHelper).Assembly.GetName().Version;
            CompanyName = Copyright = ProductName = null;
        }

        /// <summary>
        /// Sets the current product version from the kit definition.
        /// </summary>
        public VersionHelper(int major, int minor, string company, string product)
        {
            AssemblyVersion = new Version(major, minor, 0, 0);
            CompanyName = company;
            Copyright = string.IsNullOrEmpty(company) ? null : "Copyright © " + company;
            ProductName = product;
        }

        /// <summary>
        /// Stamps the current product version into the component's projects and their
        /// AssemblyInfo files, keeping each changed file's original beside it. Returns false after
        /// reporting an error.
        /// </summary>
        public bool UpdateFileVersion(ComponentFile component, BuildControlArguments args, IBuildControlReporter reporter)
        {
            string version = AssemblyVersion.ToString();
            string current = null;
            try
            {
                foreach (var file in GetVersionFiles(component))
                {
                    current = file;
                    string text = s_bytes.GetString(File.ReadAllBytes(file));
                    string stamped = s_propertyGroup.Replace(s_versionAttribute.Replace(text, "${1}" + version + "${2}"),
                        group => s_versionProperty.Replace(group.Value, "${1}" + version + "${3}"));
                    if (stamped == text)
                        continue;

                    // A backup left by an update that was not restored holds the original: keep it.
                    if (!File.Exists(file + BackupExtension))
                        File.Copy(file, file + BackupExtension);
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.WriteAllBytes(file, s_bytes.GetBytes(stamped));
                    if (args.IsVerbose)
                        reporter.Report("[{0}] Set version {1} in {2}\n", component.LocalPath, version, file);
                }
            }
            catch (Exception e)
            {
                reporter.ReportError("[{0}] Failed to set version {1} in {2}: {3}", component.LocalPath, version, current, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts back the files UpdateFileVersion changed, as they were, and removes their backups.
        /// Returns false after reporting an error.
        /// </summary>
        public bool RestoreOriginalVersion(ComponentFile component, BuildControlArguments args, IBuildControlReporter reporter)
        {
            string current = null;
            try
            {
                foreach (var file in GetVersionFiles(component).Where(f => File.Exists(f + BackupExtension)))
                {
                    current = file;
                    File.Delete(file);
                    File.Move(file + BackupExtension, file);
                    if (args.IsVerbose)
                        reporter.Report("[{0}] Restored the original version of {1}\n", component.LocalPath, file);
                }
            }
            catch (Exception e)
            {
                reporter.ReportError("[{0}] Failed to restore the original version of {1}: {2}", component.LocalPath, current, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The component's project files, and the AssemblyInfo files each project lists (linked
        /// ones too) or holds in its folders (an SDK-style project compiles those unlisted).
        /// </summary>
        static List<string> GetVersionFiles(ComponentFile component)
        {
            var files = new List<string>();
            foreach (var project in component.Projects.Where(p => File.Exists(p.FileName)))
            {
                var projectDir = Path.GetDirectoryName(project.FileName);
                files.Add(project.FileName);
                files.AddRange(s_assemblyInfoItem.Matches(File.ReadAllText(project.FileName)).Cast<Match>()
                    .Select(m => Path.Combine(projectDir, m.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar))));
                files.AddRange(Directory.GetFiles(projectDir, "AssemblyInfo.*", SearchOption.AllDirectories));
            }
            return files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(f => !f.EndsWith(BackupExtension, StringComparison.OrdinalIgnoreCase) && File.Exists(f)).ToList();
        }
    }
}
