using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Build.Evaluation;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    public interface IDependencyGraphNode
    {
        /// <summary>
        /// Max path lengths are stored on each node, so they must be recomputed when edges change.
        /// </summary>
        IEnumerable<IDependencyGraphNode> ThisDependsOn { get; }
        int ThisDependsOnMaxPathLength { get; set; }
        int DependingOnThisMaxPathLength { get; set; }
    }
}
