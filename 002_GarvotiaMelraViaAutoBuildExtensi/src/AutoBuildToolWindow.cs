/*
 * Hosts the build tool window in Visual Studio. It registers the window's menu and toolbar
 * commands, binds a view model to the view, and turns each command into a build, install, cancel
 * or navigation request on that view model. Each OleMenuCommand has a BeforeQueryStatus handler
 * that enables it from the view model's build state, the tree selection and whether a solution is
 * loaded. Commands that act on the open solution or the active document map projects or file paths
 * back to components in the view model's tree by comparing solution file paths or directories.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using EnvDTE;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	/// <summary>
	/// The persistence GUID identifies this window to the shell across sessions.
	/// </summary>
	[Guid(GuidList.guidToolWindowPersistanceString)]
	public class AutoBuildToolWindow : ToolWindowPane
	{
		/// <summary>
		/// Created in Initialize, so it is null before then, or if its constructor throws; most
		/// status handlers test it for that reason.
		/// </summary>
		private ToolWindowVM m_vm;

		public AutoBuildToolWindow()
		{
			Caption = Resources.ToolWindowTitle;
			// The icon is entry 1 of bitmap resource 301.
			BitmapResourceID = 301;
			BitmapIndex = 1;
			// The toolbar is defined in the command set and docked at the top of the window.
			ToolBar = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.ToolbarID);
			ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;
			Content = new ToolWindowView();
			// Keeps the most recently constructed window for static callers; at this point
			// Initialize has not yet created the view model.
			Instance = this;
		}

		internal static AutoBuildToolWindow Instance { get; private set; }


		/// <summary>
		/// Registers the commands once the frame exists, and only if the menu command service is
		/// available. The two plain MenuCommands have no status handler, while each OleMenuCommand
		/// is asked for its enabled state before it is shown.
		/// </summary>
		public override void OnToolWindowCreated()
		{
			base.OnToolWindowCreated();

			var commandSvc = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
			if (null != commandSvc)
			{
				var commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidConfigAutoBuild);
				var menuItem = new MenuCommand(ShowConfigWindow, commandID);
				commandSvc.AddCommand(menuItem);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidAutoBuildHelp);
				menuItem = new MenuCommand(ShowHelpWindow, commandID);
				commandSvc.AddCommand(menuItem);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidBuildInstallSelected);
				var buildCommand = new OleMenuCommand(BuildSelected, commandID);
				// Build-selected and install-selected share this status handler: enabled only with
				// a view model, no build running and a selected item.
				buildCommand.BeforeQueryStatus += buildCommand_BeforeQueryStatus;
				commandSvc.AddCommand(buildCommand);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidResumeBuild);
				buildCommand = new OleMenuCommand(ResumeBuild, commandID);
				buildCommand.BeforeQueryStatus += resumeBuildCommand_BeforeQueryStatus;
				commandSvc.AddCommand(buildCommand);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidInstallSelected);
				buildCommand = new OleMenuCommand(InstallSelected, commandID);
				buildCommand.BeforeQueryStatus += buildCommand_BeforeQueryStatus;
				commandSvc.AddCommand(buildCommand);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidCancelBuild);
				var cancelCommand = new OleMenuCommand(CancelBuild, commandID);
				cancelCommand.BeforeQueryStatus += cancelCommand_BeforeQueryStatus;
				commandSvc.AddCommand(cancelCommand);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidBuildCurrentSolution);
				var buildCurrentSolutionCmd = new OleMenuCommand(BuildCurrentSolution, commandID);
				buildCurrentSolutionCmd.BeforeQueryStatus += buildCurrentSolution_BeforeQueryStatus;
				commandSvc.AddCommand(buildCurrentSolutionCmd);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidBuildActiveComponent);
				var buildCurrentComponentCmd = new OleMenuCommand(BuildCurrentComponent, commandID);
				buildCurrentComponentCmd.BeforeQueryStatus += buildCurrentComponent_BeforeQueryStatus;
				commandSvc.AddCommand(buildCurrentComponentCmd);

				commandID = new CommandID(GuidList.guidBrineRexCmdSet, PkgCmdIDList.cmdidSelectActiveComponent);
				var navigateToCurrentComponentCmd = new OleMenuCommand(NavigateToCurrentComponent, commandID);
				navigateToCurrentComponentCmd.BeforeQueryStatus += navigateToCurrentComponent_BeforeQueryStatus;
				commandSvc.AddCommand(navigateToCurrentComponentCmd);
			}
		}

		/// <summary>
		/// Restarts the build with the components whose status is Waiting or Error, so components
		/// that already finished are skipped. The list keeps the order that GetComponents returns.
		/// </summary>
		private void ResumeBuild(object sender, EventArgs e)
		{
			var remainingComponents = m_vm.Root.GetComponents().Where(c => c.BuildStatus == BuildStatus.Waiting || c.BuildStatus == BuildStatus.Error).Cast<BuildItemVM>().ToList();
			m_vm.BeginBuild(remainingComponents, ProcessCommands.BuildAndInstall);
		}

		private void resumeBuildCommand_BeforeQueryStatus(object sender, EventArgs e)
		{
			var cmd = (OleMenuCommand)sender;
			// Enabled only when no build is running and the root itself is Waiting or Error,
			// meaning the last run left work undone.
			cmd.Enabled = !m_vm.IsBuilding && m_vm.Root != null && (m_vm.Root.BuildStatus == BuildStatus.Waiting || m_vm.Root.BuildStatus == BuildStatus.Error);
		}

		protected override void Initialize()
		{
			// Initialize the window just before the window is first shown.
			try
			{
				// If the view model constructor throws, m_vm is still null and there is no log pane:
				// the catch block then writes to the activity log.
				m_vm = new ToolWindowVM(this, AutoBuildSettings.Settings);
				((ToolWindowView)Content).DataContext = m_vm;
				m_vm.Initialize().Watch("Initialize");
			}
			catch (Exception ex)
			{
				if (m_vm != null)
					m_vm.Log.AppendLine("ERROR: error initializing the autobuild tool window:\n{0}", ex);
				else
					Diagnostics.LogException("ERROR: error initializing the autobuild tool window:", ex);
			}

			// The base call runs after the view-model setup even when that setup failed, so the
			// pane still initializes.
			base.Initialize();
		}

		/// <summary>
		/// Exposes the protected GetService to internal callers such as the view model.
		/// </summary>
		internal object GetVsService(Type service)
		{
			return GetService(service);
		}

		internal BrineRexPackage GarvotiaPackage
		{
			get { return (BrineRexPackage)Package; }
		}

		private void buildCommand_BeforeQueryStatus(object sender, EventArgs e)
		{
			var cmd = (OleMenuCommand)sender;
			cmd.Enabled = m_vm != null && !m_vm.IsBuilding && m_vm.SelectedItem != null;
		}

		private void cancelCommand_BeforeQueryStatus(object sender, EventArgs e)
		{
			var cmd = (OleMenuCommand)sender;
			cmd.Enabled = m_vm != null && m_vm.IsBuilding;
		}

		private void buildCurrentSolution_BeforeQueryStatus(object sender, EventArgs e)
		{
			// DTE and package state are read here, which requires the UI thread.
			ThreadHelper.ThrowIfNotOnUIThread("buildCurrentSolution_BeforeQueryStatus");
			var cmd = (OleMenuCommand)sender;
			cmd.Enabled = GarvotiaPackage.HasSolutionLoaded && m_vm != null && !m_vm.IsBuilding;
		}

		private void buildCurrentComponent_BeforeQueryStatus(object sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread("buildCurrentComponent_BeforeQueryStatus");
			var cmd = (OleMenuCommand)sender;
			cmd.Enabled = GarvotiaPackage.HasSolutionLoaded && m_vm != null && !m_vm.IsBuilding;
		}

		/// <summary>
		/// Enabled only when a solution is loaded, the tree has a root and DTE reports a solution;
		/// each failed check returns with the command left disabled.
		/// </summary>
		private void navigateToCurrentComponent_BeforeQueryStatus(object sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread("navigateToCurrentComponent_BeforeQueryStatus");
			var cmd = (OleMenuCommand)sender;
			cmd.Enabled = false;
			if (!GarvotiaPackage.HasSolutionLoaded)
			{
				return;
			}
			if (m_vm == null)
			{
				return;
			}
			if (m_vm.Root == null)
			{
				return;
			}
			var dte = GarvotiaPackage.GetDTE();
			if (dte?.Solution == null)
			{
				return;
			}
			cmd.Enabled = true;
		}

		/// <summary>
		/// Follows the active document to its project item and then to the containing project, and
		/// returns that project's file path. A missing link anywhere in the chain yields null.
		/// </summary>
		private string GetProjectFileForCurrentItem()
		{
			ThreadHelper.ThrowIfNotOnUIThread("GetProjectFileForCurrentItem");
			var dte = GarvotiaPackage.GetDTE();
			if (dte == null)
				return null;
			Document doc = dte.ActiveDocument;
			if (doc == null)
				return null;

			ProjectItem item = doc.ProjectItem;
			if (item == null)
				return null;
			Project proj = item.ContainingProject;
			if (proj == null)
				return null;
			return proj.FullName;
		}

		private void BuildCurrentSolution(object sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread("BuildCurrentSolution");
			// Does nothing unless the last status query enabled the command.
			if (!((OleMenuCommand)sender).Enabled)
			{
				return;
			}
			BuildCurrentSolution();
		}

		private void BuildCurrentComponent(object sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread("BuildCurrentComponent");
			if (!((OleMenuCommand)sender).Enabled)
			{
				return;
			}
			BuildCurrentComponent();
		}

		private void NavigateToCurrentComponent(object sender, EventArgs e)
		{
			ThreadHelper.ThrowIfNotOnUIThread("NavigateToCurrentComponent");
			if (!((OleMenuCommand)sender).Enabled)
			{
				return;
			}
			NavigateToCurrentComponent();
		}

		private void CancelBuild(object sender, EventArgs e)
		{
			m_vm.CancelBuild();
		}

		private void InstallSelected(object sender, EventArgs e)
		{
			m_vm.BeginBuild(m_vm.SelectedItem, ProcessCommands.Install);
		}

		private void BuildSelected(object sender, EventArgs e)
		{
			m_vm.BeginBuild(m_vm.SelectedItem, ProcessCommands.BuildAndInstall);
		}

		public void BuildToEnd()
		{
			m_vm.BeginBuildToEnd(m_vm.SelectedItem, ProcessCommands.BuildAndInstall);
		}

		/// <summary>
		/// Builds each component whose solution file sits beside a project of the open solution.
		/// For a project C:\x\App.csproj the candidate is C:\x\App.sln; it counts only if that file
		/// exists and a component's SolutionFile equals it, ignoring case. Matches are sorted by
		/// ascending Index before the build starts, and any exception is shown in a message box
		/// instead of propagating.
		/// </summary>
		internal void BuildCurrentSolution()
		{
			try
			{
				ThreadHelper.ThrowIfNotOnUIThread("BuildCurrentSolution");
				var dte = GarvotiaPackage.GetDTE();
				var projects = new List<BuildItemVM>();
				foreach (EnvDTE.Project project in GetAllProjects(dte.Solution))
				{
					string solution = Path.ChangeExtension(project.FullName, ".sln");
					if (!File.Exists(solution))
					{
						continue;
					}
					foreach (ComponentVM comp in m_vm.Root.DepthFirst().OfType<ComponentVM>())
					{
						if (!comp.HasSolutionFile)
						{
							continue;
						}
						if (string.Equals(comp.SolutionFile, solution, StringComparison.CurrentCultureIgnoreCase))
						{
							projects.Add(comp);
						}
					}
				}
				// No project mapped to a loaded component; this is reported in both the log and
				// the status bar.
				if (projects.Count == 0)
				{
					m_vm.Log.AppendLine(" *** Nothing to build (components not loaded) ***");
					m_vm.Log.ShowStatusMessage("Nothing to build (components not loaded)");
					return;
				}
				projects.Sort((left, right) => left.Index.CompareTo(right.Index));
				m_vm.BeginBuild(projects, ProcessCommands.BuildAndInstall);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Exception while building: " + ex.Message, "Build Failed", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Finds the component for the active document, reveals it in the tree, then builds and
		/// installs only that component.
		/// </summary>
		internal void BuildCurrentComponent()
		{
			ThreadHelper.ThrowIfNotOnUIThread("BuildCurrentComponent");
			if (m_vm?.Root == null)
				return;
			BuildItemVM item = GrabCurrentComponent();
			if (item == null)
			{
				m_vm.Log.AppendLine(" *** Nothing to build (component not loaded) ***");
				m_vm.Log.ShowStatusMessage("Nothing to build (component not loaded)");
				return;
			}
			((ToolWindowView)Content).ShowInTree(item);
			m_vm.BeginBuild(item, ProcessCommands.BuildAndInstall);
		}

		internal void NavigateToCurrentComponent()
		{
			ThreadHelper.ThrowIfNotOnUIThread("NavigateToCurrentComponent");
			if (m_vm?.Root == null)
				return;
			var item = GrabCurrentComponent();
			if (item == null)
			{
				m_vm.Log.AppendLine(" *** Nothing to locate (component not loaded) ***");
				m_vm.Log.ShowStatusMessage("Nothing to locate (component not loaded)");
				return;
			}
			// Shows the tool window before revealing the item so the tree is visible; a failing
			// HRESULT throws.
			ErrorHandler.ThrowOnFailure(((IVsWindowFrame)Frame).Show());
			((ToolWindowView)Content).ShowInTree(item);
		}


		/// <summary>
		/// Yields the solution's top-level projects, skipping the miscellaneous-files project.
		/// Solution folders are expanded one level: a folder nested inside another folder is
		/// yielded as a project itself rather than expanded.
		/// </summary>
		private IEnumerable<EnvDTE.Project> GetAllProjects(EnvDTE.Solution solution)
		{
			ThreadHelper.ThrowIfNotOnUIThread("GetAllProjects");
			foreach (EnvDTE.Project item in solution.Projects)
			{
				if (item.Kind == EnvDTE.Constants.vsProjectKindMisc)
					continue;
				if (item.Kind == EnvDTE80.ProjectKinds.vsProjectKindSolutionFolder)
				{
					foreach (ProjectItem child in item.ProjectItems)
					{
						if (child.SubProject != null)
							yield return child.SubProject;
					}
				}
				else
					yield return item;
			}
		}

		/// <summary>
		/// Picks the component for the active document using three tests over the whole tree. A
		/// component matches if its SolutionFile equals the open solution, or equals the active
		/// project's path with a .sln extension, or if its BuildAbcFile directory contains the
		/// document. Later matches overwrite earlier ones, so the last component in depth-first
		/// order wins each test. The project match takes precedence, then the directory match, then
		/// the solution match: with C:\r\A\A.csproj active, a component whose SolutionFile is
		/// C:\r\A\A.sln beats one whose directory merely holds the document.
		/// </summary>
		private BuildItemVM GrabCurrentComponent()
		{
			ThreadHelper.ThrowIfNotOnUIThread("GrabCurrentComponent");
			var dte = GarvotiaPackage.GetDTE();
			string projFile = GetProjectFileForCurrentItem();
			// ChangeExtension returns null for a null path, so having no active project leaves
			// projFile null.
			projFile = Path.ChangeExtension(projFile, ".sln");
			string solution = dte.Solution?.FullName;
			string file = dte.ActiveDocument?.FullName;
			if (projFile == null && solution == null && file == null)
				return null;

			BuildItemVM solMatch = null;
			BuildItemVM projMatch = null;
			BuildItemVM dirMatch = null;
			foreach (ComponentVM comp in m_vm.Root.DepthFirst().OfType<ComponentVM>())
			{
				if (comp.HasSolutionFile)
				{
					if (string.Equals(comp.SolutionFile, solution, StringComparison.CurrentCultureIgnoreCase))
					{
						solMatch = comp;
					}
					if (string.Equals(comp.SolutionFile, projFile, StringComparison.CurrentCultureIgnoreCase))
					{
						projMatch = comp;
					}
				}
				if (file != null)
				{
					// The directory of the component's BuildAbcFile is the root that a document
					// must lie under.
					string dir = Path.GetDirectoryName(comp.BuildAbcFile);
					if (dir != null)
					{
						// The prefix ends with a separator, so a directory such as C:\a does not
						// match files under C:\ab.
						if (file.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
						{
							dirMatch = comp;
						}
					}
				}
			}
			return projMatch ?? dirMatch ?? solMatch;
		}

		private void ShowConfigWindow(object sender, EventArgs e)
		{
			GarvotiaPackage.ShowConfigWindow();
		}

		private void ShowHelpWindow(object sender, EventArgs e)
		{
			GarvotiaPackage.ShowHelpWindow();
		}
	}
}
