using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension {
    /// <summary>
    /// A component in the tree: a leaf that builds its own solution.
    /// </summary>
    class ComponentVM : BuildItemVM {
        private static readonly Lazy<ImageSource> s_icon = new Lazy<ImageSource>(() => LoadIcon("icnComponent.png"));

        /// <summary>
        /// Components made since the last reset; the root file loader resets it before each load.
        /// </summary>
        public static int Count;

        public ComponentVM(ComponentFile component, IBuildTool tool) : base(component, tool) {
            Count++;
            ComponentFile = component;
            Index = component.IndexInBuild;
            Description = component.Description;
            Configurations = component.Configurations;

            // The saved selection wins while the solution still has it; otherwise Release (the
            // library's default) or the solution's first configuration.
            AutoBuildSettings.Settings.ProjectsConfigurations.TryGetValue(component.LocalPath, out string saved);
            if (saved != null && HasConfigurations && !Configurations.Contains(saved)) {
                ClearSavedSelectedConfiguration();
                saved = null;
            }
            m_selectedConfiguration = saved ?? (!HasConfigurations || Configurations.Contains("Release") ? "Release" : Configurations[0]);
            UpdateErrorCounts();
        }

        public ComponentFile ComponentFile { get; }

        public override int TotalChildrenCount => 0;

        public override string SolutionFile => ComponentFile.SolutionFile;

        public override IEnumerable<ErrorEntry> ErrorsLocal => ComponentFile.ErrorStatistics?.GetWarnings() ?? Enumerable.Empty<ErrorEntry>();

        public override bool ShowTopErrors => ComponentFile.ErrorStatistics?.Count > 0;

        public override ImageSource Icon => s_icon.Value;

        public override IEnumerable<ComponentVM> GetComponents() {
            yield return this;
        }

        /// <summary>
        /// Writes the component's warning statistics as csv; false when it has none.
        /// </summary>
        public bool ExportWarningStatsCsv(TextWriter writer, bool includeHeader) {
            var stats = ComponentFile.ErrorStatistics;
            if (stats == null || stats.Count == 0)
                return false;

            stats.ExportEntries(writer, includeHeader);
            return true;
        }

        /// <summary>
        /// Opens the component's solution after a failed build, unless it is already open.
        /// </summary>
        internal Task OpenSolutionAfterFailure() {
            return OpenSolutionOnMainThread(skipIfAlreadyOpen: true);
        }

        protected override void OnSelectedConfigurationChanged() {
            if (SelectedConfiguration == null)
                ClearSavedSelectedConfiguration();
            else
                AutoBuildSettings.Settings.ProjectsConfigurations[m_unit.LocalPath] = SelectedConfiguration;
            base.OnSelectedConfigurationChanged();
        }
    }
}
