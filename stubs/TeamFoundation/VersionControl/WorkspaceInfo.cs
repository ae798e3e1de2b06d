// Stand-in for WorkspaceInfo of the TFS client (Microsoft.TeamFoundation.VersionControl.Client).
using System;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// What the machine knows of a local workspace without asking the server.
    /// </summary>
    public class WorkspaceInfo
    {
        internal WorkspaceInfo(string localPath, Uri serverUri)
        {
            LocalPath = localPath;
            ServerUri = serverUri;
        }

        internal string LocalPath { get; }

        /// <summary>
        /// The address of the server the workspace belongs to.
        /// </summary>
        public Uri ServerUri { get; }

        /// <summary>
        /// Returns the workspace through the version control of the given project collection.
        /// </summary>
        public Workspace GetWorkspace(TfsTeamProjectCollection tpc)
        {
            return ((VersionControlServer)tpc.GetService(typeof(VersionControlServer))).GetWorkspace(this);
        }
    }
}
