/*
 * Resolves each project dependency of a list of components against a lookup built from what the
 * components output, install, identify by GUID or reference as NuGet packages, and stores the
 * chosen match on the dependency. FindDependencies drives the pass: PrepareDependencyResolutions
 * builds a map from lowercased file names, braced GUIDs and package names to candidate
 * resolutions. Each unresolved dependency is then matched, checked for ambiguity and for pointing
 * at a component later in the build order, and written to a temp log. CheckDependencies afterwards
 * walks the resolved graph through FindCycles to report circular dependencies. A lock-guarded
 * static cache keeps GAC answers per name across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvotia.MelraVia.BuildControl
{
	public class DependencyFinder
	{
		/// <summary>
		/// GAC answers keyed by file name without extension; every access goes through a lock on
		/// this list.
		/// </summary>
		private static readonly SortedList<string, bool> s_isStandardMap;
		/// <summary>
		/// Dependency names that are neither resolved nor warned about when nothing provides them;
		/// matched case-insensitively.
		/// </summary>
		private static readonly HashSet<string> s_harmlessDependencies;

		static DependencyFinder()
		{
			s_harmlessDependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{
				@"MSTest.TestAdapter.props",
				@"MSTest.TestAdapter.targets"
			};

			s_isStandardMap = new SortedList<string, bool>();
		}


		/// <summary>
		/// Names starting with "Microsoft." or "System." (case-sensitive), or equal to "xsd", count
		/// as standard without a lookup. Otherwise the GAC is asked once per extensionless name, so
		/// "Foo.dll" and "Foo.exe" share the cached entry "Foo".
		/// </summary>
		public static bool GetIsProbablyStandardLibrary(string file)
		{
			if (file.StartsWith("Microsoft.") || file.StartsWith("System."))
				return true;

			if (file.Equals("xsd", StringComparison.OrdinalIgnoreCase))
				return true;


			var key = Path.GetFileNameWithoutExtension(file);

			bool result;

			// The GAC query runs inside the lock, so concurrent callers wait for each other even
			// for different names.
			lock (s_isStandardMap)
			{
				if (!s_isStandardMap.TryGetValue(key, out result))
				{
					result = GacUtil.IsAssemblyInGAC(key);

					s_isStandardMap[key] = result;
				}
			}

			return result;
		}



		/// <summary>
		/// Each key can collect several resolutions of different types or components, kept in
		/// insertion order: outputs first, then install files, implicit files, project GUIDs,
		/// solution GUIDs, component GUIDs and NuGet names. FindDependencies relies on this order
		/// when it takes the first match.
		/// </summary>
		static Dictionary<string, List<DependencyResolution>> PrepareDependencyResolutions(IList<ComponentFile> components)
		{
			var relevantBuildTargets = new[]
				{BuildTarget.SDK, BuildTarget.Product, BuildTarget.PDB, BuildTarget.Test};

			var resolutions = new Dictionary<string, List<DependencyResolution>>(StringComparer.OrdinalIgnoreCase);


			void AddResolution(string key, DependencyResolutionType type, ProjectFile project, ComponentFile component)
			{
				if (!resolutions.TryGetValue(key, out var list))
				{
					list = new List<DependencyResolution>();

					resolutions[key] = list;
				}

				list.Add(new DependencyResolution {Type = type, Project = project, Component = component});
			}


			foreach (var component in components)
			{
				foreach (var project in component.Projects)
				{
					foreach (var file in project.OutputFiles)
					{
						AddResolution(file.ToLower(), DependencyResolutionType.Output, project, component);
					}
				}
			}


			// Only file instructions for the SDK, Product, PDB and Test targets count. Distinct
			// stops one component from adding the same target name twice.
			foreach (var component in components)
			{
				if (component.FileInstructions == null)
					continue;

				var allPossibleFilenames =
				(
					from fileInstruction in component.FileInstructions.Where(fileInstruction => relevantBuildTargets.Contains(fileInstruction.BuildTarget))
					from copyInstruction in fileInstruction.CopyInstructions
					from fileName in copyInstruction.GetPossibleTargetNames()
					select fileName
				);

				foreach (var fileName in allPossibleFilenames.Distinct())
				{
					AddResolution(fileName.ToLower(), DependencyResolutionType.InstallFile, null, component);
				}
			}


			foreach (var component in components)
			{
				if (component.ImplicitFiles == null)
					continue;

				// Implicit files contribute only their file name, with the directory dropped.
				var allPossibleFilenames = component.ImplicitFiles.Select(implicitFile => Path.GetFileName(implicitFile));

				foreach (var fileName in allPossibleFilenames)
				{
					AddResolution(fileName.ToLower(), DependencyResolutionType.InstallFile, null, component);
				}
			}


			//	
			// ProjectIDs
			//

			foreach (var p in components.Where(c => c.Projects != null).SelectMany(c => c.Projects))
			{
				// The "B" format gives a braced, hyphenated GUID, the same form FindDependencies
				// builds from Project, Install, Prebuild and ComponentManual values, so the keys
				// line up.
				AddResolution(p.Guid.ToString("B"), DependencyResolutionType.ProjectId, p, null);
			}


			foreach (var p in components.Where(c => c.Projects != null).SelectMany(c => c.Projects))
			{
				AddResolution(p.SolutionGuid.ToString("B"), DependencyResolutionType.SolutionProjectId, p, null);
			}


			foreach (var c in components)
			{
				AddResolution(c.Id.ToString("B"), DependencyResolutionType.ComponentId, null, c);
			}


			// Each NuGet reference is keyed both with and without its version; for example,
			// package "Foo" at "1.2.0" adds "Foo.1.2.0" and "Foo". The dictionary's
			// case-insensitive comparer covers these keys, which are not lowercased.
			foreach (var c in components)
			{
				if (c.Projects.IsEmpty())
					continue;

				foreach (var p in c.Projects)
				{
					foreach (var nugetRef in p.ReferencedNugets)
					{
						AddResolution(nugetRef.PackageName + "." + nugetRef.Version, DependencyResolutionType.Nuget, p, c);
						AddResolution(nugetRef.PackageName, DependencyResolutionType.Nuget, p, c);
					}
				}
			}



			return resolutions;
		}



		/// <summary>
		/// Reports one error per cycle, listing its dependencies one per line, and returns false if
		/// any cycle exists.
		/// </summary>
		static bool CheckDependencies(IList<ComponentFile> components, BuildControlArguments args, IBuildControlReporter reporter)
		{
			var cycles = FindCycles(components);

			if (cycles.Any())
			{
				foreach (var cycle in cycles)
				{
					var sb = new StringBuilder();

					sb.Append("Found circular dependency: ");

					foreach (var d in cycle)
					{
						sb.AppendLine();
						sb.AppendFormat("   {0}", d);
					}

					reporter.ReportError(sb.ToString());
				}

				return false;
			}

			return true;
		}




		/// <summary>
		/// Returns false when a dependency is ambiguous, violates build order without the
		/// allowance, or is part of a cycle. Unresolved dependencies only raise warnings.
		/// Dependencies that already carry a Resolution, such as links added by
		/// ForceOriginalDependencyOrder, are left untouched.
		/// </summary>
		public static bool FindDependencies(IList<ComponentFile> components, BuildControlArguments args, IBuildControlReporter reporter, IProgressReporter progressReporter)
		{
			var timeMeasurement = new TimeMeasurement("Find Dependencies");


			if (progressReporter != null)
			{
				// The progress total counts only the dependencies the loop below will visit, using
				// the same filter.
				var totalDeps =
				(
					from component in components
					from project in component.ProjectsWithInstallAndPrebuild()
					from dep in project.Dependencies
					where dep.Resolution == null
					select dep
				).Count();

				progressReporter.Reset("Resolve dependencies", totalDeps);
			}



			var i = 0;


			timeMeasurement.AddStep("Prepare Dependency Resolutions");

			var resolutions = PrepareDependencyResolutions(components);

			var ok = true;
			var outOfOrderDependency = false;
			var resolved = 0;



			// The log file is overwritten on each run. If it cannot be opened, only a warning is
			// given, and logging is skipped project by project.
			var depsLogPath = Path.Combine(Path.GetTempPath(), "dependencies.log");
			TextWriter depsLog = null;

			try
			{
				depsLog = new StreamWriter(depsLogPath);
			}
			catch (Exception e)
			{
				reporter.ReportWarning("Failed to open log file for writing: {0}\n", e.Message);
			}



			timeMeasurement.AddStep("Find Dependencies");

			try
			{
				foreach (var component in components)
				{
					// Cancellation is checked once per component; the exception still passes
					// through the finally that closes the log.
					args.CancellationToken.ThrowIfCancellationRequested();

					foreach (var project in component.ProjectsWithInstallAndPrebuild())
					{
						var sb = new StringBuilder();
						sb.AppendLine("Component [" + project.LocalPath + "] dependencies:");

						foreach (var dep in project.Dependencies)
						{
							if (dep.Resolution != null)
							{
								// was already resolved by pre-build compontent dependency
								continue;
							}

							IEnumerable<string> possibleNames = null;
							IEnumerable<DependencyResolutionType> validResolutionTypes = null;

							// Each dependency type chooses its candidate keys and the resolution
							// types allowed to satisfy them. Assembly and Program try name plus
							// ".dll" before ".exe", and both accept Output and InstallFile.
							switch (dep.Type)
							{
								case DependencyType.Assembly:
									possibleNames = new[] {dep.Value.ToLower() + ".dll", dep.Value.ToLower() + ".exe"};

									validResolutionTypes = new[] {DependencyResolutionType.Output, DependencyResolutionType.InstallFile};

									break;


								case DependencyType.Program:
									possibleNames = new[] {dep.Value.ToLower() + ".dll", dep.Value.ToLower() + ".exe"};

									validResolutionTypes = new[] {DependencyResolutionType.InstallFile, DependencyResolutionType.Output};

									break;

								// When the file comes from a NuGet package, the package name is
								// tried as a second key and Nuget resolutions are also allowed.
								case DependencyType.File:
								case DependencyType.Library:
									var possibleNameList = new List<string> {Path.GetFileName(dep.Value)};

									var validResolutionTypeList = new List<DependencyResolutionType> {DependencyResolutionType.InstallFile, DependencyResolutionType.Output};


									if (dep.IsFromNugetPackage)
									{
										possibleNameList.Add(dep.SourceNugetPackage);

										validResolutionTypeList.Add(DependencyResolutionType.Nuget);
									}


									possibleNames = possibleNameList;
									validResolutionTypes = validResolutionTypeList;

									break;


								// Guid.Parse followed by "B" turns any accepted GUID notation into
								// the braced key form. A malformed value throws, which ends the
								// whole pass.
								case DependencyType.Project:
									validResolutionTypes = new[] {DependencyResolutionType.ProjectId};
									possibleNames = new[] {Guid.Parse(dep.Value).ToString("B")};
									break;


								case DependencyType.SolutionManual:

								case DependencyType.Install:
								case DependencyType.Prebuild:
									validResolutionTypes = new[] {DependencyResolutionType.SolutionProjectId};
									possibleNames = new[] {Guid.Parse(dep.Value).ToString("B")};
									break;


								case DependencyType.ComponentManual:
									validResolutionTypes = new[] {DependencyResolutionType.ComponentId};
									possibleNames = new[] {Guid.Parse(dep.Value).ToString("B")};
									break;



								default:
									System.Diagnostics.Debug.Fail("Unexpected");
									break;
							}


							List<DependencyResolution> resolutionList = null;

							// The first key that yields an allowed type wins; for Assembly "foo",
							// "foo.dll" is tried before "foo.exe". A key whose entries are all
							// filtered out leaves an empty list, and the search moves on.
							foreach (var k in possibleNames)
							{
								if (resolutions.TryGetValue(k, out resolutionList))
								{
									resolutionList = resolutionList.Where(r => validResolutionTypes.Contains(r.Type)).ToList();

									if (resolutionList.Any())
										break;
								}
							}



							// A component's own install files do not satisfy its own dependency,
							// unless the dependency comes from a NuGet package the component
							// references.
							var foundResolutions = resolutionList?.Where(r =>
							{
								if (r.Component == component && r.Type == DependencyResolutionType.InstallFile)
								{
									if (GetIsProvidedByNuget(dep, component))
										return true;

									return false;
								}


								return true;

							}).ToList();



							// A match inside the same component is accepted without setting
							// Resolution, so the dependency plays no part in the order or cycle
							// checks.
							if (foundResolutions != null && foundResolutions.Any(t => t.Component == component))
							{
								sb.AppendFormat("  {0}: resolved within component", dep);
							}
							else if (foundResolutions.IsEmpty())
							{
								if (GetIsProvidedByNuget(dep, component))
								{
									sb.AppendLine($"  {dep}: nuget package in the project");
								}
								else if (GetIsProbablyStandardLibrary(dep.Value))
								{
									sb.AppendLine($"  {dep}: standard library");
								}
								else if (s_harmlessDependencies.Contains(dep.Value))
								{
									sb.AppendLine($"  {dep}: harmless (ignored) dependency");
								}
								else
								{
									// Unresolved
									sb.AppendLine($"  {dep}: UNRESOLVED");

									if (dep.Type == DependencyType.ComponentManual)
										reporter.ReportWarning($"Unable to resolve dependency ({dep.ValueDescription}) from project [{project.LocalPath}]");
									else
										reporter.ReportWarning($"Unable to resolve dependency ({dep.ValueDescription}) from project [{project.LocalPath}]");
								}
							}
							else if (foundResolutions.Count > 1 && foundResolutions[0].Type == foundResolutions[1].Type)
							{
								// Ambiguous
								sb.AppendLine($"  {dep}: Ambiguous");

								// Error!
								var msg = new StringBuilder();
								// The path and the description are arguments, so braces in them,
								// such as a braced GUID, are not read as placeholders.
								msg.AppendFormat("Project \"{0}\" has ambiguous dependency \"{1}\". Matched:", project.LocalPath, dep.ValueDescription);

								ok = false;

								// Lists only the matches of the first match's type, which are the
								// ones in conflict.
								foreach (var foundResolution in foundResolutions.Where(t => t.Type == foundResolutions[0].Type))
								{
									msg.AppendLine();
									msg.AppendFormat("  {0}", foundResolution);
								}

								if (progressReporter != null)
									progressReporter.AddError(msg.ToString());

								reporter.ReportError(msg.ToString());
							}
							else
							{
								// Only this branch sets Resolution and counts the dependency as
								// resolved.
								resolved++;

								var foundResolution = foundResolutions[0];

								sb.AppendLine();

								dep.Resolution = foundResolution;

								sb.Append("  " + dep);


								// ProjectId and SolutionProjectId resolutions carry only a
								// project, so their component is taken from that project.
								var dependencyResolutionComponent = foundResolution.Component ?? foundResolution.Project.Component;

								// A higher IndexInBuild means the provider is built later.
								// outOfOrderDependency is set even when such dependencies are
								// allowed, but then only a warning is given.
								if (dependencyResolutionComponent.IndexInBuild > component.IndexInBuild)
								{
									// Error

									var msg = string.Format("Dependency violates tree order [{0}] {1}", component.LocalPath, dep);

									outOfOrderDependency = true;

									if (args.AllowOutOfOrderBuildDependencies)
									{
										reporter.ReportWarning(msg);
									}
									else
									{
										ok = false;

										if (progressReporter != null)
											progressReporter.AddError(msg);

										reporter.ReportError(msg);
									}
								}
							}



							// Progress is pushed every 100 dependencies; with 250, it shows 100
							// and 200.
							i++;

							if (i % 100 == 0)
							{
								if (progressReporter != null)
									progressReporter.SetProgress(i);
							}
						}


						// The per-project text reaches the reporter only when very verbose, but
						// always reaches the log when it is open.
						if (args.IsVeryVerbose)
						{
							reporter.Report(sb.ToString());
						}

						if (depsLog == null)
							continue;

						depsLog.WriteLine(sb.ToString());
					}


				}
			}
			finally
			{
				depsLog?.Dispose();
			}



			timeMeasurement.AddStep("Check Dependencies");

			// Cycle detection uses the resolutions just stored, so it must run after the loop.
			if (!CheckDependencies(components, args, reporter))
			{
				ok = false;
			}


			if (args.IsVerbose)
			{
				reporter.Report("Found and resolved {0} dependencies", resolved);
			}


			// These summary errors follow the per-dependency errors; ok is already false in this
			// case.
			if (outOfOrderDependency && !args.AllowOutOfOrderBuildDependencies)
			{
				reporter.ReportError("There are one or more components that have a dependency on another component which is declared to be built later in the build order.");
				reporter.ReportError("Either fix the dependency (see earlier errors) or configure the build to allow out-of-order dependencies");
			}


			timeMeasurement.Completed();

			if (args.IsVeryVerbose)
			{
				reporter.Report(timeMeasurement.ToString());
			}


			return ok;
		}


		/// <summary>
		/// True when the dependency's source package name starts with a package name one of the
		/// component's projects references, ignoring case. For example, source "Foo.Bar.1.0.0"
		/// matches a reference "Foo".
		/// </summary>
		static bool GetIsProvidedByNuget(Dependency dep, ComponentFile component)
		{
			if (!dep.IsFromNugetPackage)
				return false;

			if (string.IsNullOrEmpty(dep.SourceNugetPackage))
				return false;

			// Resolve which nuget has this locker
			foreach (var project in component.Projects)
			{
				foreach (var nuget in project.ReferencedNugets)
				{
					if (string.IsNullOrEmpty(nuget.PackageName))
						continue;

					if (dep.SourceNugetPackage.StartsWith(nuget.PackageName, StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Runs a depth-first search from every project. The visited set is shared across all
		/// starting points, so each project's dependencies are expanded at most once overall; each
		/// start gets a fresh path stack.
		/// </summary>
		public static List<List<Dependency>> FindCycles(IEnumerable<ComponentFile> components)
		{
			var visited = new HashSet<ProjectFile>();
			var foundCycles = new List<List<Dependency>>();

			foreach (var component in components)
			{
				foreach (var project in component.Projects)
				{
					var depstack = new Stack<Dependency>();

					// A synthetic dependency resolving to the project acts as the root of the
					// walk.
					FindCycle(new Dependency {Resolution = new DependencyResolution {Project = project, Component = component}}, visited, depstack, foundCycles);
				}
			}

			return foundCycles;
		}


		/// <summary>
		/// Component resolutions compare by the component's install project, so a ComponentId match
		/// for C equals a ProjectId match for C's install project. An unresolved side never
		/// matches.
		/// </summary>
		static bool IsSameResolution(Dependency d1, Dependency d2)
		{
			if (d1.Resolution == null || d2.Resolution == null)
				return false;

			var p1 = d1.Resolution.Component != null ? d1.Resolution.Component.InstallProject : d1.Resolution.Project;
			var p2 = d2.Resolution.Component != null ? d2.Resolution.Component.InstallProject : d2.Resolution.Project;

			return p1 == p2;
		}


		static void FindCycle(Dependency dep, HashSet<ProjectFile> visited, Stack<Dependency> depstack, List<List<Dependency>> foundCycles)
		{
			if (dep.Resolution == null)
				return;

			// The current dependency resolves to something already on the current path, which
			// closes a cycle.
			if (depstack.Any(d => IsSameResolution(d, dep)))
			{
				// This is a cycle

				var cycle = new List<Dependency>();

				cycle.Add(dep);

				// Stack enumeration runs top-first, so Reverse gives root-first order. With path
				// root, A, B, C and dep resolving like A, the cycle becomes dep, B, C, dep.
				cycle.AddRange(depstack.Reverse().SkipWhile(dda => !IsSameResolution(dda, dep)).Skip(1));

				cycle.Add(dep);


				// See if there's already an identical cycle...

				var found = false;

				// Cycles are compared only by their first and last entries, and both are the
				// closing dependency, so one cycle is kept per closing target.
				foreach (var c in foundCycles)
				{
					if (!IsSameResolution(c.First(), cycle.First())) continue;
					if (!IsSameResolution(c.Last(), cycle.Last())) continue;

					found = true;
					break;
				}

				if (!found)
					foundCycles.Add(cycle);

				// Stop at cycle
				return;
			}

			// Pushed before recursing and popped at the end, so the stack always holds the current
			// path.
			depstack.Push(dep);


			var projectsToTest = new List<ProjectFile>();

			// A component resolution expands all of that component's projects plus its install
			// project; null entries are skipped below.
			if (dep.Resolution.Component != null)
			{
				projectsToTest.AddRange(dep.Resolution.Component.Projects);
				projectsToTest.Add(dep.Resolution.Component.InstallProject);
			}
			else
			{
				projectsToTest.Add(dep.Resolution.Project);
			}


			foreach (var project in projectsToTest)
			{
				if (project == null)
					continue;

				if (visited.Contains(project))
					continue;

				// Marked before recursing so a project reached again through a cycle is not
				// re-expanded; cycles are caught through the stack instead.
				visited.Add(project);

				foreach (var d in project.Dependencies)
				{
					FindCycle(d, visited, depstack, foundCycles);
				}
			}


			depstack.Pop();
		}


		/// <summary>
		/// Chains components in list order. Each component gets a preset Project dependency on the
		/// previous component's install project, attached to its prebuild project if it has one,
		/// else its install project if it has no projects, else every project. The preset
		/// Resolution makes FindDependencies skip these. When the previous component has no install
		/// project, an error is reported and no link is added.
		/// </summary>
		public static void ForceOriginalDependencyOrder(List<ComponentFile> components, IBuildControlReporter reporter)
		{
			ComponentFile previousComponent = null;

			foreach (var component in components)
			{
				if (previousComponent != null)
				{
					if (previousComponent.InstallProject != null)
					{
						var dep = new Dependency
						{
							Type = DependencyType.Project,
							Value = previousComponent.InstallProject.Guid.ToString(),
							Resolution = new DependencyResolution
							{
								Type = DependencyResolutionType.ProjectId,
								Project = previousComponent.InstallProject
							}
						};


						if (component.PrebuildProject != null)
						{
							component.PrebuildProject.AddExternalDependency(dep);
						}
						else if (component.Projects == null || component.Projects.Count == 0)
						{
							component.InstallProject.AddExternalDependency(dep);
						}
						else
						{
							foreach (var project in component.Projects)
							{
								project.AddExternalDependency(dep);
							}
						}
					}
					else
					{
						reporter.ReportError("[{0}] Project doesn't have an install project", previousComponent.LocalPath);
					}
				}

				previousComponent = component;
			}
		}


		/// <summary>
		/// Maps a lowercased file name (directory dropped) to (project, component) pairs from the
		/// selector, keeping only the first pair per component for each name.
		/// </summary>
		static Dictionary<string, List<Tuple<ProjectFile, ComponentFile>>> PrepareMap(IEnumerable<ComponentFile> components, Func<ComponentFile, IEnumerable<Tuple<ProjectFile, string>>> componentProjectFiles)
		{
			var result = new Dictionary<string, List<Tuple<ProjectFile, ComponentFile>>>();

			foreach (var component in components)
			{
				foreach (var tuple in componentProjectFiles(component))
				{
					var name = Path.GetFileName(tuple.Item2).ToLower();

					List<Tuple<ProjectFile, ComponentFile>> existing;

					if (!result.TryGetValue(name, out existing))
					{
						existing = new List<Tuple<ProjectFile, ComponentFile>>();

						result[name] = existing;
					}

					if (existing.Any(e => e.Item2 == component))
						continue;

					existing.Add(new Tuple<ProjectFile, ComponentFile>(tuple.Item1, component));
				}
			}

			return result;
		}
	}

}
