// Stand-in for Workstation of the TFS client (Microsoft.TeamFoundation.VersionControl.Client).
// A local workspace is a folder holding the stand-in's mapping file ".tfworkspace" (see WorkspaceFile.cs):
// the server address, the server path the folder maps, the items mapped and the pending changes.
using System.IO;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// The workspaces of this machine.
    /// </summary>
    public class Workstation
    {
        /// <summary>
        /// The workstation this program runs on.
        /// </summary>
        public static Workstation Current { get; } = new Workstation();

        /// <summary>
        /// Returns the workspace of the nearest folder, the path itself or above it, holding a mapping file;
        /// null when the path is in no workspace.
        /// </summary>
        public WorkspaceInfo GetLocalWorkspaceInfo(string path)
        {
            for (string folder = WorkspaceFile.GetFullPath(path); folder != null; folder = Path.GetDirectoryName(folder))
            {
                if (File.Exists(Path.Combine(folder, WorkspaceFile.Name)))
                    return new WorkspaceInfo(folder, WorkspaceFile.Read(folder).ServerUri);
            }
            return null;
        }
    }
}
