// Stand-in for PendingChange and ChangeType of the TFS client (Microsoft.TeamFoundation.VersionControl.Client).
namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// A change pended on an item of the workspace.
    /// </summary>
    public class PendingChange
    {
        internal PendingChange()
        {
        }
    }

    public enum ChangeType
    {
        Add,
        Edit,
        Delete
    }
}
