/*
 * Immutable pair of the current page and the total page count, set once in the constructor with no
 * range checks.
 */
namespace PririDex.SharedComponents.Viewer
{
    public class PdfViewerEventArgs
    {
        public PdfViewerEventArgs(int currentPage, int totalPages)
        {
            CurrentPage      = currentPage;
            TotalPages       = totalPages;
        }

        public int CurrentPage  { get; }
        public int TotalPages   { get; }
    }
}
