// Stand-in for the enums RecursionType, DeletedState, ItemType, GetItemsOptions and LockLevel of the TFS client
// (Microsoft.TeamFoundation.VersionControl.Client), with the values callers pass.
using System;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType
    {
        None
    }

    public enum DeletedState
    {
        Any
    }

    public enum ItemType
    {
        Any
    }

    [Flags]
    public enum GetItemsOptions
    {
        Unsorted = 1,
        LocalOnly = 2
    }

    public enum LockLevel
    {
        None,
        CheckOut
    }
}
