namespace PririDex.Common.Enum
{
    /// <summary>
    /// Indicates how the object was selected
    /// </summary>
    public enum SelectionSource
    {
        /// <summary>No selection</summary>
        None,
        /// <summary>KM_CATEXPLIST (Hierarchy, in compare mode)</summary>
        LinkList,
        /// <summary>KM_CATAPTTREE (Root view, friendly names)</summary>
        RootView,

        // Names other callers use.
        Default = None,
        Normal = None,
        RootContent = RootView,
        Selected = RootView,
        LinkControl = LinkList,
        LinkView = LinkList,
        FullTextSearch = 3,
    }
}
