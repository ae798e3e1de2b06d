/*
 * Reads a Visual Studio solution file into sections and project nodes, and models each project or
 * solution folder as a node in the dependency graph. SolutionReader.Read walks the file's lines,
 * hands each Project or Global block to SolutionSection, and turns the Project blocks into
 * SolutionProject objects through ReadProject. It then takes the solution configuration/platform
 * pairs and the per-project build mappings from the Global section. Projects ends up holding only
 * projects with at least one build mapping for the chosen default platform. Read must be called
 * before Sections, Projects or the configuration properties are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garvotia.MelraVia.BuildControl.Solution;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// DependenciesGuids holds the dependency GUIDs taken from the file, while DependenciesProjects
    /// starts empty and is the list the graph sees through ThisDependsOn; nothing in this type
    /// copies one into the other.
    /// </summary>
    public sealed class SolutionProject : IDependencyGraphNode
    {
        public const string FolderTypeGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
        public const string CSharpTypeGuid = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";

        public readonly string TypeGuid;
        public readonly string Name;
        public readonly string FilePath;
        public readonly Guid Guid;
        public readonly SolutionProject Parent;

        public string SccProvider;
        public string SccPath;

        public IEnumerable<string> Configurations;
        public IEnumerable<string> Platforms;

        /// <summary>
        /// Maps a solution configuration/platform pair to the pair this project builds with;
        /// SolutionReader.Read fills it, and Dictionary.Add throws if the same solution pair is
        /// added twice.
        /// </summary>
        public Dictionary<ConfigurationPlatform, ConfigurationPlatform> SolutionToProjectConfigurations =
            new Dictionary<ConfigurationPlatform, ConfigurationPlatform>();

        /// <summary>
        /// An exact, case-sensitive string comparison, so the type GUID must match FolderTypeGuid
        /// including braces and letter case.
        /// </summary>
        public bool IsFolder
        {
            get { return TypeGuid == FolderTypeGuid; }
        }

        public IList<Guid> DependenciesGuids { get; set; }
        public List<SolutionProject> DependenciesProjects { get; private set; }

        public SolutionProject(string typeGuid, string name, string path, Guid guid, SolutionProject parent)
        {
            DependenciesProjects = new List<SolutionProject>();
            DependenciesGuids = new List<Guid>();

            TypeGuid = typeGuid;
            Name = name;
            FilePath = path;
            Guid = guid;
            Parent = parent;
        }

        /// <summary>
        /// The GUID is computed from the folder's full path in the tree, built by prefixing each
        /// ancestor's name; for example, "Tools" under parent "A", which sits under "Root", hashes
        /// "Root\A\Tools". A folder has no file path.
        /// </summary>
        public static SolutionProject CreateFolder(string name, SolutionProject parent)
        {
            // Only the display name has its slashes replaced; the path used for the GUID keeps the
            // raw name.
            string folderName = name.Replace('/', '_').Replace('\\', '_');
            string uniqueName = name;
            for (SolutionProject i = parent; i != null; i = i.Parent)
                uniqueName = i.Name + "\\" + uniqueName;

            // We want to uniquely generate a folder GUID depending on its position in the hierarchy
            // Basically we want to distinguish a folder named 'BuildControl' in the 'Kaml2Code' folder
            // from a folder of the same name but one that resides in a different place on the filesystem.
            Guid guid = GuidUtil.StringToGUID(uniqueName);
            return new SolutionProject(FolderTypeGuid, folderName, null, guid, parent);
        }

        IEnumerable<IDependencyGraphNode> IDependencyGraphNode.ThisDependsOn
        {
            get { return DependenciesProjects; }
        }

        public int ThisDependsOnMaxPathLength { get; set; }
        public int DependingOnThisMaxPathLength { get; set; }
        public ConfigurationPlatform DefaultConfigurationPlatform { get; set; }
    }

    public class SolutionReader
    {
        string m_fileName,
               m_filePath,
               m_directory;

        public List<SolutionSection> Sections { get; set; }
        public List<SolutionProject> Projects { get; private set; }

        public static string DecodeSccString(string text)
        {
            StringBuilder result = new StringBuilder();

            CharEnumerator c = text.GetEnumerator();

            while (c.MoveNext())
            {
                if (c.Current != '\\')
                {
                    result.Append(c.Current);
                    continue;
                }
                c.MoveNext();
                if (c.Current == '\\')
                {
                    result.Append('\\');
                    continue;
                }
                if (c.Current == 'u')
                {
                    string number = "";
                    for (int i = 0; i < 4; i++)
                    {
                        c.MoveNext();
                        number = number + c.Current;
                    }
                    int num = Convert.ToInt32(number, 16);
                    string character = char.ConvertFromUtf32(num);
                    result.Append(character);
                    continue;
                }

                System.Diagnostics.Debug.Fail("Unknown scc escape sequence {0} ", text);
            }

            return result.ToString();
        }

        public static string EncodeSccString(string text)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in text)
            {
                if (c == ' ')
                    result.AppendFormat("\\u{0:X4}", char.ConvertToUtf32(c.ToString(), 0));
                else if (c == '\\')
                    result.Append(@"\\");
                else result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// A relative name is resolved against the current directory here, so later changes to that
        /// directory do not move the file; m_directory is later used to make project paths
        /// absolute.
        /// </summary>
        public SolutionReader(string fileName)
        {
            m_fileName = fileName;
            if (Path.IsPathRooted(fileName)) m_filePath = fileName;
            else m_filePath = Path.Combine(Environment.CurrentDirectory, fileName);
            m_directory = Path.GetDirectoryName(m_filePath);
        }

        public void Read()
        {
            Sections = new List<SolutionSection>();
            // The loop relies on Current being null once the lines run out; the shared enumerator
            // is passed on so each SolutionSection reads from the line where its block starts.
            IEnumerator<string> lines = File.ReadLines(m_filePath).GetEnumerator();
            lines.MoveNext();
            while (true)
            {
                // Skip everything up to the next Project or Global section
                while (lines.Current != null && !lines.Current.StartsWith("Project") && !lines.Current.StartsWith("Global"))
                    lines.MoveNext();
                if (lines.Current == null)
                    break;

                SolutionSection section = new SolutionSection(lines);
                Sections.Add(section);
            }

            // This query is lazy, so ReadProject runs during the foreach below, after the
            // configuration data has been read.
            var projects = from s in Sections where s.Type == "Project" select ReadProject(s);

            // First throws if no Global section has a SolutionConfigurationPlatforms subsection;
            // each key, such as "Debug|x64", is split at the bar into configuration and platform.
            var configurationPlatforms = (from s in Sections
                                         where s.Type == "Global"
                                         from sub in s.SubSections
                                         where sub.Name == "SolutionConfigurationPlatforms"
                                         select sub.Values)
                .First();

            this.SolutionConfigurationPlatforms = new List<ConfigurationPlatform>();
            foreach (var configurationPlatformKV in configurationPlatforms)
            {
                ConfigurationPlatform configurationPlatform = new ConfigurationPlatform();
                var parts = configurationPlatformKV.Key.Split('|');
                configurationPlatform.Configuration = parts[0];
                configurationPlatform.Platform = parts[1];
                SolutionConfigurationPlatforms.Add(configurationPlatform);
            }

            // "Mixed Platforms" is used if any solution pair has it; otherwise the first pair's
            // platform is used. The configuration always comes from the first pair, so Debug|x64
            // followed by Release|x64 gives a default of Debug|x64.
            string defaultPlatform = "Mixed Platforms";
            var hasMixed = SolutionConfigurationPlatforms.Where(s => s.Platform == defaultPlatform).Count() > 0;

            if (!hasMixed)
            {
                // Use first available
                defaultPlatform = SolutionConfigurationPlatforms[0].Platform;
            }

            this.DefaultConfigurationPlatform = new ConfigurationPlatform()
            {
                Configuration = SolutionConfigurationPlatforms[0].Configuration,
                Platform = defaultPlatform
            };


            var projectConfigurationsPlatforms = (from s in Sections
                                                  where s.Type == "Global"
                                                  from sub in s.SubSections
                                                  where sub.Name == "ProjectConfigurationPlatforms"
                                                  select sub.Values)
                .First();

            Projects = new List<SolutionProject>();
            foreach (var project in projects)
            {
                foreach (var configPlatform in projectConfigurationsPlatforms)
                {
                    // Keys have the form "{guid}.Debug|x64.Build.0". The project GUID is matched
                    // case-insensitively in braced form, and only entries for the default platform
                    // that end in ".Build.0" count. The value gives the project's own pair, which
                    // is mapped from each solution pair whose ".Configuration|Platform." appears
                    // in the key.
                    if (configPlatform.Key.StartsWith(project.Guid.ToString("B"),
                        true, null) && configPlatform.Key.Contains("|" + defaultPlatform) &&
                            configPlatform.Key.EndsWith(".Build.0")) // to Build
                    {
                        ConfigurationPlatform projectConfigPlatform = new ConfigurationPlatform();
                        var parts = configPlatform.Value.Split('|');
                        projectConfigPlatform.Configuration = parts[0];
                        projectConfigPlatform.Platform = parts[1];
                        foreach (var solutionConfigurationPlatform in SolutionConfigurationPlatforms)
                        {
                            if (configPlatform.Key.Contains("." + solutionConfigurationPlatform.Configuration +
                                "|" + solutionConfigurationPlatform.Platform + "."))
                            {
                                project.SolutionToProjectConfigurations.Add(solutionConfigurationPlatform,
                                    projectConfigPlatform);
                            }
                        }
                    }
                }
                // Every project gets the solution-wide default, whether or not it is kept.
                project.DefaultConfigurationPlatform = DefaultConfigurationPlatform;
                // A project with no build entry for the default platform is left out of Projects.
                if (project.SolutionToProjectConfigurations.Count() > 0)
                {
                    Projects.Add(project);
                }
            }
        }

        public List<ConfigurationPlatform> SolutionConfigurationPlatforms { get; private set; }
        public ConfigurationPlatform DefaultConfigurationPlatform { get; set; }

        /// <summary>
        /// Name holds the quoted type GUID, and Parameters holds the quoted name, relative path and
        /// project GUID separated by commas. Guid.Parse throws on a malformed GUID, and too few
        /// parts makes the indexing throw.
        /// </summary>
        private SolutionProject ReadProject(SolutionSection section)
        {
            var pars = section.Parameters.Split(',');

            string typeGuid = section.Name.Trim(' ', '"');
            string projName = pars[0].Trim(' ', '"');
            string projPath = pars[1].Trim(' ', '"');
            Guid projGuid = Guid.Parse(pars[2].Trim(' ', '"'));

            // Each value of a ProjectDependencies subsection is parsed as a GUID; the list is
            // built once by ToList below.
            var dependencies = (from s in section.SubSections
                                where s.Name == "ProjectDependencies"
                                from dep in s.Values
                                select Guid.Parse(dep.Value));

            // The project path is made absolute against the solution's directory, and projects
            // read from a file never have a parent.
            var result = new SolutionProject(typeGuid, projName, Path.Combine(m_directory, projPath),
                projGuid, null);

            result.DependenciesGuids = dependencies.ToList();

            return result;
        }
    }
}
