// Stand-in for Visual Studio's Team Foundation integration: VersionControlExt and VersionControlExplorerExt
// (Microsoft.VisualStudio.TeamFoundation.VersionControl), which Visual Studio hands out through DTE.GetObject.
namespace Microsoft.VisualStudio.TeamFoundation.VersionControl
{
    /// <summary>
    /// Visual Studio's version control, reached through DTE.
    /// </summary>
    public class VersionControlExt
    {
        /// <summary>
        /// Source Control Explorer.
        /// </summary>
        public VersionControlExplorerExt Explorer { get; } = new VersionControlExplorerExt();
    }

    /// <summary>
    /// Source Control Explorer: shows one server item at a time.
    /// </summary>
    public class VersionControlExplorerExt
    {
        /// <summary>
        /// Shows the server item; the explorer is Visual Studio's window, which this stand-in does not have.
        /// </summary>
        public void Navigate(string serverItem)
        {
        }
    }
}
