/*
 * Connects a local folder to its Team Foundation version control workspace and pends adds, edits
 * and deletes on files through it. Init must return true before the instance methods other than
 * ServerUri are used, since they all go through the workspace that Init looks up from the local
 * workspace information and the server's VersionControlServer service. Add and CheckOut report
 * failures through IBuildControlReporter with paths relative to the base folder.
 */
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using System;
using System.IO;
using System.Linq;

namespace Garvotia.MelraVia.BuildControl
{
    public class TfsWorkspace
    {
        Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer m_versionControlServer;
        Workspace m_workspace;
        string m_tfsUri;
        string m_basePath;

        public TfsWorkspace()
        {
        }
        public string ServerUri
        {
            get
            {
                return m_tfsUri;
            }
        }
        /// <summary>
        /// Returns false for a folder holding a file named .git, for a folder that no local
        /// workspace maps, and when the server returns no workspace; ServerUri is set once a
        /// mapping is found, even if the later lookup fails.
        /// </summary>
        public bool Init(string basePath)
        {
            if (File.Exists(Path.Combine(basePath, ".git")))
                return false;

            m_basePath = basePath;

            var workspaceInfo = Workstation.Current.GetLocalWorkspaceInfo(basePath);
            if (workspaceInfo == null || workspaceInfo?.ServerUri == null)
                return false;

            m_tfsUri = workspaceInfo.ServerUri.AbsoluteUri;

            TfsConfigurationServer configurationServer = TfsConfigurationServerFactory.GetConfigurationServer(workspaceInfo.ServerUri);
            m_workspace = null;

            TfsTeamProjectCollection teamCollection = new TfsTeamProjectCollection(workspaceInfo.ServerUri);
            m_versionControlServer = (VersionControlServer)teamCollection.GetService(typeof(VersionControlServer));

            m_workspace = m_versionControlServer.GetWorkspace(workspaceInfo);

            return m_workspace != null;
        }
        /// <summary>
        /// The return value tells whether the server answered, and result holds the answer only
        /// then; only the service-unavailable exception becomes false, and any other exception
        /// passes through.
        /// </summary>
        public bool TryCheckIsVersionControlled(string filename, out bool result)
        {
            try
            {
                result = IsVersionControlled(filename);
                return true;
            }
            catch (TeamFoundationServiceUnavailableException)
            {
                result = false;
                return false;
            }
        }

        /// <summary>
        /// One spec without recursion yields one item set, so First() is that file's set; it is
        /// non-empty when the server knows the item, deleted items included.
        /// </summary>
        public bool IsVersionControlled(string filename)
        {
            var items = m_workspace.GetItems(new ItemSpec[] { new ItemSpec(filename, RecursionType.None) }, DeletedState.Any, ItemType.Any, false, GetItemsOptions.Unsorted | GetItemsOptions.LocalOnly);
            return items.First().Items.Any();
        }

        /// <summary>
        /// True only when exactly one change is pending on the path; any exception counts as not
        /// checked out.
        /// </summary>
        public bool IsCheckedOut(string fileName)
        {
            try
            {
                PendingChange[] pendingChanges = m_workspace.GetPendingChanges(fileName);

                return pendingChanges != null && pendingChanges.Length == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the file through the workspace, or directly when there is no workspace.
        /// </summary>
        public static void Delete(TfsWorkspace tfs, string fileName, IBuildControlReporter reporter)
        {
            if (tfs != null)
                tfs.Delete(fileName, reporter);
            else
                File.Delete(fileName);
        }

        /// <summary>
        /// Any pending change on the file is undone first; returns false when PendDelete pends
        /// nothing.
        /// </summary>
        public bool Delete(string fileName, IBuildControlReporter reporter)
        {
            m_workspace.Undo(fileName);

            int res = m_workspace.PendDelete(fileName);
            if (res == 0)
                return false;
            return true;
        }

        public bool Add(string fileName, IBuildControlReporter reporter)
        {
            int res = m_workspace.PendAdd(new string[] { fileName }, false, null, LockLevel.CheckOut);
            // PendAdd returns the number of items pended; a file that was not pended but already
            // has a pending change still counts as success.
            if (res != 1 && !IsCheckedOut(fileName))
            {
                reporter.ReportError("Error adding file to source control \"{0}\"", PathUtils.GetRelativePath(m_basePath, fileName));
                return false;
            }

            return true;
        }

        public bool CheckOut(string fileName, IBuildControlReporter reporter)
        {
            // Only read-only files are pended for edit; a writable file returns true without
            // asking the server.
            if ((File.GetAttributes(fileName) & FileAttributes.ReadOnly) != 0)
            {
                int res = m_workspace.PendEdit(new string[] { fileName }, RecursionType.None, null, LockLevel.None);

                if (res != 1 && !IsCheckedOut(fileName))
                {
                    reporter.ReportError("Error checkingout file \"{0}\"", PathUtils.GetRelativePath(m_basePath, fileName));
                    return false;
                }
            }

            return true;
        }

    }
}
