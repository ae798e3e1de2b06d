using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension {
    /// <summary>
    /// The top of the tree: the product read from the root file, with its subsystems as children
    /// and the installer definitions (*.wsx) found beside the root file.
    /// </summary>
    class RootVM : BuildItemVM {
        private readonly GitUtils.GitWatcher m_gitWatcher;

        public RootVM(RootFile rootFile, IBuildTool tool) : base(rootFile, tool) {
            RootFile = rootFile;
            Description = rootFile.Description;
            // Components take their Index from the library's build order, which is the tree order.
            int index = 0;
            rootFile.SetComponentIndexes(ref index);
            // A root that failed early has no subsystem list; the loader then reports its error and drops it.
            SetChildren((rootFile.Subsystems ?? new List<SubsystemFile>()).Select(s => new SubsystemVM(s, tool)).ToList());
            CalculateAvailableConfigurations();
            CalculateSelectedConfiguration();

            WsxFiles = Directory.GetFiles(Path.GetDirectoryName(rootFile.FileName), "*.wsx").Select(f => new WsxFileVM(f, this, tool)).ToList();
            if (IsInGitWorkspace) {
                m_gitWatcher = GitUtils.GetWatcher(rootFile);
                m_gitWatcher.InformationChanged += (s, e) => OnPropertyChanged(nameof(BranchName));
            }
        }

        public RootFile RootFile { get; }

        public IReadOnlyList<WsxFileVM> WsxFiles { get; }

        public override int TotalChildrenCount => Children.Sum(c => c.TotalChildrenCount + 1);

        public override string SolutionFile => RootFile.SolutionFile;

        /// <summary>
        /// The git branch of the source folder, else the TFS branch; read on the UI thread by the view.
        /// </summary>
        public string BranchName => IsInGitWorkspace ? GitUtils.GetBranchName(RootFile) : IsInTfsWorkspace ? TfsUtils.GetBranchName(m_tool.Package.GetDTE(), RootFile) : null;

        /// <summary>
        /// The one configuration every saved selection shares, for an installer of components set
        /// to different configurations; null when there is none.
        /// </summary>
        public string PossibleConfiguration => GetPossibleConfiguration();

        public bool IsFileAlreadyLoaded(string rootFile) {
            return string.Equals(RootFile.FileName, rootFile, StringComparison.OrdinalIgnoreCase) && IsUpToDateRecursively();
        }

        public void Shutdown() {
            m_gitWatcher?.Dispose();
        }

        protected override bool PrepareSolution() {
            return RootFile.WriteSingleSolution(m_tool.GetBuildControlArguments(this), m_tool.BuildControlReporter);
        }

        /// <summary>
        /// Clears the install targets of the product of the given SDK folder (e.g. FooSDK): every
        /// folder (bin, data, ...) in its product folder Foo and its test folder FooTest beside it.
        /// </summary>
        public static Task RemoveDestinationFolders(DirectoryInfo sdkDir, Log log) {
            return Task.Run(() => {
                var productName = sdkDir.Name.Substring(0, sdkDir.Name.Length - "SDK".Length);
                foreach (var target in new[] { productName, productName + "Test" }.Select(n => new DirectoryInfo(Path.Combine(sdkDir.Parent.FullName, n))).Where(d => d.Exists)) {
                    foreach (var folder in target.GetDirectories()) {
                        log.AppendLine("Removing {0}", folder.FullName);
                        folder.Delete(true);
                    }
                }
            });
        }
    }
}
