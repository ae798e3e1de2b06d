/*
 * Reaches Team Foundation version control through the Visual Studio automation object to look up a
 * unit's server path. ShowInExplorer opens that path in the source control explorer and
 * GetBranchName returns its last segment. Both must run on the UI thread and return false or null
 * when the extension or local workspace is missing.
 */
using EnvDTE;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Garvotia.MelraVia.BuildControl;
using System.IO;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	internal static class TfsUtils
	{
		private static VersionControlExt? GetVcExt(DTE? dte)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(GetVcExt));
			if (dte is null)
				return null;
			return dte.GetObject("Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt") as VersionControlExt;
		}

		public static bool IsTfsWorkspace(BuildControlUnit? unit) => IsTfsWorkspace(unit?.BasePath);
		/// <summary>
		/// Any existing folder that is not a git repository is treated as a workspace; no TFS
		/// mapping is checked here.
		/// </summary>
		public static bool IsTfsWorkspace(string? srcDir) => Directory.Exists(srcDir) && !GitUtils.IsGitRepository(srcDir);

		public static bool ShowInExplorer(DTE? dte, BuildControlUnit unit)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowInExplorer));
			var ext = GetVcExt(dte);
			if (ext is null)
				return false;

			var info = Workstation.Current.GetLocalWorkspaceInfo(unit.BasePath);
			if (info == null)
				return false;

			var uri = info.ServerUri;
			var tpc = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(uri);
			var workspace = info.GetWorkspace(tpc);
			var sourceFile = workspace.GetServerItemForLocalItem(unit.FileName);

			ext.Explorer.Navigate(sourceFile);
			return true;
		}
		public static string? GetBranchName(DTE? dte, BuildControlUnit unit)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(GetBranchName));
			var ext = GetVcExt(dte);
			if (ext is null)
				return null;

			var info = Workstation.Current.GetLocalWorkspaceInfo(unit.BasePath);
			if (info == null)
				return null;

			var uri = info.ServerUri;
			var tpc = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(uri);
			var workspace = info.GetWorkspace(tpc);
			var sourceFile = workspace.GetServerItemForLocalItem(unit.BasePath);

			// The last segment of the server path is used as the branch name, e.g.
			// "$/Project/Main" gives "Main".
			return Path.GetFileName(sourceFile);
		}
	}
}
