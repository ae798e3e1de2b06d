/*
 * Builds a Visual Studio solution file from a list of SolutionProject entries, and rewrites the
 * file on disk only when its project sections or its generated global subsections differ.
 * WriteSolution first stores the projects, the target path and the set of project GUIDs in fields,
 * because the lazy generators WriteProjects, WriteConfigurations and WriteProjectNesting read
 * those fields when AddRange enumerates them. When the file already exists, global subsections
 * this class does not generate are carried over. Before writing, the file is checked out through
 * TFS or has its attributes reset. A newly created file can then be added to TFS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using Microsoft.TeamFoundation.VersionControl.Client;
using Garvotia.MelraVia.BuildControl.Solution;

namespace Garvotia.MelraVia.BuildControl
{
	public class SolutionWriter
	{
		private const string FolderTypeGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
		/// <summary>
		/// These are the global subsections this class generates. They are compared against an
		/// existing file and replaced, and any other global subsection in that file is copied
		/// through unchanged.
		/// </summary>
		private static readonly string[]               SupportedGlobalSections = { "SolutionConfigurationPlatforms", "ProjectConfigurationPlatforms", "NestedProjects" };

		private List<SolutionProject>   m_projects;
		private string                  m_filePath;
		/// <summary>
		/// Dependencies and nesting parents are kept only when their GUID is in this set, so the
		/// file never points to a project it does not declare.
		/// </summary>
		private HashSet<Guid>           m_projectIds;

		/// <summary>
		/// Returns every Project section plus the supported subsections of the Global section.
		/// First throws if the list has no Global section.
		/// </summary>
		private static List<SolutionSection> GetImportantSections(List<SolutionSection> list)
		{
			var result = new List<SolutionSection>();
			result.AddRange(list.Where(s => s.Type == "Project"));
			var global = list.First(s => s.Type == "Global");
			result.AddRange(global.SubSections.Where(s => SupportedGlobalSections.Contains(s.Name)));
			return result;
		}

		/// <summary>
		/// Returns false only when a TFS checkout or add fails. It returns true both when the file
		/// was already up to date and when it was written.
		/// </summary>
		public bool WriteSolution(IList<SolutionProject> projects, string filePath, [CanBeNull] TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
		{
			// These fields must be set before the generator methods below are enumerated, because
			// those methods read them lazily.
			m_projects = projects.ToList();
			m_filePath = filePath;
			m_projectIds = new HashSet<Guid>(projects.Select(p => p.Guid)); 
						
			var newSections = new List<SolutionSection>();
			newSections.AddRange(WriteProjects());
			var global = new SolutionSection("Global", null, null);
			newSections.Add(global);
			global.SubSections.AddRange(WriteConfigurations());
			global.SubSections.AddRange(WriteProjectNesting());

			// This is captured before writing, so that the step after the write still knows
			// whether the file was newly created.
			bool solutionExists = File.Exists(filePath);

			if (solutionExists)
			{
				var mySolution = new SolutionReader(filePath);
				mySolution.Read();
				
				var importantNew = GetImportantSections(newSections);
				var importantCurr = GetImportantSections(mySolution.Sections);
				// Only the important sections are compared, so a file that differs only in
				// copied-through subsections is left untouched.
				if (SolutionSection.AreEqual(importantNew, importantCurr))
				{
					if (args.IsVeryVerbose)
						reporter.Report("Solution {0} is up to date", filePath);
					if (tfs != null)
					{
						// An up-to-date file is still added to version control when writing to TFS
						// is requested and the file is not yet controlled.
						if (args.WriteSolutionInTFS && !tfs.IsVersionControlled(filePath))
						{
							tfs.Add(filePath, reporter);
						}
					}
					return true;
				}				
				
				var oldGlobal = mySolution.Sections.First(s => s.Type == "Global");
				var newGlobal = newSections.First(s => s.Type == "Global");
				// copy all other sections
				var sectionsToCopy = oldGlobal.SubSections.Where(s => !SupportedGlobalSections.Contains(s.Name));
				// The preserved subsections are appended after the generated ones, so they survive
				// the rewrite.
				newGlobal.SubSections.AddRange(sectionsToCopy);

				// The file is checked out when TFS writing is requested or the file is already
				// versioned. Otherwise its attributes are reset to Normal, which clears a
				// read-only flag so the StreamWriter can overwrite it.
				if (tfs != null && (args.WriteSolutionInTFS || tfs.IsVersionControlled(filePath)))
				{
					if (!tfs.CheckOut(filePath, reporter))
					{
						reporter.ReportError("Unable to modify solution \"{0}\"", filePath);
						return false;
					}
				}
				else
				{
					File.SetAttributes(filePath, FileAttributes.Normal);
				}
			}

			// The false argument truncates any existing file. The file is written as a blank line,
			// the format header line, and then each section starting at indent level 0.
			var writer = new StreamWriter(filePath, false, Encoding.UTF8);
			writer.WriteLine();
			writer.WriteLine("Microsoft Visual Studio Solution File, Format Version 12.00");
			foreach (var section in newSections)
				section.Write(writer, 0);
			writer.Close();

			// Only a file that did not exist before is added to TFS, and only when
			// WriteSolutionInTFS is set.
			if (!solutionExists)
			{
				if (tfs != null)
				{
					if (args.WriteSolutionInTFS && !tfs.Add(filePath, reporter))
					{
						reporter.ReportError("Unable to modify solution \"{0}\"", filePath);
						return false;
					}
				}
			}

			reporter.Report("Updated solution {0}", filePath);
			return true;
		}


		/// <summary>
		/// Returns no section when no project names a source control provider. Otherwise it returns
		/// one TeamFoundationVersionControl section.
		/// </summary>
		private IEnumerable<SolutionSection> WriteSourceControl(TfsWorkspace tfs)
		{
			string globalProvider = m_projects.Select(p => p.SccProvider).Where(p => !String.IsNullOrEmpty(p)).FirstOrDefault();
			var grouped = m_projects.Select(p => p.SccPath).Where(p => !String.IsNullOrWhiteSpace(p)).GroupBy(p => p);
			string globalPath = grouped
				.OrderByDescending(g => g.Count())
				.Select(g => g.Key)
				.FirstOrDefault();
			globalPath = tfs.ServerUri;
			
			if (globalProvider == null)
				yield break;

			var section = new SolutionSection("GlobalSection", "TeamFoundationVersionControl", "preSolution");
			var projectsToWrite = m_projects.Where(p => !p.IsFolder).ToArray();
			// The count includes the solution itself, which is entry 0 with local path "."; for
			// example, two non-folder projects give "3", with entries numbered 1 and 2.
			section.Values.Add("SccNumberOfProjects", (projectsToWrite.Count() + 1).ToString());
			section.Values.Add("SccEnterpriseProvider", globalProvider);
			section.Values.Add("SccTeamFoundationServer", globalPath);
			section.Values.Add("SccLocalPath0", ".");		
			
			int currNum = 0;
			foreach (var project in projectsToWrite)
			{
				string localFilePath = PathUtils.GetRelativePath(Path.GetDirectoryName(m_filePath), project.FilePath);
				string localPath = Path.GetDirectoryName(localFilePath);
				// The project name is the project's directory relative to the solution, written
				// with forward slashes.
				string projectName = localPath.Replace("\\", "/");

				// The pre-increment makes the first project entry number 1, after the solution's
				// entry 0.
				section.Values.Add("SccLocalPath" + ++currNum , SolutionReader.EncodeSccString(localPath));
				section.Values.Add("SccProjectName" + currNum, SolutionReader.EncodeSccString(projectName));
				section.Values.Add("SccProjectUniqueName" + currNum, SolutionReader.EncodeSccString(localFilePath));
				section.Values.Add("SccProjectTopLevelParentUniqueName" + currNum, Path.GetFileName(m_filePath));
			}

			yield return section;
		}

		/// <summary>
		/// The solution configurations are the fixed product of Debug and Release with x64, giving
		/// "Debug|x64" and "Release|x64". Both sections are yielded even when the project mapping
		/// ends up empty.
		/// </summary>
		private IEnumerable<SolutionSection> WriteConfigurations()
		{
			//init
			string[] configurations = new[] { "Debug", "Release" };
			string[] platforms      = new[] { "x64" };
			ConfigurationPlatform[] confPlatforms = configurations.SelectMany(c => platforms, (c, p) =>
				new ConfigurationPlatform {Configuration = c, Platform = p}).ToArray();



			// Global section that contains allowed solution configurations
			var solutionSection = new SolutionSection("GlobalSection", "SolutionConfigurationPlatforms", "preSolution");

			foreach (var cp in confPlatforms)
			{
				string entry = String.Format("{0}|{1}", cp.Configuration, cp.Platform);
				solutionSection.Values.Add(entry, entry);
			}

			yield return solutionSection;

			// Build the mapping for each one of the projects
			var projectSection = new SolutionSection("GlobalSection", "ProjectConfigurationPlatforms", "postSolution");

			foreach (var proj in m_projects)
			{
				foreach (ConfigurationPlatform cp in confPlatforms)
				{
					// A project that lacks platform or configuration lists gets no mapping entries
					// at all.
					if (proj.Platforms == null || proj.Configurations == null)
					{
						continue;
					}

					if (ComponentFile.IsGeneratedProject(proj.FilePath))
					{
						// generated project - a simple logic
						string platform = proj.Platforms.Contains(cp.Platform) ? cp.Platform : proj.Platforms.First();
						// When the solution's value is not listed, the project's first entry is
						// used instead. For example, Platforms {"Win32"} maps "Debug|x64" to
						// "Debug|Win32".
						string config = proj.Configurations.Contains(cp.Configuration) ? cp.Configuration : proj.Configurations.First();

						// Keys take the form {UPPERCASE-GUID}.Debug|x64.ActiveCfg or .Build.0, and
						// the value is the project's own configuration and platform.
						var namePrefix = String.Format("{0}.{1}|{2}", 
							proj.Guid.ToString("B").ToUpper(), cp.Configuration, cp.Platform);
						var value = String.Format("{0}|{1}", config, platform);

						projectSection.Values.Add(namePrefix + ".ActiveCfg", value);
						projectSection.Values.Add(namePrefix + ".Build.0", value);
							
						continue;
					}

					//real project:
					ConfigurationPlatform configPlatform;
					if (!proj.SolutionToProjectConfigurations.TryGetValue(cp, out configPlatform))
					{
						// just take the right configuration from another existing mapping
						// in principle - there cannot be foldes for which we have to do this. 
						ConfigurationPlatform solutionKey = proj.SolutionToProjectConfigurations.Keys.FirstOrDefault(k => k.Configuration == cp.Configuration);
						if (solutionKey != null)
							configPlatform = proj.SolutionToProjectConfigurations[solutionKey];
					}

					// When neither the lookup nor the fallback finds a mapping, no entry is
					// written for this project and solution configuration.
					if (configPlatform != null)
					{
						var namePrefix = String.Format("{0}.{1}|{2}",
							proj.Guid.ToString("B").ToUpper(), cp.Configuration, cp.Platform);
						var value = String.Format("{0}|{1}", configPlatform.Configuration, configPlatform.Platform);
						projectSection.Values.Add(namePrefix + ".ActiveCfg", value);
						projectSection.Values.Add(namePrefix + ".Build.0", value);
					}
				}
			}


			yield return projectSection;
		}

		// Writes the project nesting section
		private IEnumerable<SolutionSection> WriteProjectNesting()
		{
			// only projecs with valid dependency - the dependency factor is being used only to
			var query = m_projects.Where(project => project.Parent != null).Where(project => m_projectIds.Contains(project.Parent.Guid));

			// The NestedProjects section is emitted only when at least one such child exists.
			if (query.Any())
			{
				var section = new SolutionSection("GlobalSection", "NestedProjects", "preSolution");
				foreach (var project in query)
					// there can be interlaces of projects, in which case, the dependency for one folder of plugins, should be representing all the tree
					if(!section.Values.Keys.Contains(project.Guid.ToString("B").ToUpper()))
						section.Values.Add(project.Guid.ToString("B").ToUpper(), project.Parent.Guid.ToString("B").ToUpper());
				yield return section;
			}
		}

		private static string Quote(string text)
		{
			return "\"" + text + "\"";
		}

		/// <summary>
		/// Yields one Project section per project, in list order.
		/// </summary>
		private IEnumerable<SolutionSection> WriteProjects()
		{
			foreach (var project in m_projects)
			{
				// A folder's path is its name. Any other project's path is its file path made
				// relative to the solution's directory.
				string projectPath = project.IsFolder ? project.Name :
					PathUtils.GetRelativePath(Path.GetDirectoryName(m_filePath), project.FilePath);

				var section = new SolutionSection("Project",Quote(project.TypeGuid), 
					String.Format("\"{0}\", \"{1}\", \"{2}\"", project.Name, projectPath, project.Guid.ToString("B").ToUpper()));

				//dependencies
				var depQuery = project.DependenciesGuids.Where(dep => m_projectIds.Contains(dep)).
					Select(dep => dep.ToString("B").ToUpper());
				if (depQuery.Any())
				{
					var depSection = new SolutionSection("ProjectSection", "ProjectDependencies", "postProject");
					foreach (var dep in depQuery)
					{
						depSection.Values.Add(dep, dep);
					}
					section.SubSections.Add(depSection);
				}

				yield return section;
			}
		}
	}
}
