using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    public static class DependencyGraphUtils
    {
        /// <summary>
        /// Computes for each node of the set the length (in edges) of the longest path along
        /// ThisDependsOn (ThisDependsOnMaxPathLength) and against it (DependingOnThisMaxPathLength),
        /// counting only nodes of the set. An edge that closes a cycle is not followed.
        /// </summary>
        public static void CalcPathLengths(IEnumerable<IDependencyGraphNode> nodes)
        {
            var set = new HashSet<IDependencyGraphNode>(nodes);
            var dependsOn = set.ToDictionary(n => n, n => n.ThisDependsOn.Where(set.Contains).Distinct().ToList());
            var dependingOn = set.ToDictionary(n => n, n => new List<IDependencyGraphNode>());
            foreach (var node in set)
                foreach (var dep in dependsOn[node])
                    dependingOn[dep].Add(node);

            var along = new Dictionary<IDependencyGraphNode, int>();
            var against = new Dictionary<IDependencyGraphNode, int>();
            foreach (var node in set)
            {
                node.ThisDependsOnMaxPathLength = LongestPath(node, dependsOn, along, new HashSet<IDependencyGraphNode>());
                node.DependingOnThisMaxPathLength = LongestPath(node, dependingOn, against, new HashSet<IDependencyGraphNode>());
            }
        }

        static int LongestPath(IDependencyGraphNode node, Dictionary<IDependencyGraphNode, List<IDependencyGraphNode>> edges,
            Dictionary<IDependencyGraphNode, int> known, HashSet<IDependencyGraphNode> onPath)
        {
            int length;
            if (known.TryGetValue(node, out length))
                return length;

            onPath.Add(node);
            length = 0;
            foreach (var next in edges[node].Where(n => !onPath.Contains(n)))
                length = Math.Max(length, LongestPath(next, edges, known, onPath) + 1);
            onPath.Remove(node);
            known[node] = length;
            return length;
        }
    }
}
