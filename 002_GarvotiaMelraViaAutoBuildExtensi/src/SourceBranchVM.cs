/*
 * Represents one source branch, a folder whose name starts with "src" and holds a root file, and
 * offers a command to switch the build tool to it. Switching asks for confirmation and then works
 * under a busy indicator. It clears the log, terminates processes and removes target folders under
 * the branch folder's parent, stores and saves the new root file in settings, and reloads the root
 * file on a background thread.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    class SourceBranchVM : ViewModelBase
    {
        readonly IBuildTool m_tool;
        readonly FileInfo m_rootFile;

        public SourceBranchVM(string rootFile, IBuildTool tool)
        {
            m_tool = tool;
            m_rootFile = new FileInfo(rootFile);
            SourceDirName = m_rootFile.Directory.Name;
            // The prefix check ignores case, so "SRC" or "Src" is accepted. BranchName is the rest
            // of the folder name: "srcMain" gives "Main", and a folder named just "src" gives an
            // empty name.
            if (!m_rootFile.Directory.Name.StartsWith("src", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid source branch: source folder name must start with 'src'", nameof(rootFile));
            BranchName = SourceDirName.Substring(3);
        }

        public string RootFile => m_rootFile.FullName;
        public string BranchName { get; }
        public string SourceDirName { get; }
        public DirectoryInfo SourceDir => m_rootFile.Directory;
        /// <summary>
        /// Current when the root file in the settings equals this branch's full path, compared
        /// without regard to case.
        /// </summary>
        public bool IsCurrent => string.Equals(m_tool.Settings.RootFile, RootFile, StringComparison.OrdinalIgnoreCase);

        public string Header => IsCurrent ? SourceDirName + " (current)" : SourceDirName;
        public string ToolTip => IsCurrent ? "This is the current branch. Cannot switch to it" : "Switches autobuild to the branch " + BranchName + " in folder " + SourceDirName + " and cleans target directories when moving";

        /// <summary>
        /// The button is disabled for the current branch, and any exception from the switch is
        /// logged through Watch.
        /// </summary>
        public RelayCommand SwitchBranchCommand => new RelayCommand(() => SwitchBranch().Watch(), CanSwitchBranch);

        private bool CanSwitchBranch()
        {
            if (IsCurrent) return false;
            return true;
        }

        private async Task SwitchBranch()
        {
            var answer = MessageBox.Show("This will stop all GARVOTIA processes, clear all the target folders (bin, data, etc.) and switch AutoBuild to the root file in " + SourceDirName + "." +
                                         Environment.NewLine + Environment.NewLine + "Do you wish to switch branch?", @"Switch Branch?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;

            // The busy scope ends whether the switch succeeds or fails.
            using (m_tool.SetBusy("Switching branch..."))
            {
                try
                {
                    await m_tool.Log.Clear().ConfigureAwait(false);
                    await ProcessKiller.TerminateDestinationProcesses(SourceDir.Parent, m_tool.Log);
                    await Task.Delay(500);
                    await RootVM.RemoveDestinationFolders(SourceDir.Parent, m_tool.Log);

                    // Settings change only after the old folders were removed. An exception in an
                    // earlier step leaves the current branch as it was and is written to the log.
                    m_tool.Settings.RootFile = RootFile;
                    m_tool.Package.SaveSettings();
                    await Task.Run(() => m_tool.ReloadRootFile());
                }
                catch (Exception ex)
                {
                    m_tool.Log.AppendLine("Switch branch failed: {0}", ex);
                }
            }
        }
    }
}
