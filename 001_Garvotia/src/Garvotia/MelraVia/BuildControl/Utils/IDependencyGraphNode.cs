using System.Collections.Generic;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// A node in the project dependency graph that holds the longest dependency path lengths in
    /// both directions.
    /// Max path lengths are stored on each node, so they must be recomputed when edges change.
    /// </summary>
    public interface IDependencyGraphNode
    {
        IEnumerable<IDependencyGraphNode> ThisDependsOn { get; }
        int ThisDependsOnMaxPathLength { get; set; }
        int DependingOnThisMaxPathLength { get; set; }
    }
}
