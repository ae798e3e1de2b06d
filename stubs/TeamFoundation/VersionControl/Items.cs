// Stand-in for ItemSpec, ItemSet and Item of the TFS client (Microsoft.TeamFoundation.VersionControl.Client).
namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// A path to query for items.
    /// </summary>
    public class ItemSpec
    {
        public ItemSpec(string item, RecursionType recursionType)
        {
            Item = item;
        }

        internal string Item { get; }
    }

    /// <summary>
    /// The items found for one ItemSpec.
    /// </summary>
    public class ItemSet
    {
        internal ItemSet(Item[] items)
        {
            Items = items;
        }

        public Item[] Items { get; }
    }

    /// <summary>
    /// A version-controlled item; callers only ask whether there is one.
    /// </summary>
    public class Item
    {
    }
}
