/*
 * Holds one node of a build tree for a tool window: each node wraps a BuildControlUnit and an
 * IBuildTool, keeps a parent link and child list, and exposes configuration choice, build status,
 * error counts, search and expand state, and commands. Derived classes attach children with
 * SetChildren, which links parents and pulls error counts and build status up from the children.
 * Changes in a child travel upward: the BuildStatus setter, UpdateErrorCounts and
 * RecalculateParentsConfiguration each walk to ancestors. A chosen configuration travels downward
 * to every descendant first and then ancestors recompute. Commands open files and solutions
 * through Visual Studio services, copy Sonar binding folders and copy warning statistics to the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Garvotia.MelraVia.BuildControl;
using Microsoft.VisualStudio.Shell.Interop;
using static Garvotia.MelraVia.BuildControl.ErrorStats;
using System.Linq.Expressions;
using EnvDTE80;
using Task = System.Threading.Tasks.Task;
using System.Text.RegularExpressions;

namespace Garvotia.MelraVia.AutoBuildExtension {
    /// <summary>
    /// Base for every node type in the tree; abstract so each node kind supplies its own unit,
    /// children and counts.
    /// </summary>
    abstract class BuildItemVM : ViewModelBase {
        public const string ConfigurationMix = "*";

        public event EventHandler SelectedConfigurationChanged;

        protected readonly BuildControlUnit m_unit;

        /// <summary>
        /// Builds a pack URI into the assembly's Resources folder and freezes the bitmap so it is
        /// immutable and can be shared across threads; any failure, such as a missing resource,
        /// yields null so the caller shows no icon instead of throwing.
        /// </summary>
        public static ImageSource LoadIcon(string iconName) {
            try {
                BitmapImage bitmap = new BitmapImage(new Uri($"pack://application:,,,/BrineRex;component/Resources/{iconName}"));
                bitmap.Freeze();
                return bitmap;
            }
            catch {
                return null;
            }
        }

        protected readonly IBuildTool m_tool;
        protected BuildItemVM m_parent;
        private Dictionary<ErrorStageKind, int> m_errorCounts;
        private readonly ObservableCollection<BuildItemVM> m_children;
        protected string m_selectedConfiguration;
        private BuildStatus m_buildStatus = BuildStatus.None;
        private bool m_highlightFindings = false;
        private bool m_isExpanded;
        protected DateTime m_originalSourceTimestamp;
        private bool m_isSelected;
        private bool m_hasMixedConfigurations;
        /// <summary>
        /// Each workspace check runs at most once per node, on first read, because the Lazy caches
        /// its result.
        /// </summary>
        private readonly Lazy<bool> m_isInGitWorkspace;
        private readonly Lazy<bool> m_isInTfsWorkspace;

        protected bool IsInGitWorkspace => m_isInGitWorkspace.Value;
        public bool IsInTfsWorkspace => m_isInTfsWorkspace.Value;
        public bool InstallAfterBuild => m_tool.Settings.InstallAfterBuild;

        protected BuildItemVM(BuildControlUnit unit, IBuildTool tool) {
            m_unit = unit;
            m_tool = tool;
            m_isInGitWorkspace = new Lazy<bool>(() => GitUtils.IsGitRepository(m_unit));
            m_isInTfsWorkspace = new Lazy<bool>(() => TfsUtils.IsTfsWorkspace(m_unit));
            // The file's write time at construction is the baseline that IsUpToDate compares
            // against.
            m_originalSourceTimestamp = File.GetLastWriteTimeUtc(unit.FileName);

            DisplayName = unit.Name;
            m_children = new ObservableCollection<BuildItemVM>();
        }

        /// <summary>
        /// Leaves return at once and keep whatever Configurations was assigned to them; inner nodes
        /// first recurse so children are current, then keep only configurations every configured
        /// child offers.
        /// </summary>
        protected void CalculateAvailableConfigurations() {
            try {
                if (Children == null || Children.Count == 0)
                    return;

                foreach (var i in Children)
                    i.CalculateAvailableConfigurations();
                
                var childrenConfigurations = Children.Where(y => y.HasConfigurations).SelectMany(x => x.Configurations).Distinct();
                var childrenWithConfigurations = Children.Where(y => y.HasConfigurations).ToList();
                // Children without configurations are ignored, not treated as blockers. Example: A
                // has Debug and Release, B has Release, C has none; candidates are Debug and
                // Release, Debug fails on B, so the result is Release. If no child has
                // configurations the result is an empty list. On an exception the message box
                // reports it and Configurations keeps its previous value.
                Configurations = childrenConfigurations.Select(cfg => new { Config = cfg, Children = childrenWithConfigurations }).Where(x => x.Children.TrueForAll(child => child.HasConfiguration(x.Config))).Select(v => v.Config).ToList();
            }
            catch (Exception e) {
                MessageBox.Show("Failed to calculate available configurations:" + Environment.NewLine + e.Message);
            }
        }

        /// <summary>
        /// Derives this node's selection from its children without touching them; leaves return
        /// unchanged.
        /// </summary>
        protected void CalculateSelectedConfiguration() {
            if (Children == null || Children.Count == 0)
                return;

            var selectedConfigurations = Children.Select(x => x.SelectedConfiguration).Distinct().ToList();
            // Mixed if children hold more than one distinct value or any child is itself mixed.
            // Example: Debug, Debug, Release gives two distinct values, so mixed; a null child
            // selection next to Debug also counts as a second value.
            HasMixedConfigurations = selectedConfigurations.Count > 1 || Children.Any(c => c.HasMixedConfigurations);
            if (HasMixedConfigurations) {
                // A mixed node shows no single selection, so the field is null.
                m_selectedConfiguration = null;
            }
            else {
                m_selectedConfiguration = selectedConfigurations.FirstOrDefault();
            }
            OnPropertyChanged(() => SelectedConfiguration);
        }

        private bool HasConfiguration(string config) {
            if (!HasConfigurations)
                return false;

            // List.Contains uses default string equality, so case matters: Debug does not match
            // debug.
            return Configurations.Contains(config);   // exact match
        }

        public List<string> Configurations {
            get;
            set;
        }

        public bool HasConfigurations {
            get => Configurations != null && Configurations.Count > 0;
        }

        public bool IsConfigurationVisible {
            get => Configurations != null && Configurations.Count > 0;
        }

        public string SelectedConfiguration {
            get {
                return m_selectedConfiguration;
            }
            // Setting a value equal to the current one does nothing, so no events fire.
            set {
                if (m_selectedConfiguration == value)
                    return;

                // Descendants are updated before ancestors recompute, so each ancestor sees
                // children that already hold the new value.
                SetConfigurationRecursively(value);
                RecalculateParentsConfiguration();
            }
        }

        /// <summary>
        /// Runs post-order: own field first, then every child, then this node recomputes from its
        /// children and raises notifications, so SelectedConfigurationChanged fires on children
        /// before their parent.
        /// </summary>
        private void SetConfigurationRecursively(string newConfiguration) {
            m_selectedConfiguration = newConfiguration;
            foreach (var child in Children) {
                child.SetConfigurationRecursively(newConfiguration);
            }

            // Recomputing here clears HasMixedConfigurations left over from an earlier mixed
            // state, since all children now agree.
            CalculateSelectedConfiguration();
            OnPropertyChanged(() => SelectedConfiguration);
            OnSelectedConfigurationChanged();
        }

        /// <summary>
        /// Walks nearest ancestor first, so each ancestor recomputes from a parent-level state that
        /// is already up to date.
        /// </summary>
        private void RecalculateParentsConfiguration() {
            for (var p = Parent; p != null; p = p.Parent) {
                p.CalculateSelectedConfiguration();
            }
        }

        public bool HasMixedConfigurations {
            get {
                return m_hasMixedConfigurations;
            }
            private set {
                if (value.Equals(m_hasMixedConfigurations)) return;
                m_hasMixedConfigurations = value;
                OnPropertyChanged("HasMixedConfigurations");
            }
        }

        /// <summary>
        /// Drops this unit's saved choice, keyed by its local path, from the shared settings.
        /// </summary>
        protected void ClearSavedSelectedConfiguration() {
            if (AutoBuildSettings.Settings.ProjectsConfigurations.ContainsKey(m_unit.LocalPath)) {
                AutoBuildSettings.Settings.ProjectsConfigurations.Remove(m_unit.LocalPath);
            }
        }

        public BuildStatus BuildStatus {
            get {
                return m_buildStatus;
            }
            // Equal values return early, which also stops the upward recursion once an ancestor's
            // status no longer changes.
            set {
                if (m_buildStatus == value)
                    return;

                m_buildStatus = value;
                // The parent takes the maximum of its children's statuses and assigns it through
                // this same setter, so the change climbs until an ancestor's value is unchanged.
                if (Parent != null)
                    Parent.UpdateBuildStatusFromChildren();

                OnPropertyChanged("BuildStatus");
            }
        }

        public bool LoadedCorrectly => m_unit.LoadedCorrectly;

        public string Description {
            get;
            protected set;
        }

        /// <summary>
        /// False as soon as this node or any descendant has a changed file; All stops at the first
        /// stale child.
        /// </summary>
        public bool IsUpToDateRecursively() {
            if (!IsUpToDate())
                return false;

            return Children.All(child => child.IsUpToDateRecursively());
        }

        /// <summary>
        /// Exact equality, so any change of write time, earlier or later, counts as out of date.
        /// </summary>
        protected bool IsUpToDate() {
            return File.GetLastWriteTimeUtc(m_unit.FileName) == m_originalSourceTimestamp;
        }

        public string DisplayName {
            get;
            protected set;
        }

        public bool HighlightFindings {
            get {
                return m_highlightFindings;
            }
            set {
                if (m_highlightFindings == value) return;
                m_highlightFindings = value;
                OnPropertyChanged("HighlightFindings");
            }
        }

        public IReadOnlyCollection<BuildItemVM> Children => m_children;

        public int Index {
            get; internal set;
        }

        /// <summary>
        /// The pattern is not anchored, so core matches MyCoreLib anywhere in the name, ignoring
        /// case.
        /// </summary>
        public void DoSearch(string searchText) {
            Regex regex = new Regex(WildcardToRegex(searchText), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
            // Pre-order traversal matters: a non-matching parent is collapsed when visited, then a
            // matching child later reopens it through ExpandToRoot.
            foreach (BuildItemVM item in DepthFirst()) {
                if (regex.IsMatch(item.DisplayName)) {
                    item.HighlightFindings = true;
                    item.IsExpanded = true;
                    item.ExpandToRoot();
                } else {
                    item.HighlightFindings = false;
                    // The node without a parent is never collapsed, so the tree's top stays open.
                    if (item.Parent != null) {
                        item.IsExpanded = false;
                    }
                }
            }
        }

        public abstract int TotalChildrenCount {
            get;
        }

        /// <summary>
        /// Escapes every regex metacharacter, then turns the escaped wildcards back into regex.
        /// Example: Core*.Test? becomes Core\*\.Test\? and then Core.*\.Test. so the dot stays
        /// literal.
        /// </summary>
        public static string WildcardToRegex(string pattern) {
            return Regex.Escape(pattern).
            Replace("\\*", ".*").
            Replace("\\?", ".");
        }

        /// <summary>
        /// Resets expand and highlight state for this node and every descendant, undoing DoSearch.
        /// </summary>
        public void CollapseAll() {
            HighlightFindings = false;
            foreach (var item in DepthFirst()) {
                item.IsExpanded = false;
                item.HighlightFindings = false;
            }
        }

        public bool IsSelected {
            get {
                return m_isSelected;
            }
            set {
                if (value.Equals(m_isSelected)) return;
                m_isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsExpanded {
            get {
                return m_isExpanded;
            }
            set {
                if (value.Equals(m_isExpanded)) return;
                m_isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// Assigned only by UpdateErrorCounts, which replaces the whole dictionary rather than
        /// editing it.
        /// </summary>
        public Dictionary<ErrorStageKind, int> ErrorCounts => m_errorCounts;

        /// <summary>
        /// Sums over every stage for one kind. Example: two stages with 2 and 1 errors give
        /// ErrorCount 3.
        /// </summary>
        public int ErrorCount => ErrorCounts.Where(ec => ec.Key.Kind == ErrorEntryKind.Error).Sum(x => x.Value);
        public int WarnCount => ErrorCounts.Where(ec => ec.Key.Kind == ErrorEntryKind.Warning).Sum(x => x.Value);
        public virtual bool HasErrors => ErrorCount > 0 || WarnCount > 0;
        public virtual IEnumerable<ErrorEntry> ErrorsLocal => Enumerable.Empty<ErrorEntry>();
        /// <summary>
        /// Gathers this node's and all descendants' own entries, skipping nodes whose ErrorsLocal
        /// is null, and sorts them with BySeverity from ErrorStats.
        /// </summary>
        public IEnumerable<ErrorEntry> Errors => DepthFirst().Where(x => x.ErrorsLocal != null).SelectMany(c => c.ErrorsLocal).OrderBy(BySeverity);
        public virtual bool ShowTopErrors => false;
        /// <summary>
        /// Empty unless a derived class turns on ShowTopErrors; otherwise up to eight warnings from
        /// the unit's statistics, most severe first.
        /// </summary>
        public IEnumerable<ErrorEntry> TopErrors {
            get {
                if (!ShowTopErrors)
                    return Enumerable.Empty<ErrorEntry>();

                // A derived class that enables ShowTopErrors must wrap a ComponentFile unit, or
                // this cast throws.
                var stats = ((ComponentFile)m_unit).ErrorStatistics;
                return stats?.GetWarnings().OrderBy(BySeverity).Take(8) ?? Enumerable.Empty<ErrorEntry>();
            }
        }

        /// <summary>
        /// Appends to the existing children and links each back to this node; each child's
        /// ErrorCounts must already be computed because UpdateErrorCounts reads them.
        /// </summary>
        protected void SetChildren(IEnumerable<BuildItemVM> children) {
            foreach (var child in children) {
                m_children.Add(child);
                child.m_parent = this;
            }

            UpdateErrorCounts();
            UpdateBuildStatusFromChildren();
        }

        public string LoadErrorMessage => m_unit.ErrorReason;
        public bool HasLoadError => !string.IsNullOrEmpty(LoadErrorMessage);

        /// <summary>
        /// Inner nodes add up their children's counts per stage and kind; leaves group their own
        /// entries. The result then climbs to every ancestor before this node raises its
        /// notifications.
        /// </summary>
        protected internal void UpdateErrorCounts() {
            Dictionary<ErrorStageKind, int> newErrorCounts = new Dictionary<ErrorStageKind, int>();

            // TryGetValue leaves the count at zero for a new key, so the first add just stores the
            // count.
            void AddCount(ErrorStageKind key, int count) {
                int existingCount = 0;
                newErrorCounts.TryGetValue(key, out existingCount);
                existingCount += count;
                newErrorCounts[key] = existingCount;
            }

            // Example: child A has stage S errors 2, child B has stage S errors 1 and stage T
            // warnings 3; the parent gets S errors 3 and T warnings 3.
            if (Children.Any()) {
                foreach(var c in Children) {
                    foreach (var ec in c.ErrorCounts) {
                        AddCount(ec.Key, ec.Value);
                    }
                }
            } else {
                if (Errors != null) {
                    // For a leaf, Errors is just its own ErrorsLocal, sorted; grouping turns it
                    // into one count per stage and kind pair.
                    var errorsByStage = Errors.GroupBy(e => new ErrorStageKind(e.Stage, e.Kind));
                    foreach (var g in errorsByStage) {
                        AddCount(g.Key, g.Count());
                    }
                }
            }

            m_errorCounts = newErrorCounts;

            Parent?.UpdateErrorCounts();
            OnPropertyChanged("Errors");
            OnPropertyChanged("HasErrors");
            OnPropertyChanged("ErrorCount");
            OnPropertyChanged("WarnCount");
            OnPropertyChanged("ErrorCounts");
            OnPropertyChanged("ShowTopErrors");
            OnPropertyChanged("TopErrors");
        }

        public bool HasSolutionFile => !string.IsNullOrEmpty(SolutionFile);
        public virtual ImageSource Icon => null;

        public string BuildAbcFile => m_unit.FileName;

        /// <summary>
        /// Must run on the UI thread; opens the unit's file in the Visual Studio editor through the
        /// DTE automation object.
        /// </summary>
        private void OpenBuildAbcFile() {
            ThreadHelper.ThrowIfNotOnUIThread("OpenBuildAbcFile");

            DTE dte = m_tool.GetVsService<SDTE, DTE>();
            if (dte == null) {
                MessageBox.Show("Can't open file because the visual studio DTE automation object couldn't be found", "Failed to open file", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            dte.ItemOperations.OpenFile(m_unit.FileName);
        }

        public virtual string SolutionFile => null;

        protected virtual bool PrepareSolution() {
            return true;
        }


        /// <summary>
        /// Reports false when no solution is open; otherwise compares full paths without regard to
        /// case, so relative and differently cased paths to the same file match.
        /// </summary>
        protected bool IsSolutionOpen() {
            ThreadHelper.ThrowIfNotOnUIThread("IsSolutionOpen");

            DTE dte = m_tool.GetVsService<SDTE, DTE>();

            if (string.IsNullOrWhiteSpace(dte.Solution?.FullName)) {
                return false; // no solution open
            }

            // Normalize paths for comparison
            string currentSolution = Path.GetFullPath(dte.Solution.FullName);
            string solutionFile = Path.GetFullPath(SolutionFile);

            return string.Equals(currentSolution, solutionFile, StringComparison.OrdinalIgnoreCase);
        }



        /// <summary>
        /// Switches to the UI thread first because OpenSolution throws when called from any other
        /// thread.
        /// </summary>
        protected async Task OpenSolutionOnMainThread(bool skipIfAlreadyOpen = false) {
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            OpenSolution(skipIfAlreadyOpen);
        }

        /// <summary>
        /// Steps: let the derived class prepare, check the file exists, get the solution service,
        /// optionally skip an already-open solution, open silently, then activate a solution
        /// configuration whose name equals SelectedConfiguration.
        /// </summary>
        protected void OpenSolution(bool skipIfAlreadyOpen= false) {
            ThreadHelper.ThrowIfNotOnUIThread("OpenSolution");

            if (!PrepareSolution()) {
                MessageBox.Show("Unable to prepare the solution.");
                return;
            }

            if (!File.Exists(SolutionFile)) {
                MessageBox.Show($"The solution file for this item couldn't be found:\n{SolutionFile}", "Failed to open solution", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            var solution = m_tool.GetVsService<SVsSolution, IVsSolution>();
            if (solution == null)
                return;

            // The skip check runs after the existence check, so a missing file is still reported
            // even when skipping is requested.
            if (skipIfAlreadyOpen && IsSolutionOpen())
                return;


            solution.OpenSolutionFile((uint)__VSSLNOPENOPTIONS.SLNOPENOPT_Silent, SolutionFile);
            DTE dte = m_tool.GetVsService<SDTE, DTE>();

            var configs = dte.Solution.SolutionBuild.SolutionConfigurations.
                Cast<SolutionConfiguration2>().Where(cfg => cfg.Name == SelectedConfiguration).ToArray();

            // Prefers the Any CPU platform among configurations of that name. Example: Release
            // with x64 and Release with Any CPU gives the Any CPU one; with only x64 the first
            // match is used.
            var found = configs.FirstOrDefault(cfg => cfg.PlatformName == "Any CPU");
            if (found == null) {
                found = configs.FirstOrDefault();
            }

            // With no configuration of that name, for instance when the selection is mixed and
            // therefore null, the solution stays open with its current configuration.
            if (found == null)
                return;
            found.Activate();
        }

        private void OpenInExplorer() {
            try {
                string folder = Path.GetDirectoryName(BuildAbcFile);
                // Passing a folder path to Process.Start lets the shell open it in Explorer; any
                // failure goes to the message box below.
                System.Diagnostics.Process.Start(folder);
            }
            catch (Exception e) {
                MessageBox.Show(
                    $"Failed to launch windows explorer for the location [{Path.GetDirectoryName(BuildAbcFile)}]\n" + e.Message,
                    "Failed to open location", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Leaves keep their own status; inner nodes assign the largest child status through the
        /// property, which continues the climb upward.
        /// </summary>
        protected void UpdateBuildStatusFromChildren() {
            if (Children.Any())
                BuildStatus = Children.Max(c => c.BuildStatus);
        }

        /// <summary>
        /// Copies the shared binding folder beside the tool's root file into the per-user SonarLint
        /// bindings folder under AppData, once for each node in this subtree that has a solution.
        /// </summary>
        private void BindSonar() {
            try {
                string localBindingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"SonarLint for Visual Studio", "Bindings");
                string sonarBindingsPath = Path.Combine(Path.GetDirectoryName(m_tool.Settings.RootFile), ".sonarlint", "sonar-bindings");
                BindSonarImplementation(this, localBindingsPath, sonarBindingsPath);
            }
            catch (Exception e) {
                MessageBox.Show(
                   $"Failed to bind to sonar for  [{Path.GetDirectoryName(SolutionFile)}]\n" + e.Message,
                   "Failed to gind sonar", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Enables the bind command only when the source binding folder exists.
        /// </summary>
        private bool CanBindSonar() {
            string sonarBindingsPath = Path.Combine(Path.GetDirectoryName(m_tool.Settings.RootFile), ".sonarlint", "sonar-bindings");
            return Directory.Exists(sonarBindingsPath);
        }

        private static void BindSonarImplementation(BuildItemVM node, string bindingsPath, string sonarBindingsPath) {
            if (node.SolutionFile != null) { // If the current build item has a solution file.
                // The target subfolder is named after the solution file without its extension.
                // Example: Foo.sln goes to Bindings\Foo.
                string targetDir = Path.Combine(bindingsPath, Path.GetFileNameWithoutExtension(node.SolutionFile));
                Directory.CreateDirectory(targetDir);
                CopyDirectory(sonarBindingsPath, targetDir, true);
            }

            foreach (var child in node.Children) { // Recurse into each child.
                BindSonarImplementation(child, bindingsPath, sonarBindingsPath);
            }
        }

         /// <summary>
         /// Throws when the source is missing, overwrites existing files, and recurses into
         /// subfolders only when recursive is true.
         /// </summary>
         private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive) {
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists) {
                throw new DirectoryNotFoundException($"Source directory not found: {dir.FullName}");
            }

            // Subfolders are listed before the destination is created, so a destination nested
            // inside the source is not copied into itself.
            DirectoryInfo[] subDirs = dir.GetDirectories();
            Directory.CreateDirectory(destinationDir);

            foreach (FileInfo file in dir.GetFiles()) {
                string targetPath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetPath, true);
            }

            if (recursive) {
                foreach (DirectoryInfo subDir in subDirs) {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }



        /// <summary>
        /// Each getter builds a new command object on every read.
        /// </summary>
        public RelayCommand OpenBuildAbcFileCommand => new RelayCommand(OpenBuildAbcFile);
        public RelayCommand OpenSolutionCommand => new RelayCommand(() => OpenSolution(), () => HasSolutionFile);
        public RelayCommand OpenInExplorerCommand => new RelayCommand(OpenInExplorer);
        public RelayCommand BindSonarCommand => new RelayCommand(BindSonar, CanBindSonar);
        /// <summary>
        /// The string parameter is parsed case-insensitively into ProcessCommands; the command is
        /// enabled only when it parses to something other than None and the tool can start a build.
        /// </summary>
        public RelayCommand<string> BuildCommand => new RelayCommand<string>(s => m_tool.BeginBuild(this, ParseProcessCommandString(s)), s => ParseProcessCommandString(s) != ProcessCommands.None && m_tool.CanBeginBuild);
        public RelayCommand<string> BuildToEndCommand => new RelayCommand<string>(s => m_tool.BeginBuildToEnd(this, ParseProcessCommandString(s)), s => ParseProcessCommandString(s) != ProcessCommands.None && m_tool.CanBeginBuild);
        public RelayCommand CopyWarningStatsCommand => new RelayCommand(CopyWarningStatsToClipboard);

        public RelayCommand ShowBuildWarningsCommand => new RelayCommand(ShowBuildWarnings);

        /// <summary>
        /// Expands the path to every ComponentVM in the subtree whose HasErrors is true, which by
        /// default includes warnings.
        /// </summary>
        protected virtual void ShowBuildWarnings() {
            foreach (var item in DepthFirst()) {
                if (item is ComponentVM component && component.HasErrors) {
                    component.ExpandToRoot();
                }
            }
        }

        public RelayCommand ShowInTfsCommand => new RelayCommand(ShowInTfs, () => IsInTfsWorkspace);

        /// <summary>
        /// Must run on the UI thread; both a false result and an exception end in the same failure
        /// message.
        /// </summary>
        private void ShowInTfs() {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowInTfs));

            string errorMessage = null;

            try {
                bool success = TfsUtils.ShowInExplorer(m_tool.Package.GetDTE(), m_unit);
                if (!success)
                    errorMessage = "Item could not be shown";
            }
            catch (Exception ex) {
                errorMessage = $"{ex.GetType().Name}: {ex.Message}";
            }

            if (errorMessage is not null) {
                MessageBox.Show(
                    $"Failed to navigate to the item in the source control explorer.\n\n{errorMessage}",
                    "Show in TFS Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Lazy pre-order walk: this node first, then each child's subtree in list order.
        /// </summary>
        public IEnumerable<BuildItemVM> DepthFirst() {
            yield return this;

            foreach (var child in Children) {
                foreach (var item in child.DepthFirst()) {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Unknown, empty or null text yields None, which disables the build commands.
        /// </summary>
        private ProcessCommands ParseProcessCommandString(string value) {
            if (Enum.TryParse(value, ignoreCase: true, out ProcessCommands command))
                return command;
            return ProcessCommands.None;
        }

        /// <summary>
        /// Only leaves reset, and only from Ok to None; other statuses stay, and parents recompute
        /// through the BuildStatus setter.
        /// </summary>
        public void ClearCompletedFlagRecursively() {
            if (Children.Any()) {
                foreach (var c in Children) {
                    c.ClearCompletedFlagRecursively();
                }
            }
            else {
                if (BuildStatus == BuildStatus.Ok) {
                    BuildStatus = BuildStatus.None;
                }
            }
        }

        public BuildItemVM Parent => m_parent;


        /// <summary>
        /// Base version only collects from children; a node contributes itself only when an
        /// override does so.
        /// </summary>
        public virtual IEnumerable<ComponentVM> GetComponents() {
            return Children.SelectMany(c => c.GetComponents());
        }

        public virtual string TypeString => GetType().Name;

        public RelayCommand ReloadRootFileCommand => new RelayCommand(() => m_tool.ReloadRootFileAsync().Watch(), () => IsRoot);
        /// <summary>
        /// True only when the unit is a RootFile that reports it can build an installation kit.
        /// </summary>
        public bool EnableInstallerBuilder {
            get {
                RootFile rootFile = m_unit as RootFile;
                return rootFile?.CanBuildInstallationKit() ?? false;
            }
        }

        /// <summary>
        /// Exact type check, so a class derived from RootVM would not count as root.
        /// </summary>
        public bool IsRoot => GetType() == typeof(RootVM);

        /// <summary>
        /// Searches this subtree for the node holding child in its list; null if child is not
        /// found. Example: asking the root about a grandchild returns the grandchild's parent.
        /// </summary>
        public virtual BuildItemVM FindParent(BuildItemVM child) {
            if (child == this)
                return Parent;

            if (Children.Any(c => c == child))
                return this;

            foreach (var c in Children) {
                var result = c.FindParent(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Starts with this node itself, so the node and all its ancestors end up expanded.
        /// </summary>
        public void ExpandToRoot() {
            for (var parent = this; parent != null; parent = parent.Parent) {
                parent.IsExpanded = true;
            }
        }

        /// <summary>
        /// The first flag stays true until some component reports it exported, so the first
        /// component that actually writes gets true and the rest get false.
        /// </summary>
        public string GetAllWarningsAsCsvRecursively() {
            StringWriter sw = new StringWriter();
            bool first = true;
            foreach (ComponentVM item in DepthFirst().OfType<ComponentVM>()) {
                bool exported = item.ExportWarningStatsCsv(sw, first);
                if (exported) {
                    first = false;
                }
            }
            return sw.ToString();
        }

        private void CopyWarningStatsToClipboard() {
            try {
                string csv = GetAllWarningsAsCsvRecursively();
                // Empty output means no component exported anything, so the user is told how to
                // produce statistics.
                if (csv.Length == 0) {
                    MessageBox.Show(
                        "There was no warning statistics available. Make sure you have statistics generation enabled and that you have (re)built the relevant components"
                        , "No stats available", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                Clipboard.SetText(csv, TextDataFormat.CommaSeparatedValue);
                Clipboard.SetText(csv, TextDataFormat.Text);
                MessageBox.Show("Warning stats successfully copied to clipboard");
            }
            catch (Exception e) {
                MessageBox.Show($"Failed to copy statistics: {e.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Raised once per node in the subtree when a configuration is pushed down.
        /// </summary>
        protected virtual void OnSelectedConfigurationChanged() {
            SelectedConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// InstallAfterBuild reads settings directly with no change notification, so it is
        /// re-announced each time the menu opens to show the current value.
        /// </summary>
        public virtual void OnContextMenuOpening() {
            OnPropertyChanged(nameof(InstallAfterBuild));
        }

        /// <summary>
        /// Returns a value only when every saved project configuration is the same. Example:
        /// Release and Release gives Release; Debug and Release, none saved, or no saved map gives
        /// null.
        /// </summary>
        protected string GetPossibleConfiguration() {
            // Attempt to find a configuration that can be used across all builds (used when it is ambiguous what configuration to use to start build)
            var configs = AutoBuildSettings.Settings.ProjectsConfigurations?.Values?.Distinct();
            if (configs?.Count() == 1)
                return configs.FirstOrDefault();
            return null;
        }
    }
}
