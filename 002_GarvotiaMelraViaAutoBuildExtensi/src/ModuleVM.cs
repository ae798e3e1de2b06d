using System.Linq;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension {
    /// <summary>
    /// A system module in the tree, with its components as children.
    /// </summary>
    class ModuleVM : BuildItemVM {
        /// <summary>
        /// Modules made since the last reset; the root file loader resets it before each load.
        /// </summary>
        public static int Count;

        public ModuleVM(ModuleFile module, IBuildTool tool) : base(module, tool) {
            Count++;
            ModuleFile = module;
            Description = module.Description;
            SetChildren(module.Components.Select(c => new ComponentVM(c, tool)).ToList());
            CalculateAvailableConfigurations();
            CalculateSelectedConfiguration();
        }

        public ModuleFile ModuleFile { get; }

        public override int TotalChildrenCount => Children.Sum(c => c.TotalChildrenCount + 1);
    }
}
