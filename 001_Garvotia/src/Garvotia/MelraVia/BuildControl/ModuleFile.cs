/*
 * Loads a system module description from a directory: it checks the file type, reads the required
 * header fields, then reads each listed component from its own subdirectory and keeps the results
 * for later steps. Read sets BasePath and LocalPath, which SolutionFile and every component path
 * depend on, so it has to run before processing, solution generation or removal. Processing either
 * runs the components one after another or hands off to ProcessParallel. Solution generation lists
 * all component projects first and the module's own folder last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garvotia.MelraVia.BuildControl
{
	public class ModuleFile : SolutionGeneratingBuildUnit
	{
		private readonly string m_subSystem;

		public override SolutionGeneratingBuildUnit RootUnit { get; }

		public ModuleFile(string subSystem, SolutionGeneratingBuildUnit rootUnit)
		{
			this.m_subSystem = subSystem;
			this.Components = new List<ComponentFile>();
			this.RootUnit = rootUnit;
		}
		
		public ModuleFile(SolutionGeneratingBuildUnit rootUnit) : this("<unknown>", rootUnit) { }

		/// <summary>
		/// Unlike the constructors that take a root unit, this one leaves RootUnit null.
		/// </summary>
		public ModuleFile(string subSystem)
		{
			this.m_subSystem = subSystem;
			this.Components = new List<ComponentFile>();
		}

		/// <summary>
		/// "&lt;unknown&gt;" becomes the subsystem passed to every ComponentFile created in Read.
		/// </summary>
		public ModuleFile() : this("<unknown>") { }

		public string Owner { get; set; }
		public string State { get; set; }
		public string VersionId { get; set; }
		public string Description { get; set; }
		public string Documents { get; set; }

		public IList<string> ComponentNames { get; set; }

		// Loaded manually
		public IList<ComponentFile> Components { get; set; }

		/// <summary>
		/// With BasePath "src", LocalPath "Mod" and Name "Core", this gives src/Mod/Core.sln.
		/// </summary>
		public override string SolutionFile => Path.Combine(this.BasePath, this.LocalPath, this.Name + ".sln");

		public bool Read(string basePath, string localPath, IBuildControlReporter reporter)
		{
			this.BasePath = basePath;
			this.LocalPath = localPath;

			// The description file is always named Build.abc and sits in the module's own
			// directory.
			this.FileName = Path.Combine(Path.Combine(this.BasePath, this.LocalPath), "Build.abc");

			Reader reader = new Reader();
			string error = reader.Read(this.FileName);
			if (!string.IsNullOrEmpty(error))
			{
				this.ErrorReason = "Failed to open build.abc because: " + error;
				return false;
			}

			// The checks run in sequence. The first one that fails sets ErrorReason and returns
			// false before any component is touched.
			string filetype = reader.ReadEntry("FileType", out error);
			if (filetype == null)
			{
				this.ErrorReason = "Could not find Filetype line for SystemModule because " + error;
				return false;
			}
			else if (filetype != "SystemModule")
			{
				this.ErrorReason = "Filetype should be SystemModule, was " + filetype;
				return false;
			}

			this.Owner = reader.ReadEntry("Owner", out error);
			if (this.Owner == null)
			{
				this.ErrorReason = "No owner specified: " + error;
				return false;
			}

			this.State = reader.ReadEntry("State", out error);
			if (this.State == null)
			{
				this.ErrorReason = "Invalid State entry: " + error;
				return false;
			}

			this.VersionId = reader.ReadEntry("VersionId", out error);
			if (this.VersionId == null)
			{
				this.ErrorReason = "Invalid VersionId field: " + error;
				return false;
			}

			this.Description = reader.ReadMultilineEntry("Description", out error);
			if (this.Description == null)
			{
				this.ErrorReason = "Missing description: " + error;
				return false;
			}

			// isMandatory false only relaxes the reader's own check. A null result is still
			// treated as a failed read.
			this.Documents = reader.ReadMultilineEntry("Documents", out error, isMandatory: false);
			if (this.Documents == null)
			{
				this.ErrorReason = "Couldn't read Documents entry because " + error;
				return false;
			}

			this.ComponentNames = reader.ReadList("Components", out error);
			if (this.ComponentNames == null)
			{
				this.ErrorReason = "Failed to load component list because " + error;
				return false;
			}

			// Clearing here stops a repeated Read from adding components twice. From this point
			// LoadedCorrectly can only be lowered.
			this.Components.Clear();
			LoadedCorrectly = true;

			foreach (string componentName in this.ComponentNames)
			{
				ComponentFile componentFile = new ComponentFile(this.m_subSystem, this.Name);

				// Ensure it exists
				string componentDir = Path.Combine(basePath, LocalPath, componentName);
				if (!Directory.Exists(componentDir))
				{
					reporter.ReportError("Component [{0}] does not exist", componentName);
					// A missing directory sets ErrorReason only when HasErrors is false. A failed
					// component read below always overwrites it.
					if (!this.HasErrors)
					{
						this.ErrorReason = "Directory for component " + componentName + " doesn't exist";
					}
					LoadedCorrectly = false;
					// A component whose directory is missing is skipped and never added to
					// Components.
					continue;
				}

				if (!componentFile.Read(this.BasePath, Path.Combine(this.LocalPath, componentName), reporter))
				{
					reporter.FailedToLoadFile(componentFile.FileName, componentFile.ErrorReason);
					this.ErrorReason = "Component " + componentName + " failed to load";
					LoadedCorrectly = false;
				}

				// Components that failed to read are still added, so later steps see them.
				this.Components.Add(componentFile);
			}

			// Even when every component loads, the module counts as failed if the reader is not at
			// its end.
			LoadedCorrectly &= reader.AtEnd();

			return LoadedCorrectly;
		}
		
		/// <summary>
		/// onBuildErrorFn reaches only the parallel path. If Components is null in sequential mode,
		/// the result is true.
		/// </summary>
		public bool ProcessUnit(ProcessCommands commands, string targetDir, string configuration, BuildControlArguments args, IBuildControlReporter reporter, Action onBuildErrorFn)
		{
			if (args.IsVerbose)
			{
				reporter.Report("[{0}] Processing ...\n", this.LocalPath);
			}

			bool success = true;

			if (args.ParallelProcessing)
				success = this.ProcessParallel(commands, targetDir, configuration, args, reporter, onBuildErrorFn);
			else if (this.Components != null)
			{
				foreach (ComponentFile componentFile in this.Components)
				{
					if (!componentFile.ProcessUnit(commands, targetDir, configuration, args, reporter))
					{
						success = false;
						// Without AbortOnError, the remaining components still run and only the
						// result turns false.
						if (args.AbortOnError)
							break;
					}
				}
			}

			return success;
		}

		public override IEnumerable<SolutionProject> GetSolutionProjects(SolutionProject parent, BuildControlArguments args)
		{
			var self = SolutionProject.CreateFolder(this.Name, parent);
			// With components A and B, the result is A's projects, then B's, then this module's
			// folder.
			return this.Components.SelectMany(c => c.GenerateSolutionProject(self, args)).ToList().Append(self);
		}

		public override IEnumerable<ComponentFile> GetComponents()
		{
			return Components;
		}

		public override void SetComponentIndexes(ref int runningIndex)
		{
			// Each component advances the shared counter in list order, so the indexes follow the
			// order of Components.
			foreach (var component in Components)
				component.SetComponentIndexes(ref runningIndex);
		}

		/// <summary>
		/// Deletes both solution files of this module (through version control when there is a
		/// workspace), then each component's own.
		/// </summary>
		public void RemoveSingleSolution(TfsWorkspace tfs, IBuildControlReporter reporter)
		{
			TfsWorkspace.Delete(tfs, SolutionFile, reporter);
			TfsWorkspace.Delete(tfs, BuildableSolutionFile, reporter);

			foreach (ComponentFile componentFile in this.Components)
			{
				componentFile.RemoveSingleSolution(tfs, reporter);
			}
		}
	}
}
