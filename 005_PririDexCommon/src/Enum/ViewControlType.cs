namespace PririDex.Common.Enum
{
    /// <summary>
    /// Indicates the type of the control
    /// </summary>
    public enum ViewControlType
    {
        /// <summary>None</summary>
        None = 0,
        /// <summary>LinkListDialog</summary>
        LinkList,
        /// <summary>GridOrTreeDialog</summary>
        GridOrTree,
        /// <summary>ProfileCardDialog</summary>
        ProfileCard,
        /// <summary>Viewer</summary>
        Viewer,
        /// <summary>GeoDialog</summary>
        Geo,
        /// <summary>Next</summary>
        Next,
        /// <summary>Prev</summary>
        Prev
    }
}
