/*
 * Represents one installer directory that holds child directories and components, and writes
 * itself out as a nested WiX Directory element. A wildcard id is replaced at construction by a
 * generated unique id. A shared static comparer matches directories by Target and by DirectoryName
 * ignoring case, for use by sets and lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl.Installer
{
    [DebuggerDisplay("[{Id}] {DirectoryName}")]
    internal class KitDirectory
    {
        public List<KitDirectory> Children { get; } = new List<KitDirectory>();
        public List<KitComponent> Components { get; } = new List<KitComponent>();

        public KitDirectory(string id, string directoryName)
        {
            // Example: an id of * becomes dir_ followed by 32 hex digits without dashes, as the N
            // format gives; any other id is kept as given.
            Id = id == "*" ? $"dir_{Guid.NewGuid():N}" : id;
            DirectoryName = directoryName;
        }

        public BuildTarget Target { get; }
        public string DirectoryName { get; }
        public string Id { get; }

        /// <summary>
        /// Writes depth first: the children are added inside this element before it is appended to
        /// root, so the output nests the same way as Children.
        /// </summary>
        public void WriteNode(XNamespace ns, XElement root)
        {
            var x = new XElement(ns + "Directory", new XAttribute("Id", Id));
            // A null, empty or whitespace name leaves out the Name attribute.
            if (!string.IsNullOrWhiteSpace(DirectoryName))
                x.Add(new XAttribute("Name", DirectoryName));
            foreach (var child in Children)
                child.WriteNode(ns, x);
            root.Add(x);
        }

        public static readonly IEqualityComparer<KitDirectory> TargetDirectoryNameEqualityComparer = new TargetDirectoryNameEqualityComparerImpl();

        private sealed class TargetDirectoryNameEqualityComparerImpl : IEqualityComparer<KitDirectory>
        {
            public bool Equals(KitDirectory x, KitDirectory y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (ReferenceEquals(x, null))
                {
                    return false;
                }
                if (ReferenceEquals(y, null))
                {
                    return false;
                }
                // An instance of a subclass never equals a base-class instance, even with matching
                // fields.
                if (x.GetType() != y.GetType())
                {
                    return false;
                }
                return x.Target == y.Target && string.Equals(x.DirectoryName, y.DirectoryName, StringComparison.InvariantCultureIgnoreCase);
            }

            public int GetHashCode(KitDirectory obj)
            {
                unchecked
                {
                    // Uses the same case-insensitive string comparer as Equals, so directories
                    // that compare equal also hash alike; the Target value is scaled and XORed
                    // with the name hash, and a null name adds 0.
                    return ((int)obj.Target * 397) ^ (obj.DirectoryName != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.DirectoryName) : 0);
                }
            }
        }
    }
}
