using System.Linq;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension {
    /// <summary>
    /// A functional subsystem in the tree, with its modules as children.
    /// </summary>
    class SubsystemVM : BuildItemVM {
        /// <summary>
        /// Subsystems made since the last reset; the root file loader resets it before each load.
        /// </summary>
        public static int Count;

        public SubsystemVM(SubsystemFile subsystem, IBuildTool tool) : base(subsystem, tool) {
            Count++;
            SubsystemFile = subsystem;
            Description = subsystem.Description;
            SetChildren(subsystem.Modules.Select(m => new ModuleVM(m, tool)).ToList());
            CalculateAvailableConfigurations();
            CalculateSelectedConfiguration();
        }

        public SubsystemFile SubsystemFile { get; }

        public override int TotalChildrenCount => Children.Sum(c => c.TotalChildrenCount + 1);
    }
}
