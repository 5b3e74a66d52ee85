/*
 * Shows a modal camera window that answers barcode requests arriving through the Seltavan client
 * callback "ShowBarcodeScanner". Each request with a window id is queued in _message and makes the
 * window visible, and the BarcodeReader inside is rendered only while IsVisible is true. A decoded
 * barcode is searched for lines of the form SEP...E. If that yields keys, the oldest queued
 * request gets an Ok reply carrying them; otherwise decoding restarts. The cancel button answers
 * every queued request with Cancel, and after each render any requests beyond the first are
 * cancelled and an empty queue hides the window.
 */
using BlazorBarcodeScanner.ZXing.JS;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
namespace PririDex.SharedComponents.Barcode
{
    public class BarcodeWindow : ComponentBase
    {
        /// <summary>
        /// Camera stream resolution passed to the reader as StreamWidth and StreamHeight; the
        /// on-screen video uses the fixed 375 by 540 set in BuildRenderTree.
        /// </summary>
        readonly int _streamWidth = 720;
        readonly int _streamHeight = 540;
        string _localBarcodeText = string.Empty;
        string _imgSrc = string.Empty;
        string _lastError = string.Empty;
        /// <summary>
        /// Pending requests in arrival order. Index 0 is the request that a successful scan
        /// answers. Entries are only removed together with a call to SendCancelMessage or
        /// SendOkMessage for them.
        /// </summary>
        readonly List<ShowBarcodeScannerMessage> _message = new();
        BarcodeReader _reader;
        /// <summary>
        /// Position in the reader's VideoInputDevices list used by OnVideoSourceNext; it starts at
        /// 0 and wraps back to 0 past the last device.
        /// </summary>
        int _currentVideoSourceIdx;
        TelerikWindow _window;

        /// <summary>
        /// Drives both the window's Visible parameter and whether the BarcodeReader is rendered;
        /// the component also sets it itself when requests arrive or are answered.
        /// </summary>
        [Parameter] public bool IsVisible { get; set; }

        private static string WidthStyle => "100%";

        private static string WeightStyle => "100%";

        public string Size { get; set; }

        #region Inject
        [Inject] private IImageCacheService ImageCacheService { get; set; }
        [Inject] private IHelperService HelperService { get; set; }
        [Inject] private ICameraService CameraService { get; set; }
        [Inject] private SplashScreenHandler Splash { get; set; }
        [Inject] private MemoryLogger Logger { get; set; }
        [Inject] private ThemeFactory ThemesFactory { get; set; }
        [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
        [Inject] private ClipboardService ClipboardService { get; set; }
        [Inject] private BasicObjectManager Bom { get; set; }
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
        [Inject] private IJSRuntime Js { get; set; }
        #endregion

        #region Layout
        /// <summary>
        /// Builds the modal window with the cancel button and the barcode reader.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikWindow>(0);
            builder.AddComponentParameter(1, "Class", "bclogin-window");
            builder.AddComponentParameter(2, "Width", WidthStyle);
            builder.AddComponentParameter(3, "Height", WeightStyle);
            builder.AddComponentParameter(4, "Size", Size);
            builder.AddComponentParameter(5, "Modal", true);
            builder.AddComponentParameter(6, "PersistContent", false);
            builder.AddComponentParameter(7, "Visible", IsVisible);
            // Writes the window's own visibility changes back into IsVisible, so the next render
            // passes the same value back to the window.
            builder.AddComponentParameter(8, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
            builder.AddAttribute(9, "WindowContent", (RenderFragment)(content =>
            {
                content.OpenElement(10, "div");
                content.AddAttribute(11, "style", "display: flex; width: 100%; height: 40px; align-items: center;");
                content.OpenElement(12, "div");
                content.AddAttribute(13, "style", "margin-left: 40px;");
                content.OpenComponent<CoButton>(14);
                content.AddComponentParameter(15, "Caption", "Abbrechen");
                content.AddComponentParameter(16, "ImageFile", "forbidden.ico");
                content.AddComponentParameter(17, "Width", 150);
                content.AddComponentParameter(18, "Height", 32);
                content.AddComponentParameter(19, "ButtonIconPosition", IconPosition.Left);
                content.AddComponentParameter(20, "ButtonTextPosition", TextPosition.Center);
                // The button is wired to OnCancelClickHandler, which cancels all queued requests,
                // not just the current one.
                content.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnCancelClickHandler));
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();
                content.OpenElement(23, "div");
                content.AddAttribute(24, "style", "width: 100%; height: calc(100% - 40px);");
                // The reader exists only while the window is visible, so with
                // StartCameraAutomatically the camera starts each time the window opens and the
                // reader is removed when it hides.
                if (IsVisible)
                {
                    content.OpenComponent<BarcodeReader>(25);
                    content.AddComponentParameter(26, "StartCameraAutomatically", true);
                    content.AddComponentParameter(27, "Title", "Suche nach Objekten");
                    content.AddComponentParameter(28, "VideoWidth", 375);
                    content.AddComponentParameter(29, "VideoHeight", 540);
                    content.AddComponentParameter(30, "StreamWidth", _streamWidth);
                    content.AddComponentParameter(31, "StreamHeight", _streamHeight);
                    // Scans go to LocalReceivedBarcodeText and scanner errors go to
                    // LocalReceivedError.
                    content.AddComponentParameter(32, "OnBarcodeReceived", EventCallback.Factory.Create<BarcodeReceivedEventArgs>(this, LocalReceivedBarcodeText));
                    content.AddComponentParameter(33, "OnErrorReceived", EventCallback.Factory.Create<ErrorReceivedEventArgs>(this, LocalReceivedError));
                    content.AddComponentParameter(34, "ButtonResetText", string.Empty);
                    content.AddComponentParameter(35, "ButtonStartText", string.Empty);
                    content.AddComponentParameter(36, "ButtonStopText", string.Empty);
                    content.AddComponentParameter(37, "ButtonToggleTorchText", string.Empty);
                    content.AddComponentParameter(38, "ShowReset", false);
                    content.AddComponentParameter(39, "ShowStart", false);
                    content.AddComponentParameter(40, "ShowToggleTorch", false);
                    content.AddComponentParameter(41, "ShowStop", false);
                    content.AddComponentParameter(42, "ShowResult", true);
                    content.AddComponentParameter(43, "TextWithoutDevices", "Suche nach Kameras");
                    content.AddComponentParameter(44, "LabelVideoDeviceListText", "Kamera: ");
                    // _reader is used by the scan, capture and camera-switching methods, and each
                    // of them checks it for null first.
                    content.AddComponentReferenceCapture(45, reader => _reader = (BarcodeReader)reader);
                    content.CloseComponent();
                }
                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(46, window => _window = (TelerikWindow)window);
            builder.CloseComponent();
        }
        #endregion

        #region Override
        /// <summary>
        /// Performs the OnAfterRenderAsync operation.
        /// </summary>

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Only one request is served at a time, so every request queued behind the first is
            // answered with Cancel right away. Each entry is removed before the await, so it is
            // already out of the queue while its reply is being sent.
            while (_message.Count > 1)
            {
                var msg = _message[1];
                _message.RemoveAt(1);
                await SendCancelMessage(msg);
            }
            // An open window with no pending request is closed and rendered again.
            if (_message.Count == 0 && IsVisible)
            {
                IsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
            await base.OnAfterRenderAsync(firstRender);
        }
        /// <summary>
        /// Initializes the object instance.
        /// </summary>

        protected override async Task OnInitializedAsync()
        {
            // Once registered, the handler can receive requests at any time after initialization,
            // including while the window is hidden.
            await SeltavanClient.RegisterCallBackMethod("ShowBarcodeScanner", ShowBarcodeScanner);
            await base.OnInitializedAsync();
        }
        #endregion

        #region SOAP

        /// <summary>
        /// Performs the ShowBarcodeScanner operation.
        /// </summary>
        private async Task<string> ShowBarcodeScanner(string sender, string message)
        {
            // Deserializing runs on a worker thread, so the request is queued, IsVisible is set
            // again and the render is requested through InvokeAsync below.
            ShowBarcodeScannerMessage req = null;
            // The returned windowId becomes the callback's string result; an empty string means
            // the request was neither queued nor shown.
            var result = await Task.Run(() =>
            {
                string windowId = string.Empty;
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
                };
                // Malformed JSON makes Deserialize throw a JsonException, which leaves this method
                // before anything is queued.
                req = JsonSerializer.Deserialize<ShowBarcodeScannerMessage>(message, options);
                if (req != null)
                {
                    if (req.WindowId != null)
                    {
                        windowId = req.WindowId;
                    }
                }
                // A request without a window id is not queued and does not open the window,
                // because SendCancelMessage and SendOkMessage need a window id to reply.
                if (!string.IsNullOrWhiteSpace(windowId))
                {
                    IsVisible = true;
                }
                return windowId;
            });
            if (!string.IsNullOrWhiteSpace(result))
            {
                // The list is changed inside InvokeAsync, so it is only touched on the renderer's
                // synchronization context, where the handlers that read it also run.
                await InvokeAsync(() => _message.Add(req));
                IsVisible = true;
                await InvokeAsync(StateHasChanged);
            }
            return result;
        }
        /// <summary>
        /// Replies to one request with DialogResult.Cancel. It does nothing when no Seltavan client
        /// is available or the request has no window id. The reply is sent through CallMethodAsync
        /// with method ShowBarcodeScannerResult, addressed to the ClientId of the client from
        /// GetSeltavanClient. Visibility is left to the callers.
        /// </summary>
        private async Task SendCancelMessage(ShowBarcodeScannerMessage req)
        {
            var client = await SeltavanClient.GetSeltavanClient();
            if (client == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(req.WindowId))
            {
                return;
            }
            var clientHeader = new SeltavanClientHeader()
            {
                Recipient = client.ClientId,
                Method = "ShowBarcodeScannerResult",
            };
            var resp = new ShowBarcodeScannerResult();
            resp.DialogResult = DialogResult.Cancel;
            resp.WindowId = req.WindowId;
            // These are the same serializer options used for reading requests, so the custom
            // TypeConverter also applies to the reply.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
            };
            var jResp = JsonSerializer.Serialize(resp, options);
            await SeltavanClient.CallMethodAsync(clientHeader, jResp);
        }
        /// <summary>
        /// Works like SendCancelMessage but sends DialogResult.Ok with the scanned keys, then hides
        /// the window. Both early returns skip the hiding, so in those cases the window stays open.
        /// </summary>
        private async Task SendOkMessage(ShowBarcodeScannerMessage req, List<string> foundKeys)
        {
            var client = await SeltavanClient.GetSeltavanClient();
            if (client == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(req.WindowId))
            {
                return;
            }
            var clientHeader = new SeltavanClientHeader()
            {
                Recipient = client.ClientId,
                Method = "ShowBarcodeScannerResult",
            };
            var resp = new ShowBarcodeScannerResult();
            resp.DialogResult = DialogResult.Ok;
            resp.WindowId = req.WindowId;
            resp.Keys = foundKeys;
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
            };
            var jResp = JsonSerializer.Serialize(resp, options);
            await SeltavanClient.CallMethodAsync(clientHeader, jResp);
            IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
        #endregion

        /// <summary>
        /// Performs the OnCancelClickHandler operation.
        /// </summary>
        private async Task OnCancelClickHandler(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
        {
            while (_message.Count > 0)
            {
                var msg = _message[0];
                _message.RemoveAt(0);
                await SendCancelMessage(msg);
            }
            IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Performs the LocalReceivedBarcodeText operation.
        /// </summary>
        private async Task LocalReceivedBarcodeText(BarcodeReceivedEventArgs args)
        {
            // Decoding is stopped while the text is processed; every path that does not answer a
            // request starts it again.
            _localBarcodeText = args.BarcodeText;
            if (_reader != null)
            {
                await _reader.StopDecoding();
            }
            // Without a pending request the scan is discarded and decoding resumes.
            if (_message.Count > 0)
            {
                var liste = new List<string>();
                if (!string.IsNullOrWhiteSpace(_localBarcodeText))
                {
                    // Each line is checked on its own. Example: "SEP12-34E\r\nxyz" gives the line
                    // "SEP12-34E". It starts with SEP in any case, Substring(3) leaves "12-34E",
                    // the trailing E is dropped, and FindSpecificValues("12-34") returns
                    // ["12,34"].
                    var parts = _localBarcodeText.Replace("\r\n", "\n").Split("\n");
                    for (var i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Trim().ToUpper().StartsWith("SEP"))
                        {
                            var test = parts[i].Trim().Substring(3);
                            if (test.Trim().ToUpper().EndsWith("E"))
                            {
                                test = test.Trim().Substring(0, test.Trim().Length - 1);
                                liste.AddRange(FindSpecificValues(test));
                            }
                        }
                    }
                }
                // Only a scan that produced at least one key answers the oldest request.
                // SendOkMessage then hides the window, so decoding is not restarted here;
                // otherwise the reader keeps scanning for the same request.
                if (liste.Count > 0)
                {
                    var msg = _message[0];
                    _message.RemoveAt(0);
                    await SendOkMessage(msg, liste);
                }
                else
                {
                    if (_reader != null)
                    {
                        await _reader.StartDecoding();
                    }
                }
            }
            else
            {
                if (_reader != null)
                {
                    await _reader.StartDecoding();
                }
            }
        }
        /// <summary>
        /// Collects each digits, non-digits, digits run bounded by word boundaries and turns it
        /// into comma-separated digits. Example: "12-34 56/78" matches "12-34" and "56/78" and
        /// returns ["12,34", "56,78"]. In "12-34-56" only "12-34" matches, since the remaining
        /// "-56" has no leading digits. Input without such a run yields an empty list.
        /// </summary>
        static List<string> FindSpecificValues(string input)
        {
            var pattern = @"\b\d+[^\d]+\d+\b";
            var matches = Regex.Matches(input, pattern);
            var values = new List<string>();
            foreach (Match match in matches)
            {
                values.Add(ReplaceNonNumbersWithComma(match.Value));
            }
            return values;
        }
        /// <summary>
        /// Replaces each run of non-digits inside a digits, non-digits, digits match with a single
        /// comma, so "12 / 34" becomes "12,34".
        /// </summary>
        static string ReplaceNonNumbersWithComma(string input)
        {
            var pattern = @"\d+[^\d]+\d+";
            return Regex.Replace(input, pattern, match =>
            {
                return Regex.Replace(match.Value, @"[^\d]+", ",");
            });
        }

        /// <summary>
        /// Performs the CapturePicture operation.
        /// </summary>
        private async Task CapturePicture()
        {
            // Stores the string returned by the reader's Capture in _imgSrc and renders again;
            // without a reader nothing happens.
            if (_reader != null)
            {
                _imgSrc = await _reader.Capture();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Performs the LocalReceivedError operation.
        /// </summary>
        private void LocalReceivedError(ErrorReceivedEventArgs args)
        {
            // Only the latest error message is kept, and the decoding state is left unchanged.
            _lastError = args.Message;
        }

        /// <summary>
        /// Performs the OnVideoSourceNext operation.
        /// </summary>
        private async Task OnVideoSourceNext(Microsoft.AspNetCore.Components.Web.MouseEventArgs args)
        {
            // Switches to the next camera and wraps around to the first. Example: with 3 devices
            // and index 2, the index becomes 3, is reset to 0, and device 0 is selected. With no
            // devices it returns without touching the index.
            if (_reader != null)
            {
                var list = _reader.VideoInputDevices.ToList();
                if (list.Count == 0)
                {
                    return;
                }
                _currentVideoSourceIdx++;
                if (_currentVideoSourceIdx >= list.Count)
                {
                    _currentVideoSourceIdx = 0;
                }
                await _reader.SelectVideoInput(list[_currentVideoSourceIdx]);
            }
        }

        /// <summary>
        /// Performs the SourceIndexFromId operation.
        /// </summary>
        private int SourceIndexFromId()
        {
            // Returns the index of the device whose DeviceId equals SelectedVideoInputId. If none
            // matches, the loop runs out and list.Count is returned, for example 2 for two
            // devices; without a reader it returns 0.
            if (_reader != null)
            {
                var list = _reader.VideoInputDevices.ToList();
                int idx = 0;
                for (idx = 0; idx < list.Count; idx++)
                {
                    if (list[idx].DeviceId.Equals(_reader.SelectedVideoInputId))
                    {
                        break;
                    }
                }
                return idx;
            }
            return 0;
        }
    }
}
