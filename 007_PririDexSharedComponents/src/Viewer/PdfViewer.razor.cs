/*
 * Displays a PDF through a browser-side viewer reached via PdfViewerJsInterop, handing it a
 * DotNetObjectReference so the script can call back into the [JSInvokable] methods. Initialization
 * creates the interop and the reference, but the script viewer is started only after a render once
 * Url is set; later LoadDocument calls rebuild Url and either start the viewer or reload it.
 * Toolbar handlers for paging, zoom, rotation and printing forward to the interop. Script
 * callbacks update the page number and count, clear the loading state and raise the component's
 * events. Zoom is kept as a level from 1 to 17 that maps to a percentage label and a scale factor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using System.Text;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Viewer
{
    [Route("/Test")]
    public partial class PdfViewer : SeltavanComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Handle the script uses to call DocumentLoaded, ErrorWhileLoading and the other
        /// callbacks; created in OnInitializedSafeAsync, disposed and nulled in DisposeAsyncCore.
        /// </summary>
        private DotNetObjectReference<PdfViewer>? _objRef;
        /// <summary>
        /// Last orientation sent to the script; it starts null, so the first parameter pass after
        /// rendering never equals it and always sends a rotation.
        /// </summary>
        private Orientation? _oldOrientation;
        private int _pageNumber = 0;
        private int _pagesCount = 0;
        /// <summary>
        /// Rotation in degrees held on the C# side: 0 for portrait, -90 for landscape.
        /// </summary>
        private double _rotation = 0;
        /// <summary>
        /// Set once the script viewer has been started and never reset here, so later documents go
        /// through LoadDocumentAsync instead of a second initialization.
        /// </summary>
        private bool _isInitialized;
        private bool _isLoading;
        /// <summary>
        /// The null-conditional calls in IsLoading make showing or hiding the wait window a no-op
        /// while this is null.
        /// </summary>
        private WaitWindow? _waitWindow;

        [Parameter] public EventCallback<PdfViewerEventArgs> OnDocumentLoaded { get; set; }
        [Parameter] public EventCallback<PdfViewerEventArgs> OnPageChanged { get; set; }
        [Parameter] public EventCallback<PdfAnnotationLink> OnAnnotationClicked { get; set; }

        [Parameter]
        public Orientation Orientation
        {
            get;set;
        }
        [Parameter]
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// Not a parameter; passed when the viewer starts and again before every reload.
        /// </summary>
        public IReadOnlyList<string>? SearchWords { get; set; }
        /// <summary>
        /// Runs after every render, but InitializeViewer starts the viewer only once, on the first
        /// render where Url is non-empty.
        /// </summary>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {
            await InitializeViewer();
        }

        /// <summary>
        /// Returns true only for the call that actually starts the viewer, which LoadDocument uses
        /// to decide between initializing and reloading. The flag is set before the await, so a
        /// render arriving during the await cannot start a second viewer.
        /// </summary>
        private async Task<bool> InitializeViewer()
        {
            bool initialized = false;
            if (!_isInitialized && !string.IsNullOrEmpty(Url) && PdfViewerJsInterop is not null)
            {
                _isInitialized = true;
                initialized = true;
                await PdfViewerJsInterop.InitializeAsync(_objRef, Id, _scale, _rotation, Url, SearchWords);
            }
            return initialized;
        }
        /// <summary>
        /// The interop property is cleared before its disposal is awaited, so handlers that check
        /// it for null stop using it; the finally block runs base disposal even if the script-side
        /// disposal throws.
        /// </summary>
        protected override async ValueTask DisposeAsyncCore(bool disposing)
        {
            _objRef?.Dispose();
            _objRef = null;

            try
            {
                if (PdfViewerJsInterop is not null)
                {
                    var jsInterop = PdfViewerJsInterop;
                    PdfViewerJsInterop = null;
                    await jsInterop.DisposeAsync();
                }
            }
            finally
            {
                await base.DisposeAsyncCore(disposing);
            }
        }
        /// <summary>
        /// An empty url loads by ClassId and ObjectId; a null id gives an empty segment because a
        /// Nullable&lt;int&gt; without a value prints as "". If the client has no BaseAddress the
        /// null concatenates as empty and the result is a relative path beginning with "Document/".
        /// </summary>
        public async Task LoadDocument(string url)
        {
            Url = url;
            if (string.IsNullOrEmpty(url))
            {
                Url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "Document/GetDocumentByObjectId/" + ClassId.ToString() + "/" + ObjectId.ToString() + "?token=" + StateProvider.GetTokenId();
            }
            else
            {
                // The path is sent as Base64 of its UTF-8 bytes, and then escaped because Base64
                // can contain '+', '/' and '=', which would otherwise corrupt the URL.
                url = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));
                Url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "Document/GetDocumentByVaultPath/" + Uri.EscapeDataString(url) + "?token=" + Uri.EscapeDataString(StateProvider.GetTokenId());
            }
            // Captured first, because InitializeViewer sets _isInitialized during the call below.
            bool wasInitialized = _isInitialized;
            // The wait window stays up until the script reports back through DocumentLoaded or
            // ErrorWhileLoading.
            IsLoading = true;
            await InvokeAsync(StateHasChanged);

            // Url is never empty at this point, so a viewer that has not started yet is started by
            // InitializeViewer; only an already running viewer takes the reload branch.
            if (!await InitializeViewer() && wasInitialized && PdfViewerJsInterop is not null)
            {
                await PdfViewerJsInterop.SetSearchWordsAsync(SearchWords);
                await PdfViewerJsInterop.LoadDocumentAsync(_objRef, Id, _scale, _rotation, Url);
            }
        }
        protected override Task OnInitializedSafeAsync()
        {
            // The ??= operators keep existing instances if this runs again.
            PdfViewerJsInterop ??= new PdfViewerJsInterop(Js);
            _objRef ??= DotNetObjectReference.Create(this);
            _rotation = Orientation == Orientation.Portrait ? 0 : -90;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Rotation changes are sent only after IsRenderComplete, once the script viewer element
        /// exists, and only when Orientation differs from the last value applied.
        /// </summary>
        protected override async Task OnParametersSetSafeAsync()
        {
            if (IsRenderComplete)
            {
                if (Orientation.Equals(_oldOrientation) == false)
                {
                    _oldOrientation = Orientation;
                    _rotation = Orientation == Orientation.Portrait ? 0 : -90;
                    if (PdfViewerJsInterop is not null)
                    {
                        await PdfViewerJsInterop.RotateAsync(_objRef, Id, _rotation);
                    }
                }
            }
        }
        /// <summary>
        /// The first StateHasChanged lets the toolbar show the page count before the
        /// OnDocumentLoaded handler runs; loading is cleared only after that handler finishes.
        /// </summary>
        [JSInvokable]
        public async Task DocumentLoaded(PdfViewerModel pdfViewerModel)
        {
            if (pdfViewerModel == null)
            {
                return;
            }
            _pageNumber = pdfViewerModel.PageNumber;
            _pagesCount = pdfViewerModel.PagesCount;
            PdfViewerJsInterop?.ZoomFitAsync();
            StateHasChanged();
            if (OnDocumentLoaded.HasDelegate)
            {
                await OnDocumentLoaded.InvokeAsync(new PdfViewerEventArgs(_pageNumber, _pagesCount));
            }
            IsLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// Only an InvalidPDFException produces a message box; any other error, or a null one, just
        /// clears the loading state.
        /// </summary>
        [JSInvokable]
        public void ErrorWhileLoading(PdfViewerError error)
        {
            if (error != null && error.ErrorName == "InvalidPDFException")
            {
                if (StateProvider.GetMessageBoxHandler() is SmMessageBox smMessage)
                {
                    smMessage.ShowMessageBoxAsync("Das Dateiformat kann mit diesem Viewer nicht dargestellt werden.", MessageType.Information, MessageBoxButtons.Ok);
                }
            }
            IsLoading = false;
            StateHasChanged();
        }

        /// <summary>
        /// A null link from the script is ignored instead of being forwarded to the handler.
        /// </summary>
        [JSInvokable]
        public async Task OnAnnotationLinkClicked(PdfAnnotationLink link)
        {
            if (link == null)
            {
                return;
            }
            if (OnAnnotationClicked.HasDelegate)
            {
                await OnAnnotationClicked.InvokeAsync(link);
            }
        }

        /// <summary>
        /// Called by the script when the page changes; it updates the counters and raises
        /// OnPageChanged without re-rendering here.
        /// </summary>
        [JSInvokable]
        public void SetPdfViewerMetaData(PdfViewerModel pdfViewerModel)
        {
            if (pdfViewerModel == null)
            {
                return;
            }
            _pageNumber = pdfViewerModel.PageNumber;
            _pagesCount = pdfViewerModel.PagesCount;
            if (OnPageChanged.HasDelegate)
            {
                OnPageChanged.InvokeAsync(new PdfViewerEventArgs(_pageNumber, _pagesCount));
            }
        }

        private async Task FirstPageAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.FirstPageAsync(_objRef, Id);
        }

        /// <summary>
        /// Level 8 maps to 100% in GetZoomPercentage.
        /// </summary>
        private int _defaultZoomLevel = 8;

        /// <summary>
        /// Maps a zoom level to a percentage, with levels outside 1..17 falling back to 100; for
        /// example, level 10 gives 125, which the zoom methods turn into scale 1.25.
        /// </summary>
        private int GetZoomPercentage(int zoomLevel)
        {
            return zoomLevel switch
            {
                1 => 25,
                2 => 33,
                3 => 50,
                4 => 67,
                5 => 75,
                6 => 80,
                7 => 90,
                8 => 100,
                9 => 110,
                10 => 125,
                11 => 150,
                12 => 175,
                13 => 200,
                14 => 250,
                15 => 300,
                16 => 400,
                17 => 500,
                _ => 100
            };
        }

        /// <summary>
        /// Upper bound checked by ZoomInAsync; together with _minZoomLevel it keeps _zoomLevel
        /// inside the range that GetZoomPercentage maps.
        /// </summary>
        private int _maxZoomLevel = 17;

        private int _minZoomLevel = 1;

        private async Task LastPageAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.LastPageAsync(_objRef, Id);
        }

        private async Task NextPageAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.NextPageAsync(_objRef, Id);
        }

        /// <summary>
        /// Values outside 1.._pagesCount jump to page 1. With 5 pages, entering 9 goes to page 1.
        /// Before any document has loaded, _pagesCount is 0, so every value goes to page 1.
        /// </summary>
        private async Task PageNumberChangedAsync(int value)
        {
            if (PdfViewerJsInterop is null) return;
            if (value < 1 || value > _pagesCount)
            {
                _pageNumber = 1;
            }
            else
            {
                _pageNumber = value;
            }
            await PdfViewerJsInterop.GotoPageAsync(_objRef, Id, _pageNumber);
        }

        private async Task PreviousPageAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.PreviousPageAsync(_objRef, Id);
        }

        private async Task PrintAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.PrintAsync(_objRef, Id, Url);
        }

        /// <summary>
        /// Restores level 8 and scale 1.0 and keeps the percentage label in step.
        /// </summary>
        private async Task ResetZoomAsync()
        {
            if (PdfViewerJsInterop is null) return;
            _zoomLevel = _defaultZoomLevel;
            int zoomPercentage = GetZoomPercentage(_defaultZoomLevel);
            _zoomPercentage = $"{zoomPercentage}%";
            _scale = zoomPercentage * 0.01;
            await PdfViewerJsInterop.ZoomInOutAsync(_objRef, Id, _scale);
        }

        /// <summary>
        /// SetOrientation derives Orientation from _rotation, which this method does not change, so
        /// the orientation reflects the last rotation set on the C# side.
        /// </summary>
        private async Task RotateClockwiseAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.RotateClockwiseAsync();
            SetOrientation();
        }

        private async Task RotateCounterclockwiseAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.RotateCounterClockwiseAsync();
            SetOrientation();
        }

        /// <summary>
        /// Sets _oldOrientation together with Orientation, so the next OnParametersSetSafeAsync
        /// sees no change and sends no rotation. Any rotation other than 0 or -90 leaves both
        /// unchanged.
        /// </summary>
        private void SetOrientation()
        {
            if (_rotation == 0)
            {
                _oldOrientation = Orientation = Orientation.Portrait;
            }
            else if (_rotation == -90)
            {
                _oldOrientation = Orientation = Orientation.Landscape;
            }
        }

        /// <summary>
        /// Toggles the orientation and sends the absolute rotation, 0 or -90, rather than a
        /// relative turn.
        /// </summary>
        private async Task SwitchOrientationAsync()
        {
            if (PdfViewerJsInterop is null) return;
            _oldOrientation = Orientation;
            Orientation = Orientation == Orientation.Portrait ? Orientation.Landscape : Orientation.Portrait;
            _rotation = Orientation == Orientation.Portrait ? 0 : -90;
            await PdfViewerJsInterop.RotateAsync(_objRef, Id, _rotation);
        }

        /// <summary>
        /// Steps one level up unless already at 17; for example, level 8 becomes 9, which gives
        /// "110%" and scale 1.1.
        /// </summary>
        private async Task ZoomInAsync()
        {
            if (_zoomLevel == _maxZoomLevel || PdfViewerJsInterop is null) return;
            _zoomLevel++;
            int zoomPercentage = GetZoomPercentage(_zoomLevel);
            _zoomPercentage = $"{zoomPercentage}%";
            _scale = zoomPercentage * 0.01;
            await PdfViewerJsInterop.ZoomInOutAsync(_objRef, Id, _scale);
        }

        /// <summary>
        /// Steps one level down unless already at 1; for example, level 8 becomes 7, which gives
        /// "90%" and scale 0.9.
        /// </summary>
        private async Task ZoomOutAsync()
        {
            if (_zoomLevel == _minZoomLevel || PdfViewerJsInterop is null) return;
            _zoomLevel--;
            int zoomPercentage = GetZoomPercentage(_zoomLevel);
            _zoomPercentage = $"{zoomPercentage}%";
            _scale = zoomPercentage * 0.01;
            await PdfViewerJsInterop.ZoomInOutAsync(_objRef, Id, _scale);
        }

        private async Task ZoomFitAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.ZoomFitAsync();
        }

        private async Task FitToPageAsync()
        {
            if (PdfViewerJsInterop is null) return;
            await PdfViewerJsInterop.FitToPageAsync();
        }

        /// <summary>
        /// Does nothing unless Rect holds at least four numbers; the first four go to the script
        /// together with the page and the padding.
        /// </summary>
        public async Task ZoomToAnnotationAsync(PdfAnnotationLink link, double padding = 0.5)
        {
            if (PdfViewerJsInterop is null || link.Rect is null || link.Rect.Length < 4)
                return;

            await PdfViewerJsInterop.ZoomToRectAsync(link.PageNumber, link.Rect[0], link.Rect[1], link.Rect[2], link.Rect[3], padding);
        }

        /// <summary>
        /// Zoom label kept in step with _scale by every zoom method except the fit methods.
        /// </summary>
        private string _zoomPercentage = "100%";

        /// <summary>
        /// Scale factor where 1 means 100%; it is passed at initialization and on every reload, so
        /// a new document keeps the current zoom.
        /// </summary>
        double _scale = 1;
        int _zoomLevel = 8;

        /// <summary>
        /// Null before OnInitializedSafeAsync and after disposal, which is why every handler checks
        /// it first.
        /// </summary>
        private PdfViewerJsInterop? PdfViewerJsInterop
        {
            get; set;
        }

        [Inject]
        private IAccountManagement StateProvider
        {
            get; set;
        } = default!;

        [Inject]
        private Common.Icons.IImageCacheService ImageCacheService
        {
            get; set;
        } = default!;

        [Inject]
        private IHelperService HelperService { get; set; } = default!;

        [Inject]
        private ICameraService CameraService
        {
            get; set;
        } = default!;

        [Inject]
        private Loading.SplashScreenHandler Splash
        {
            get; set;
        } = default!;

        [Inject]
        private Common.Logging.MemoryLogger Logger
        {
            get; set;
        } = default!;

        [Inject]
        private Common.DisplaySettings.ThemeFactory ThemesFactory
        {
            get; set;
        } = default!;

        [Inject]
        private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling
        {
            get; set;
        } = default!;

        [Inject]
        private DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;

        [Inject]
        private PririDex.SharedComponents.Services.ClipboardService ClipboardService
        {
            get; set;
        } = default!;

        [Inject]
        private Common.Objects.Seltavan.BasicObjectManager Bom
        {
            get; set;
        } = default!;

        [Inject]
        private Common.Infrastructure.ISeltavanClientClient SeltavanClient
        {
            get; set;
        } = default!;

        [Inject]
        private IJSRuntime Js { get; set; } = default!;

        /// <summary>
        /// ObjectId and ClassId are used only when LoadDocument receives an empty url.
        /// </summary>
        public int? ObjectId { get; set; } = null;
        public int? ClassId { get; set; } = null;

        /// <summary>
        /// Setting true shows the wait window and setting false cancels it; both do nothing while
        /// _waitWindow is null.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {

                _isLoading = value;
                if (value)
                {
                    _waitWindow?.ShowWindow();
                }
                else
                {
                    _waitWindow?.CancelShowWindow();
                }
            }
        }
    }
}
