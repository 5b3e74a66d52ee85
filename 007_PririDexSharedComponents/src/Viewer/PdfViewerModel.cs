namespace PririDex.SharedComponents.Viewer
{
    /// <summary>
    /// Mutable page state. Nothing here keeps PageNumber within PagesCount.
    /// </summary>
    public class PdfViewerModel
    {
        /// <summary>
        /// Current page being displayed
        /// </summary>
        public int PageNumber { get; set; }

        /// <summary>
        /// Total number of pages in this PDF
        /// </summary>
        public int PagesCount { get; set; }
    }
}
