/*
 * Loads a functional subsystem from the Build.abc file in BasePath/LocalPath. Read validates the
 * file type and the header entries, then creates a ModuleFile for each listed module directory.
 * Processing, component indexing, solution project generation and solution removal all delegate to
 * the loaded Modules, so Read must succeed before those calls give meaningful results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garvotia.MelraVia.BuildControl
{
	public class SubsystemFile : SolutionGeneratingBuildUnit
	{
		public string Owner { get; set; }
		public string State { get; set; }
		public string Description { get; set; }
		public string Documents { get; set; }
		public IList<string> ModuleNames { get; set; }
		public IList<ModuleFile> Modules { get; set; }
		public override SolutionGeneratingBuildUnit RootUnit { get; }


		/// <summary>
		/// The root unit is handed to every module that Read creates. The parameterless constructor
		/// leaves RootUnit null.
		/// </summary>
		public SubsystemFile(SolutionGeneratingBuildUnit rootUnit)
		{
			Modules = new List<ModuleFile>();
			RootUnit = rootUnit;
		}

		public SubsystemFile()
		{
			Modules = new List<ModuleFile>();

		}

		/// <summary>
		/// For example, BasePath "C:\src", LocalPath "Sub" and Name "Sub" give C:\src\Sub\Sub.sln.
		/// </summary>
		public override string SolutionFile => Path.Combine(BasePath, LocalPath, Name + ".sln");

		/// <summary>
		/// Stops with false at the first missing or invalid header entry, recording the cause in
		/// ErrorReason. Module failures do not stop the loop, so every module is reported.
		/// </summary>
		public bool Read(string basePath, string localPath, IBuildControlReporter reporter)
		{
			BasePath = basePath;
			LocalPath = localPath;
			FileName = Path.Combine(Path.Combine(BasePath ,LocalPath), "Build.abc");

			Reader reader = new Reader();
			string error = reader.Read(FileName);
			if (!String.IsNullOrEmpty(error))
			{
				ErrorReason = "Failed to open build.abc because " + error;
				return false;
			}

			string fileType = reader.ReadEntry("FileType", out error, true);
			if (fileType == null)
			{
				ErrorReason = "Could not find FileType entry fpr FunctionalSubsystem because " + error;
				return false;
			}
			if (fileType != "FunctionalSubsystem")
			{
				this.ErrorReason = "Expected file type FunctionalSubsystem, got " + fileType;
				return false;
			}

			Owner = reader.ReadEntry("Owner", out error, true);
			if (Owner == null)
			{
				this.ErrorReason = "Invalid Owner entry because " + error;
				return false;
			}
			State = reader.ReadEntry("State", out error, true);
			if (State == null)
			{
				this.ErrorReason = "Invalid State entry because " + error;
				return false;
			}
			Description = reader.ReadMultilineEntry("Description", out error, true);
			if (Description == null)
			{
				this.ErrorReason = "Failed to read Description because " + error;
				return false;
			}
			Documents = reader.ReadMultilineEntry("Documents", out error, false);
			if (Documents == null)
			{
				this.ErrorReason = "Invalid Documents entry because " + error;
				return false;
			}

			ModuleNames = reader.ReadList("SystemModules", out error, true);
			if (ModuleNames == null)
			{
				this.ErrorReason = "Failed to read SystemModules list because " + error;
				return false;
			}

			// Clearing first keeps a repeated Read from duplicating modules.
			Modules.Clear();
			LoadedCorrectly = true;
			foreach (var modName in ModuleNames)
			{
				// The module is created before the directory check. It is added to Modules only
				// when its directory exists, even if its own Read then fails.
				var mod = new ModuleFile(Name, RootUnit);
				string localModPath = Path.Combine(basePath, LocalPath, modName);
				if (!Directory.Exists(localModPath))
				{
					reporter.ReportError("Module [{0}] does not exist", modName);
					if (!HasErrors)
					{
						ErrorReason = "Directory for module [" + modName + "] doesn't exist";
					}
					LoadedCorrectly = false;					
				}
				else
				{
					if (!mod.Read(BasePath, Path.Combine(LocalPath, modName), reporter))
					{
						reporter.FailedToLoadFile(mod.FileName, mod.ErrorReason);
						ErrorReason = "Module " + modName + " failed to load";
						LoadedCorrectly = false;
					}
					Modules.Add(mod);
				}
			}

			// The load also fails when the reader reports content left after the module list.
			LoadedCorrectly &= (reader.AtEnd());
			return LoadedCorrectly ;
		}

		/// <summary>
		/// In sequential mode, every module is processed and the result is false if any module
		/// fails. AbortOnError stops at the first failure.
		/// </summary>
		public bool ProcessUnit(ProcessCommands commands, string targetDir, string configuration, BuildControlArguments args, IBuildControlReporter reporter, Action onBuildErrorFn)
		{
			if (args.IsVerbose)
			{
				reporter.Report("[{0}] Processing ...\n", LocalPath);
			}

			bool result = true;
			if (args.ParallelProcessing)
				result = ProcessParallel(commands, targetDir, configuration, args, reporter, onBuildErrorFn);
			else if (Modules != null)
			{
				foreach (var m in Modules)
				{
					if (!m.ProcessUnit(commands, targetDir, configuration, args, reporter, onBuildErrorFn))
					{
						result = false;
						if (args.AbortOnError)
						{
							break;
						}
					}
				}
			}
			return result;
		}

		public override IEnumerable<ComponentFile> GetComponents()
		{
			// Flattens every module's components, in module order.
			return Modules.SelectMany(m => m.Components, (m, c) => c);
		}

		public override void SetComponentIndexes(ref int runningIndex)
		{
			// The index is passed by ref, so numbering continues across modules instead of
			// restarting for each one.
			foreach (ModuleFile module in Modules)
				module.SetComponentIndexes(ref runningIndex);
		}


		public override IEnumerable<SolutionProject> GetSolutionProjects(SolutionProject parent, BuildControlArguments args)
		{
			// The subsystem becomes a solution folder that parents each module's projects. The
			// folder itself is appended after them.
			var folder = SolutionProject.CreateFolder(Name, parent);
			var projects = Modules.SelectMany(c => c.GetSolutionProjects(folder, args)).ToList();
			projects.Add(folder);
			return projects;
		}

		public void RemoveSingleSolution(TfsWorkspace tfs, IBuildControlReporter reporter)
		{
			// Removes both the main and the .buildable solution, then recurses into the modules.
			TfsWorkspace.Delete(tfs, SolutionFile, reporter);
			TfsWorkspace.Delete(tfs, BuildableSolutionFile, reporter);
			foreach (var m in Modules)
				m.RemoveSingleSolution(tfs, reporter);
		}
	}
}
