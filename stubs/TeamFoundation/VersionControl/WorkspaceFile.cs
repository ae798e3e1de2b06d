// Part of the TFS client stand-in (no counterpart in Microsoft.TeamFoundation.VersionControl.Client): the
// workspace's mapping file ".tfworkspace", kept where the TFS client keeps its local workspace data. One entry a
// line, a keyword and a value:
//   server <server address>
//   path <server path the folder maps>, e.g. $/Product/Main
//   item <path of a version-controlled file, relative to the folder, with '/'>
//   add|edit|delete <relative path of an item with that pending change>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    internal class WorkspaceFile
    {
        internal const string Name = ".tfworkspace";

        internal Uri ServerUri;
        internal string ServerPath;
        internal SortedSet<string> Items = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        internal SortedDictionary<string, ChangeType> Changes = new SortedDictionary<string, ChangeType>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The full path with '/' between folders; the library may pass '\'.
        /// </summary>
        internal static string GetFullPath(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/')).Replace('\\', '/');
        }

        /// <summary>
        /// The path relative to the workspace folder, with '/'; "" for the folder itself, null outside it.
        /// </summary>
        internal static string GetItem(string folder, string path)
        {
            string full = GetFullPath(path) + "/";
            string root = folder.TrimEnd('/') + "/";
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length).TrimEnd('/') : null;
        }

        /// <summary>
        /// Whether the item is in the workspace: mapped and not pending delete, or pending add.
        /// </summary>
        internal bool Contains(string item)
        {
            return Changes.TryGetValue(item, out ChangeType change) ? change != ChangeType.Delete : Items.Contains(item);
        }

        internal static WorkspaceFile Read(string folder)
        {
            var file = new WorkspaceFile();
            foreach (string line in File.ReadAllLines(Path.Combine(folder, Name)))
            {
                int space = line.IndexOf(' ');
                string key = line.Substring(0, space);
                string value = line.Substring(space + 1);
                if (key == "server")
                    file.ServerUri = new Uri(value);
                else if (key == "path")
                    file.ServerPath = value;
                else if (key == "item")
                    file.Items.Add(value);
                else
                    file.Changes.Add(value, (ChangeType)Enum.Parse(typeof(ChangeType), key, true));
            }
            return file;
        }

        internal void Write(string folder)
        {
            var lines = new[] { "server " + ServerUri.AbsoluteUri, "path " + ServerPath }
                .Concat(Items.Select(i => "item " + i))
                .Concat(Changes.Select(c => c.Value.ToString().ToLowerInvariant() + " " + c.Key));
            File.WriteAllLines(Path.Combine(folder, Name), lines);
        }
    }
}
