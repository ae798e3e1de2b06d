// Stand-in for Workspace of the TFS client (Microsoft.TeamFoundation.VersionControl.Client): its items and
// pending changes are kept in the workspace folder's mapping file (WorkspaceFile.cs), read and written on each call
// so that every Workspace of the folder, in this run or a later one, sees the same changes.
using System.IO;
using System.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// A local workspace. Its items are the files mapped plus pended adds, less pended deletes; an item takes
    /// one pending change at a time.
    /// </summary>
    public class Workspace
    {
        static readonly object s_lock = new object();
        readonly string m_localPath;

        internal Workspace(string localPath)
        {
            m_localPath = localPath;
        }

        /// <summary>
        /// Returns one ItemSet per spec, holding the spec's item when it is in the workspace.
        /// </summary>
        public ItemSet[] GetItems(ItemSpec[] itemSpecs, DeletedState deletedState, ItemType itemType, bool generateDownloadUrls, GetItemsOptions options)
        {
            WorkspaceFile file;
            lock (s_lock)
                file = WorkspaceFile.Read(m_localPath);
            return itemSpecs.Select(s => WorkspaceFile.GetItem(m_localPath, s.Item))
                .Select(i => new ItemSet(i != null && file.Contains(i) ? new[] { new Item() } : new Item[0])).ToArray();
        }

        /// <summary>
        /// Returns the pending change of the item at the path, or none.
        /// </summary>
        public PendingChange[] GetPendingChanges(string path)
        {
            string item = WorkspaceFile.GetItem(m_localPath, path);
            lock (s_lock)
            {
                return item != null && WorkspaceFile.Read(m_localPath).Changes.ContainsKey(item)
                    ? new[] { new PendingChange() } : new PendingChange[0];
            }
        }

        /// <summary>
        /// Drops the pending change of the item at the path; returns the number of changes undone. The local
        /// file is left as it is.
        /// </summary>
        public int Undo(string path)
        {
            string item = WorkspaceFile.GetItem(m_localPath, path);
            lock (s_lock)
            {
                var file = WorkspaceFile.Read(m_localPath);
                if (item == null || !file.Changes.Remove(item))
                    return 0;
                file.Write(m_localPath);
                return 1;
            }
        }

        /// <summary>
        /// Pends the deletion of a mapped item and deletes its local file; returns the number of items changed.
        /// </summary>
        public int PendDelete(string path)
        {
            if (Pend(path, ChangeType.Delete, true) == 0)
                return 0;
            // The local file is already gone when an undone delete is pended again.
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            return 1;
        }

        /// <summary>
        /// Pends the addition of each existing file not yet in the workspace; returns the number of items changed.
        /// Only the given files are added (recursive is not followed), and the stand-in takes no locks.
        /// </summary>
        public int PendAdd(string[] paths, bool recursive, string fileType, LockLevel lockLevel)
        {
            return paths.Sum(p => File.Exists(p) ? Pend(p, ChangeType.Add, false) : 0);
        }

        /// <summary>
        /// Pends an edit of each mapped item and makes its file writable; returns the number of items changed.
        /// The stand-in takes no locks.
        /// </summary>
        public int PendEdit(string[] paths, RecursionType recursion, string fileType, LockLevel lockLevel)
        {
            return paths.Sum(p =>
            {
                if (Pend(p, ChangeType.Edit, true) == 0)
                    return 0;
                File.SetAttributes(p, File.GetAttributes(p) & ~FileAttributes.ReadOnly);
                return 1;
            });
        }

        /// <summary>
        /// The server path the workspace folder maps, followed by the local path's place below the folder.
        /// </summary>
        public string GetServerItemForLocalItem(string localItem)
        {
            string item = WorkspaceFile.GetItem(m_localPath, localItem);
            string serverPath;
            lock (s_lock)
                serverPath = WorkspaceFile.Read(m_localPath).ServerPath;
            return item == "" ? serverPath : serverPath.TrimEnd('/') + "/" + item;
        }

        /// <summary>
        /// Records the change when the path's item has none yet and is a mapped item (or is not, for an add);
        /// returns the number of items changed.
        /// </summary>
        int Pend(string path, ChangeType change, bool mapped)
        {
            string item = WorkspaceFile.GetItem(m_localPath, path);
            lock (s_lock)
            {
                var file = WorkspaceFile.Read(m_localPath);
                if (item == null || file.Changes.ContainsKey(item) || file.Items.Contains(item) != mapped)
                    return 0;
                file.Changes.Add(item, change);
                file.Write(m_localPath);
                return 1;
            }
        }
    }
}
