/*
 * Holds an error's name and message as two independently settable strings.
 */
namespace PririDex.SharedComponents.Viewer
{
    public class PdfViewerError
    {
        public string ErrorName         { get; set; }
        public string ErrorMessage      { get; set; }
    }
}
