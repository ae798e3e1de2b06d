/*
 * Reads a unit tree's project files and works out their dependencies, writes a Visual Studio
 * solution (optionally a "buildable" one in dependency order), draws a Graphviz diagram of merged
 * component clusters, and runs a per-component job in parallel in dependency order.
 * ReadAndAnalyzeDependencies must run before the dependency data is used: WriteSolutionFile calls
 * it in buildable mode, and ProcessParallel always calls it. Parallel work reports through
 * CachedBuildReporter, which replays each component's messages as one block on the scheduling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl
{
    public abstract class SolutionGeneratingBuildUnit : BuildControlUnit
    {
        public abstract IEnumerable<SolutionProject> GetSolutionProjects(SolutionProject parent, BuildControlArguments args);

        public abstract string SolutionFile { get; }
        public abstract SolutionGeneratingBuildUnit RootUnit { get; }

        /// <summary>
        /// Inserts ".buildable" before the extension, e.g. "C:\src\App.sln" becomes
        /// "C:\src\App.buildable.sln".
        /// </summary>
        public string BuildableSolutionFile { get { return Path.Combine(Path.GetDirectoryName(SolutionFile), Path.GetFileNameWithoutExtension(SolutionFile) + ".buildable" + Path.GetExtension(SolutionFile)); } }
        public bool ReadAndAnalyzeDependencies(TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter, IProgressReporter progressReporter)
        {
            int idx = 0;
            SetComponentIndexes(ref idx);

            // Components come from RootUnit, not from this unit, so analysis always covers the
            // whole tree.
            var components = RootUnit.GetComponents().ToList();

            //then dependencies
            Dictionary<Guid, ProjectFile> ids = new Dictionary<Guid, ProjectFile>();
            bool readSuccessful;

            // In this mode no project file is read and dependency finding is skipped, so the
            // result is always true.
            if(args.ForceOriginalBuildOrder)
            {
                DependencyFinder.ForceOriginalDependencyOrder(components, reporter);
                readSuccessful = true;
            }
            else 
            {
                // The progress total is the number of projects across all components, e.g.
                // components with 2, 5 and 1 projects give 8.
                progressReporter?.Reset("Loading projects", components.Sum((ComponentFile c) => c.Projects.Count));
                int progress = 0;
                // The event stops the progress polling task, which posts the shared counter every
                // 100 ms. It is set in finally so the poller ends even on failure or cancellation,
                // and released there once the poller has ended.
                ManualResetEvent loadingDoneEvent = new ManualResetEvent(false);
                // The list is kept so that SetCurrentConfiguration later visits the same projects
                // that were read.
                var projects = components.SelectMany(c => c.Projects).ToList();

                Task poller = null;
                // Without a progress reporter no poller is started, and the finally block skips
                // waiting on it.
                if(progressReporter != null)
                {
                    poller = Task.Run(() => 
                    {
                        while(!loadingDoneEvent.WaitOne(100)) 
                        {
                            progressReporter.SetProgress(progress);
                        }
                    });
                }

                try
                {
                    //read all projects, exit if failed or cancelled
                    readSuccessful = projects.AsParallel().All(p =>
                    {
                        try
                        {
                            // Every project gets the same ids dictionary, so it collects
                            // Guid-to-project entries from all reads.
                            var ret = p.Read(ids, tfs, args, reporter);
                            // The counter rises only when Read returns, whether it returns true or
                            // false. A read that throws is not counted, so the bar can stop short
                            // of the total.
                            Interlocked.Increment(ref progress);
                            if(!ret)
                            {
                                progressReporter?.AddError($"Unable to load project [{p.LocalPath}]");
                            }
                            return ret;
                        }
                        catch(OperationCanceledException) { throw; }
                        catch(Exception ex)
                        {
                            reporter.ReportError($"Failed to load project file [{p.LocalPath}] due to an exception:\n{ex}");
                            return false;
                        }
                    });
                }
                catch(AggregateException aex)
                {
                    // PLINQ wraps worker exceptions in AggregateException. A cancellation is
                    // rethrown unwrapped so callers see OperationCanceledException instead of a
                    // load error.
                    var cancelex = aex.InnerExceptions.OfType<OperationCanceledException>().FirstOrDefault();
                    if(cancelex != null) throw cancelex;
                    // Reports how many exceptions were thrown and includes only the first of them
                    // in full.
                    reporter.ReportError("Failed to read and process project files: {0} exceptions thrown.\n{1}", aex.InnerExceptions.Count, aex.InnerException);
                    readSuccessful = false;
                }
                finally 
                {
                    // The order matters: setting the event ends the poller's wait loop, waiting
                    // lets it finish, and only then is the event disposed, so the poller never
                    // calls WaitOne on a disposed handle.
                    loadingDoneEvent.Set();
                    poller?.Wait();
                    loadingDoneEvent.Dispose();
                }

                //read/pair dependencies only if all succesfully read. If we are cancelled earlier exception will be thrown
                if(!readSuccessful) return false;

                //now set current configuration 
                foreach(var p in projects)
                {
                    // Configurations are set one project at a time, and only once every project
                    // has read successfully.
                    p.SetCurrentConfiguration(args.Target, reporter);
                }

                //now perform all dependency calculation
                return DependencyFinder.FindDependencies(components, args, reporter, progressReporter);
            }

            // Only the ForceOriginalBuildOrder branch reaches this return; the other branch
            // returns earlier.
            return readSuccessful;
        }
        public virtual bool WriteSolutionFile(TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            var components = GetComponents();

            if(args.GenerateBuildableSolutions)
            {
                // No progress reporter is passed, so dependency reading here runs without a
                // progress poller.
                bool cs = ReadAndAnalyzeDependencies(tfs, args, reporter, null);
                if(!cs) return false;

                //now dependencies can be written, and the generated projects exist before they are listed
                bool success = components.AsParallel().Select(c => c.WriteProjectChanges(tfs, args, reporter)).All(s => s);
                if(!success) return false;
            }

            // A null parent asks for the top-level projects of this unit.
            var projects = GetSolutionProjects(null, args).ToList(); 

            // Without buildable generation, generated projects are left out so the plain solution
            // lists only hand-made ones.
            if(!args.GenerateBuildableSolutions) projects = projects.Where(p => !ComponentFile.IsGeneratedProject(p.FilePath)).ToList();

            if(args.GenerateBuildableSolutions)
            {
                Dictionary<Guid, SolutionProject> map = new Dictionary<Guid, SolutionProject>();
                // If two projects share a Guid, the later one in the list wins.
                foreach(var p in projects) map[p.Guid] = p;
                foreach(var p in projects)
                {
                    foreach(var pId in p.DependenciesGuids)
                    {
                        SolutionProject dp;
                        // Dependency Guids that match no listed project are ignored, so edges only
                        // link projects in this solution.
                        if(map.TryGetValue(pId, out dp))
                            p.DependenciesProjects.Add(dp);
                    }
                }

                DependencyGraphUtils.CalcPathLengths(projects);

                // The negated comparison sorts in descending order of
                // DependingOnThisMaxPathLength, e.g. lengths 3, 0, 1 come out as 3, 1, 0.
                projects.Sort((p1, p2) => - p1.DependingOnThisMaxPathLength.CompareTo(p2.DependingOnThisMaxPathLength));
            }

            SolutionWriter writer = new SolutionWriter();
            return writer.WriteSolution(projects, args.GenerateBuildableSolutions ? BuildableSolutionFile : SolutionFile, tfs, args, reporter);
        }
        /// <summary>
        /// Writes components.dot and projects.dot to the current directory. Components with
        /// identical dependencies and dependants are merged into clusters, redundant edges are
        /// removed, and each cluster gets a level before it is written.
        /// </summary>
        public bool WriteDiagrams()
        {
            // Both files are closed when the method returns or throws (a cycle makes First throw).
            using StreamWriter wr = new StreamWriter("components.dot", false);
            using StreamWriter wr2 = new StreamWriter("projects.dot", false);

            var components = GetComponents().ToList();

            // Each starting cluster holds one component and takes that component's Id as its own.
            var cgroups = components.Select(c => 
            {
                return new ComponentCluster()
                {
                    Id = c.Id,
                    Ids = new Guid [] {c.Id}.ToList(),
                    Names = c.Name,
                    Dependants = new List<ComponentCluster>()
                };
            }).ToList();

            foreach(var group in cgroups)
            {
                var comp = components.First(c => c.Id == group.Ids.First());
                // Dependencies are mapped from components to their clusters. First throws if a
                // dependency is not one of this unit's components.
                group.Dependencies = comp.Dependencies.Select(d => cgroups.First(g => g.Ids.Contains(d.Id))).ToList();
            }

            // Repeats merging until a pass leaves the cluster count unchanged. Dependants is
            // rebuilt each pass because every pass creates new cluster objects with empty lists.
            while(true) 
            {
                foreach(var m in cgroups)
                {
                    foreach(var d in m.Dependencies)
                    {
                        d.Dependants.Add(m);
                    }
                }

                int i = cgroups.Count;
                // The key combines sorted dependency Ids and sorted dependant Ids. Clusters with
                // the same neighbours on both sides get the same key and are merged. The Aggregate
                // reverses the order but stays deterministic, e.g. "a","b" gives "b,a, ".
                cgroups = cgroups.Select(c => new {Comp = c, DepsHash = c.Dependencies.Select(d => d.Id.ToString()).OrderBy(d => d).Aggregate(" ", (sum, d) => d + "," + sum) + "|" + c.Dependants.Select(d => d.Id.ToString()).OrderBy(d => d).Aggregate(" ", (sum, d) => d + "," + sum)})
                            .GroupBy(c => c.DepsHash)
                            .Select(g => new ComponentCluster() { Id = Guid.NewGuid(), Ids = g.Select(c => c.Comp.Id).ToList(), Dependencies = g.First().Comp.Dependencies.ToList(), Dependants = new List<ComponentCluster>(),
                            Names = g.Aggregate("", (sum, c) => sum == "" ? c.Comp.Names : sum + ", " + c.Comp.Names) }).ToList();

                foreach(var c in cgroups)
                {
                    // Old dependency clusters that merged into one new cluster collapse into a
                    // single entry through Distinct.
                    c.Dependencies = c.Dependencies.Select(d => cgroups.First(g => g.Ids.Contains(d.Id))).Distinct().ToList();
                } 

                foreach(var comp in cgroups)
                {
                    // Drops any dependency that is reachable through another dependency. For
                    // example, if A depends on B and C and B depends on C, then C is removed from
                    // A.
                    comp.Dependencies.RemoveAll(dep => comp.Dependencies.Where(d => d != dep).Any(d => RecurseDependencies(d).Contains(dep)));
                }

                int j = cgroups.Count;
                // The loop stops once a pass merges no clusters.
                if(j == i)
                    break;
            }

            List<ComponentCluster> all = cgroups.ToList();
            while(all.Any())
            {
                // Picks a cluster whose dependencies all have levels. It gets level 0 with no
                // dependencies, otherwise the highest dependency level plus one; e.g. a leaf is 0
                // and a cluster above it is 1.
                var gp = all.First(cc => cc.Dependencies.All(d => d.Level >= 0));
                if(gp.Dependencies.Any()) gp.Level = gp.Dependencies.Max(d => d.Level) + 1; else gp.Level = 0;
                all.Remove(gp);
            }

            wr.WriteLine("digraph  comps{");
            wr2.WriteLine("digraph  projs{");

            foreach(var m in cgroups)
            {
                // Format "N" gives 32 hex digits with no hyphens, and the "C" prefix makes node
                // names start with a letter.
                wr.WriteLine("C{0} [label=\"{1}\" level=\"{2}\"];", m.Id.ToString("N"), m.Names, m.Level);
            }

            foreach(var m in cgroups)
            {
                foreach(var d in m.Dependencies)
                    wr.WriteLine("C{0} -> C{1};", d.Id.ToString("N"), m.Id.ToString("N"));
            }

            wr.WriteLine("}");

            wr.Close();
            wr2.Close();
            return true;
        }

        /// <summary>
        /// Walks depth first and lazily. A cluster reachable by several paths is yielded once for
        /// each path.
        /// </summary>
        private IEnumerable<ComponentCluster> RecurseDependencies(ComponentCluster comp)
        {
            foreach(var c in comp.Dependencies)
            {
                yield return c;

                foreach(var cc in RecurseDependencies(c)) yield return cc;
            }
        }

        private class ComponentCluster
        {
            public string Names;
            public List<ComponentCluster> Dependencies;
            public List<ComponentCluster> Dependants;
            public Guid Id;
            public List<Guid> Ids;
            /// <summary>
            /// -1 means the level is not yet assigned, which the level loop checks for.
            /// </summary>
            public int Level = -1;
        }

        /// <summary>
        /// Returns null inside a Git checkout and also when TFS initialisation fails, so callers
        /// must accept a null workspace.
        /// </summary>
        public TfsWorkspace GetTfs(IBuildControlReporter reporter)
        {
            //is our directory a git repo?
            var gitpath = Path.Combine(BasePath, ".git");
            //...if so, our branch is in HEAD
            if(Directory.Exists(gitpath)) 
            {
                var branchpath = Path.Combine(gitpath, "HEAD");
                var head = File.ReadAllLines(branchpath);
                if(head.Length > 0) 
                {
                    // Takes the first HEAD line minus the fixed prefix, e.g. "ref:
                    // refs/heads/main" gives "main".
                    var branchName = head[0].Substring("ref: refs/heads/".Length);
                    reporter.Report($"Building the Git branch: '{branchName}'");
                }
                return null;
            } else {
                //we're not in git, so assume we're in tfs and attempt to init it
                var tfs = new TfsWorkspace();
                if(!tfs.Init(BasePath))
                {
                    reporter.ReportWarning("Unable to find TFS configuration from base folder {0}", BasePath);
                    tfs = null;
                }
                return tfs;
            }
        }

        /// <summary>
        /// Records each call as a delegate so that output from a component running on a worker task
        /// can be replayed, in call order, on the real reporter afterwards.
        /// </summary>
        private class CachedBuildReporter :  IBuildControlReporter
        {
            public void Playback(IBuildControlReporter reporter)
            {
                foreach(var ac in m_actions) ac(reporter);
            }

            public void FailedToLoadFile(string fileName)
            {
                m_actions.Add((reporter) => reporter.FailedToLoadFile(fileName));
            }

            public void FailedToLoadFile(string fileName, string reason)
            {
                m_actions.Add((reporter) => reporter.FailedToLoadFile(fileName, reason));
            }

            public void Report(string format, params object [] args)
            {
                string msg = format; 
                // Formats only when arguments are given, so a message with literal braces and no
                // arguments passes through unchanged. Formatting happens at record time, not at
                // playback.
                if(args.Length > 0) msg = string.Format(format, args);
                m_actions.Add((r) => r.Report(msg));
            }

            public void ReportWarning(string format, params object [] args)
            {
                string msg = format; 
                if(args.Length > 0) msg = string.Format(format, args);
                m_actions.Add((r) => r.ReportWarning(msg));
            }

            public void ReportError(string format, params object [] args)
            {
                string msg = format; 
                if(args.Length > 0) msg = string.Format(format, args);
                m_actions.Add((r) => r.ReportError(msg));
            }

            readonly List<Action<IBuildControlReporter>> m_actions = new List<Action<IBuildControlReporter>>();
        }
        private class ParallelProcessItem
        {
            public ComponentFile Component;
            public CachedBuildReporter Reporter;
            /// <summary>
            /// The worker task sets Result before it returns the item.
            /// </summary>
            public bool Result;
        }

        /// <summary>
        /// Reads and analyses dependencies, then schedules components onto tasks, at most
        /// ProcessorCount at a time. A component starts only when all its dependencies have
        /// finished successfully. Returns false if analysis fails or any component's ProcessUnit
        /// returns false.
        /// </summary>
        public bool ProcessParallel(ProcessCommands commands, string targetDir, string configuration, BuildControlArguments args, IBuildControlReporter reporter, Action onBuildErrorFn,
            Action<ComponentFile, bool> onComponentDoneFn = null)
        {
            TfsWorkspace tfs = GetTfs(reporter);

            var cr = ReadAndAnalyzeDependencies(tfs, args, reporter, null);
            if(!cr) return false;

            var components = GetComponents().ToList();
            var remainingComponents = components.ToList();

            // Path lengths set the start priority when several components are ready.
            DependencyGraphUtils.CalcPathLengths(remainingComponents);

            int NProc = Environment.ProcessorCount;

            var finishedSuccess = new List<ComponentFile>();
            var processesInFly = new List<Task<ParallelProcessItem>>();

            bool result = true;

            // Each pass starts ready components in the free slots, highest
            // DependingOnThisMaxPathLength first, e.g. 3 of 8 slots busy allows 5 starts, then
            // waits for one task. Components depending on a failed one never become ready, and the
            // loop ends once nothing is ready or running.
            while(true)
            {
                //find new components for building
                var newItems = remainingComponents.Where(component => component.Dependencies.All(dep => finishedSuccess.Contains(dep))).OrderByDescending(component => component.DependingOnThisMaxPathLength).Take(NProc - processesInFly.Count).ToList();

                //nothing to start or to wait for - ok, done
                if(!newItems.Any() && !processesInFly.Any()) { break; }

                foreach(var component in newItems)
                {
                    //create new unit to process
                    remainingComponents.Remove(component);
                    // Each task gets its own cached reporter, so messages from parallel components
                    // do not interleave.
                    var item = new ParallelProcessItem() {Component = component, Reporter = new CachedBuildReporter()};

                    reporter.Report($"[{component.LocalPath}] Processing (dep len {component.DependingOnThisMaxPathLength}..");

                    //start parallel opration to process our component
                    var tsk = Task.Run(() => 
                    {
                        item.Result = component.ProcessUnit(commands, targetDir, configuration, args, item.Reporter); 
                        return item; 
                    });
                    processesInFly.Add(tsk);
                }

                //now wait for any item from finished, record, remove from finished and continue
                var ws = processesInFly.ToArray();
                // The index is valid for processesInFly because ws is a copy of that list taken
                // after the new tasks were added.
                var idx = Task.WaitAny(ws);
                var fin = processesInFly[idx];

                // A faulted task ends scheduling at once by rethrowing its first inner exception.
                if(fin.Exception != null)
                {
                    //rethrow
                    throw fin.Exception.Flatten().InnerException;
                }

                var finished = fin.Result;

                reporter.Report($"[{finished.Component.LocalPath}] .. done.");
                // A process without a console (Visual Studio) has no title to set.
                try { Console.Title = $"--Processing {processesInFly.Count}  finished {finishedSuccess.Count} left {remainingComponents.Count}"; } catch (IOException) { }

                //replay all messages and results
                finished.Reporter.Playback(reporter);
                // The callback runs on the scheduling thread, after that component's messages have
                // been replayed.
                onComponentDoneFn?.Invoke(finished.Component, finished.Result);

                // One failure makes the overall result false. Without AbortOnError, components
                // that do not depend on the failure keep being scheduled.
                result &= finished.Result;
                if(finished.Result)
                {
                    finishedSuccess.Add(finished.Component);
                }
                processesInFly.RemoveAt(idx);

                if(!finished.Result && args.AbortOnError) 
                {
                    onBuildErrorFn?.Invoke();

                    //wait for all processes to finish before the parent shuts us down
                    ws = processesInFly.ToArray();
                    // Tasks still running are waited for, but their messages are not replayed and
                    // the done callback is not invoked for them. WaitAll throws AggregateException
                    // if any of them faulted.
                    Task.WaitAll(ws);

                    break; 
                }
            }

            return result;
        }
    }
}
