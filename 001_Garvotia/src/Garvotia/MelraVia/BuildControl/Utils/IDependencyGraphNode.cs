using System.Collections.Generic;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// A node in the project dependency graph that holds the longest dependency path lengths in
    /// both directions.
    /// </summary>
    /// <summary>
    /// A node in the project dependency graph that holds the longest dependency path lengths in
    /// both directions.
    /// </summary>
    public interface IDependencyGraphNode
    {
        IEnumerable<IDependencyGraphNode> ThisDependsOn { get; }
        int ThisDependsOnMaxPathLength { get; set; }
        int DependingOnThisMaxPathLength { get; set; }
    }
}
