using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Viewer
{
    /// <summary>
    /// The PdfViewer's bridge to its JavaScript module: loads and renders the document into the
    /// element with the viewer's id, pages, zooms, rotates and prints it; the module calls back the
    /// viewer through the DotNetObjectReference. The module is imported on first use and released
    /// on disposal only if it was ever loaded.
    /// </summary>
    public class PdfViewerJsInterop : IAsyncDisposable
    {
        private readonly Lazy<Task<IJSObjectReference>> moduleTask;

        public PdfViewerJsInterop(IJSRuntime jsRuntime)
        {
            moduleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/PririDex.SharedComponents/pdfViewer.js").AsTask());
        }

        public Task InitializeAsync(DotNetObjectReference<PdfViewer>? viewer, string id, double scale, double rotation, string url, IReadOnlyList<string>? searchWords) =>
            InvokeAsync("initialize", viewer, id, scale, rotation, url, searchWords);

        public Task LoadDocumentAsync(DotNetObjectReference<PdfViewer>? viewer, string id, double scale, double rotation, string url) =>
            InvokeAsync("loadDocument", viewer, id, scale, rotation, url);

        public Task SetSearchWordsAsync(IReadOnlyList<string>? searchWords) => InvokeAsync("setSearchWords", searchWords);

        public Task FirstPageAsync(DotNetObjectReference<PdfViewer>? viewer, string id) => InvokeAsync("firstPage", viewer, id);

        public Task PreviousPageAsync(DotNetObjectReference<PdfViewer>? viewer, string id) => InvokeAsync("previousPage", viewer, id);

        public Task NextPageAsync(DotNetObjectReference<PdfViewer>? viewer, string id) => InvokeAsync("nextPage", viewer, id);

        public Task LastPageAsync(DotNetObjectReference<PdfViewer>? viewer, string id) => InvokeAsync("lastPage", viewer, id);

        public Task GotoPageAsync(DotNetObjectReference<PdfViewer>? viewer, string id, int pageNumber) => InvokeAsync("gotoPage", viewer, id, pageNumber);

        public Task ZoomInOutAsync(DotNetObjectReference<PdfViewer>? viewer, string id, double scale) => InvokeAsync("zoomInOut", viewer, id, scale);

        public Task ZoomFitAsync() => InvokeAsync("zoomFit");

        public Task FitToPageAsync() => InvokeAsync("fitToPage");

        /// <summary>Zooms to a rectangle (PDF coordinates x1, y1, x2, y2) on a page, with a margin of padding.</summary>
        public Task ZoomToRectAsync(int pageNumber, double x1, double y1, double x2, double y2, double padding) =>
            InvokeAsync("zoomToRect", pageNumber, x1, y1, x2, y2, padding);

        public Task RotateAsync(DotNetObjectReference<PdfViewer>? viewer, string id, double rotation) => InvokeAsync("rotate", viewer, id, rotation);

        public Task RotateClockwiseAsync() => InvokeAsync("rotateClockwise");

        public Task RotateCounterClockwiseAsync() => InvokeAsync("rotateCounterClockwise");

        public Task PrintAsync(DotNetObjectReference<PdfViewer>? viewer, string id, string url) => InvokeAsync("print", viewer, id, url);

        public async ValueTask DisposeAsync()
        {
            if (moduleTask.IsValueCreated)
            {
                var module = await moduleTask.Value;
                await module.DisposeAsync();
            }
        }

        private async Task InvokeAsync(string identifier, params object?[] args)
        {
            var module = await moduleTask.Value;
            await module.InvokeVoidAsync(identifier, args);
        }
    }
}
