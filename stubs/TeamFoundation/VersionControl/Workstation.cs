// Stand-in for Workstation of the TFS client (Microsoft.TeamFoundation.VersionControl.Client).
// A local workspace is a folder holding the stand-in's mapping file ".tfworkspace" (see WorkspaceFile.cs):
// the server address, the server path the folder maps, the items mapped and the pending changes.
// CreateMapping, which the TFS client lacks, is the stand-in's way to map a folder.
using System;
using System.IO;
using System.Linq;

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

        /// <summary>
        /// Stand-in only: maps the folder to the server path at the given address, with every file now in it
        /// as an item and no pending change.
        /// </summary>
        public WorkspaceInfo CreateMapping(string localPath, Uri serverUri, string serverPath)
        {
            string folder = WorkspaceFile.GetFullPath(localPath);
            var file = new WorkspaceFile { ServerUri = serverUri, ServerPath = serverPath };
            foreach (string item in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => WorkspaceFile.GetItem(folder, f)))
            {
                if (item != WorkspaceFile.Name)
                    file.Items.Add(item);
            }
            file.Write(folder);
            return new WorkspaceInfo(folder, serverUri);
        }
    }
}
