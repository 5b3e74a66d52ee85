/*
 * Names the kind of dialog a control is; None is 0, the base members follow in order up to Prev =
 * 7, and the aliases reuse those values.
 */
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
        Prev,

        // Names other callers use.
        Undefined = None,
        Grid = GridOrTree,
        Grids = GridOrTree,
        MainGrid = GridOrTree,
        MainView = GridOrTree,
        Detail = ProfileCard,
        Details = ProfileCard,
        Profilkarte = ProfileCard,
        Edit = ProfileCard,
        Link = LinkList,
        GeoControl = Geo,
        ObjectViewer = Viewer,
        PdfViewer = Viewer,
        Up = Prev,
        Down = Next,
        /// <summary>
        /// Calendar and Calendar2 take the next free values, 8 and 9.
        /// </summary>
        Calendar = 8,
        Calendar2 = 9,
    }
}
