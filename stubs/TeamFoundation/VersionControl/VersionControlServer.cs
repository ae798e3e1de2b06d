// Stand-in for VersionControlServer of the TFS client (Microsoft.TeamFoundation.VersionControl.Client).
using System;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// The version control of one server address.
    /// </summary>
    public class VersionControlServer
    {
        readonly Uri m_serverUri;

        internal VersionControlServer(Uri serverUri)
        {
            m_serverUri = serverUri;
        }

        /// <summary>
        /// Returns the workspace, or null when it belongs to another server.
        /// </summary>
        public Workspace GetWorkspace(WorkspaceInfo workspaceInfo)
        {
            return workspaceInfo.ServerUri == m_serverUri ? new Workspace(workspaceInfo.LocalPath) : null;
        }
    }
}
