/*
 * Wraps one installer source file path, shown by its name without extension. It exposes a command
 * that asks the build tool to create an installer from that file, optionally building first, and
 * the command is enabled only while a build may begin.
 */
using System.IO;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    internal class WsxFileVM : ViewModelBase
    {
        readonly RootVM m_root;
        readonly IBuildTool m_tool;

        public WsxFileVM(string path, RootVM root, IBuildTool tool)
        {
            m_root = root;
            m_tool = tool;
            FullPath = path;
            Header = Path.GetFileNameWithoutExtension(path);
        }

        public string FullPath { get; set; }
        public string Header { get; set; }

        public RelayCommand<bool> CreateInstallerCommand
        {
            get { return new RelayCommand<bool>(buildFirst => m_tool.CreateInstaller(buildFirst, m_root.HasMixedConfigurations, FullPath).Watch(), buildFirst => m_tool.CanBeginBuild); }
        }
    }
}
