/*
 * A modal Blazor window that gets login data from a camera-scanned barcode, or from a code typed
 * by hand in dev mode, and passes the parsed result to the parent through OnLoginReceived. The
 * render tree builds a Telerik window with a cancel button. Only while IsVisible is true does it
 * also render the ZXing barcode reader, whose instance is captured into _reader. The scanner
 * callback and the manual accept button both lead to HandleBarcodeTextAsync. That method stops
 * decoding, tries the QR login payload format first, and otherwise splits the text on "?=" into
 * login, password and URL. Cancel clears IsVisible and reports the change through
 * IsVisibleChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests.QrLogin;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Barcode;

public class BarcodeLoginWindow : ComponentBase
{
    /// <summary>
    /// Set by the reference capture when the reader renders. It is null before that, so every
    /// method that uses it checks for null first.
    /// </summary>
    private BlazorBarcodeScanner.ZXing.JS.BarcodeReader _reader = null!;
    /// <summary>
    /// Position in the reader's VideoInputDevices list, advanced by OnVideoSourceNext and wrapped
    /// back to 0 past the end.
    /// </summary>
    private Int32 _currentVideoSourceIdx;
    /// <summary>
    /// Passed to the reader as nullable StreamWidth and StreamHeight, separate from the fixed 375
    /// by 540 VideoWidth and VideoHeight.
    /// </summary>
    private int _streamWidth = 720, _streamHeight = 540;
    /// <summary>
    /// Last text handed to HandleBarcodeTextAsync, with null turned into an empty string before
    /// parsing.
    /// </summary>
    private string _localBarcodeText = string.Empty;
    /// <summary>
    /// Two-way bound to the manual-entry input and cleared by AcceptManualCodeAsync before the code
    /// is processed.
    /// </summary>
    private string _manualCode = string.Empty;
    private string _imgSrc = string.Empty;
    /// <summary>
    /// Holds the message from the most recent reader error event.
    /// </summary>
    private string _lastError = string.Empty;

    private TelerikWindow _window = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikWindow>(0);
        __builder.AddComponentParameter(1, "Class", "bclogin-window");
        __builder.AddComponentParameter(2, "Width", WidthStyle);
        __builder.AddComponentParameter(3, "Height", WeightStyle);
        __builder.AddComponentParameter(4, "Size", Size);
        __builder.AddComponentParameter(5, "Modal", true);
        __builder.AddComponentParameter(6, "PersistContent", false);
        __builder.AddComponentParameter(7, "Visible", IsVisible);
        // The callback writes the window's new visibility straight into IsVisible.
        __builder.AddComponentParameter(8, "VisibleChanged", EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => IsVisible = __value, IsVisible)));
        __builder.AddAttribute(9, "WindowContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "style", "display: flex; width: 100%; height: 40px; align-items: center;");

            __builder2.OpenElement(12, "div");
            __builder2.AddAttribute(13, "style", "margin-left: 40px;");

            __builder2.OpenComponent<CoButton>(14);
            __builder2.AddComponentParameter(15, "Caption", "Abbrechen");
            __builder2.AddComponentParameter(16, "ImageFile", "forbidden.ico");
            __builder2.AddComponentParameter(17, "Width", 150);
            __builder2.AddComponentParameter(18, "Height", 32);
            __builder2.AddComponentParameter(19, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left);
            __builder2.AddComponentParameter(20, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
            __builder2.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();

            __builder2.AddMarkupContent(22, "\r\n        ");
            __builder2.OpenElement(23, "div");
            __builder2.AddAttribute(24, "style", "width: 100%; height: calc(100% - 40px);");

            // Rendering the reader only while visible means the camera starts automatically each
            // time the window opens and the reader leaves the tree when it closes.
            if (IsVisible)
            {
                // The manual code entry exists only in dev mode, so scanning is the only input
                // path otherwise.
                if (ConfigurationHelper.IsDevMode)
                {
                    __builder2.OpenElement(25, "div");
                    __builder2.AddAttribute(26, "class", "bclogin-manual-entry");

                    __builder2.AddMarkupContent(27, "<label for=\"qr-login-manual-code\">Code manuell eingeben</label>\r\n                        ");

                    __builder2.OpenElement(28, "input");
                    __builder2.AddAttribute(29, "id", "qr-login-manual-code");
                    __builder2.AddAttribute(30, "value", BindConverter.FormatValue(_manualCode));
                    // Bound to onchange, so _manualCode updates when the input commits its value,
                    // not on every keystroke.
                    __builder2.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, __value => _manualCode = __value, _manualCode));

                    // Tells the renderer that the binder updates the input's value attribute, so
                    // re-renders do not overwrite what the user typed.
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();

                    __builder2.AddMarkupContent(32, "\r\n                        ");

                    __builder2.OpenElement(33, "button");
                    __builder2.AddAttribute(34, "id", "qr-login-manual-accept");
                    __builder2.AddAttribute(35, "type", "button");
                    __builder2.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptManualCodeAsync));
                    __builder2.AddMarkupContent(37, "Übernehmen");
                    __builder2.CloseElement();

                    __builder2.CloseElement();
                }

                __builder2.OpenComponent<BlazorBarcodeScanner.ZXing.JS.BarcodeReader>(38);
                __builder2.AddComponentParameter(39, "StartCameraAutomatically", true);
                __builder2.AddComponentParameter(40, "Title", "Login per Barcode");
                __builder2.AddComponentParameter(41, "VideoWidth", 375);
                __builder2.AddComponentParameter(42, "VideoHeight", 540);
                __builder2.AddComponentParameter(43, "StreamWidth", (int?)_streamWidth);
                __builder2.AddComponentParameter(44, "StreamHeight", (int?)_streamHeight);
                __builder2.AddComponentParameter(45, "OnBarcodeReceived", EventCallback.Factory.Create<BlazorBarcodeScanner.ZXing.JS.BarcodeReceivedEventArgs>(this, LocalReceivedBarcodeText));
                __builder2.AddComponentParameter(46, "OnErrorReceived", EventCallback.Factory.Create<BlazorBarcodeScanner.ZXing.JS.ErrorReceivedEventArgs>(this, LocalReceivedError));
                // Empty captions with ShowReset, ShowStart, ShowToggleTorch and ShowStop set to
                // false hide the reader's own buttons. Only the video and the result remain.
                __builder2.AddComponentParameter(47, "ButtonResetText", "");
                __builder2.AddComponentParameter(48, "ButtonStartText", "");
                __builder2.AddComponentParameter(49, "ButtonStopText", "");
                __builder2.AddComponentParameter(50, "ButtonToggleTorchText", "");
                __builder2.AddComponentParameter(51, "ShowReset", false);
                __builder2.AddComponentParameter(52, "ShowStart", false);
                __builder2.AddComponentParameter(53, "ShowToggleTorch", false);
                __builder2.AddComponentParameter(54, "ShowStop", false);
                __builder2.AddComponentParameter(55, "ShowResult", true);
                __builder2.AddComponentParameter(56, "TextWithoutDevices", "Suche nach Kameras");
                __builder2.AddComponentParameter(57, "LabelVideoDeviceListText", "Kamera: ");
                __builder2.AddComponentReferenceCapture(58, __value => _reader = (BlazorBarcodeScanner.ZXing.JS.BarcodeReader)__value);
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
        }));
        __builder.AddComponentReferenceCapture(59, __value => _window = (TelerikWindow)__value);
        __builder.CloseComponent();
    }

    [Parameter]
    public bool IsVisible { get; set; }
    [Parameter]
    public EventCallback<bool> IsVisibleChanged { get; set; }
    [Parameter]
    public EventCallback<LoginReceivedEventArgs> OnLoginReceived { get; set; }

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject]
    private IHelperService HelperService { get; set; } = null!;
    [Inject]
    private ICameraService CameraService { get; set; } = null!;
    [Inject]
    private SplashScreenHandler Splash { get; set; } = null!;
    [Inject]
    private MemoryLogger Logger { get; set; } = null!;
    [Inject]
    private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;
    [Inject]
    private BasicObjectManager Bom { get; set; } = null!;
    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject]
    private IJSRuntime Js { get; set; } = null!;
    /// <summary>
    /// Both sizes are "100%", so the window's dimensions come from the bclogin-window class and
    /// Size.
    /// </summary>
    private static string WidthStyle => "100%";
    private static string WeightStyle => "100%";

    /// <summary>
    /// Passed unchanged to the window's Size parameter.
    /// </summary>
    public string Size { get; set; } = null!;

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
    }

    /// <summary>
    /// Hides the window, tells the parent through IsVisibleChanged, then re-renders. Because
    /// IsVisible is false, the re-render removes the reader and its camera stream.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        IsVisible = false;
        await IsVisibleChanged.InvokeAsync(IsVisible);
        await InvokeAsync(StateHasChanged);
    }

    private Task LocalReceivedBarcodeText(BlazorBarcodeScanner.ZXing.JS.BarcodeReceivedEventArgs args)
    {
        return HandleBarcodeTextAsync(args.BarcodeText);
    }

    /// <summary>
    /// The code is copied and the field cleared before the await, so the input renders empty even
    /// while the login is being handled.
    /// </summary>
    private async Task AcceptManualCodeAsync()
    {
        var manualCode = _manualCode;
        _manualCode = string.Empty;

        await HandleBarcodeTextAsync(manualCode);
    }

    /// <summary>
    /// Shared end point for scanned and typed text. Decoding stops first so the scanner raises no
    /// further results while this one is handled. Nothing is parsed unless a parent has subscribed
    /// to OnLoginReceived.
    /// </summary>
    private async Task HandleBarcodeTextAsync(string barcodeText)
    {
        _localBarcodeText = barcodeText ?? string.Empty;

        if (_reader is not null)
        {
            await _reader.StopDecoding();
        }

        if (OnLoginReceived.HasDelegate)
        {
            string? login = null;
            string? password = null;
            string? url = null;
            string? code = null;
            string? qrBaseUrl = null;

            // The QR login payload format takes precedence. On success only Code and BaseUrl are
            // filled, and login, password and url stay null.
            if (QrLoginPayload.TryParse(_localBarcodeText, out var parsedBaseUrl, out var parsedCode))
            {
                qrBaseUrl = parsedBaseUrl;
                code = parsedCode;
            }
            else if (!string.IsNullOrWhiteSpace(_localBarcodeText) && _localBarcodeText.IndexOf("?=", StringComparison.Ordinal) > -1)
            {
                var parts = _localBarcodeText.Replace("?=", "\n").Split("\n", StringSplitOptions.None);

                if (parts.Length > 1)
                {
                    login = parts[0];
                    password = parts[1];
                }

                if (parts.Length > 2)
                {
                    url = parts[2];
                }
            }

            // ValidLogin is true when a code is present, or when both login and password are
            // non-blank. Text that fits neither format still raises the event, with all values
            // null and ValidLogin false.
            var loginReceivedEventArgs = new LoginReceivedEventArgs()
            {
                Login = login,
                Password = password,
                Url = url,
                Code = code,
                BaseUrl = qrBaseUrl,
                ValidLogin = !string.IsNullOrWhiteSpace(code) ||
                    (!string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(password))
            };

            await OnLoginReceived.InvokeAsync(loginReceivedEventArgs);
        }
    }

    /// <summary>
    /// Stores the frame returned by the reader's Capture in _imgSrc and re-renders. Nothing happens
    /// before the reader exists.
    /// </summary>
    private async Task CapturePicture()
    {
        if (_reader is not null)
        {
            _imgSrc = await _reader.Capture();
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Only records the message and does not trigger a re-render.
    /// </summary>
    private void LocalReceivedError(BlazorBarcodeScanner.ZXing.JS.ErrorReceivedEventArgs args)
    {
        _lastError = args.Message;
    }

    /// <summary>
    /// Steps to the next camera and wraps around. With three devices, index 2 becomes 3, resets to
    /// 0, and the first device is selected. With no devices the method returns without changing the
    /// index.
    /// </summary>
    private async Task OnVideoSourceNext(MouseEventArgs args)
    {
        if (_reader is not null)
        {
            var devices = _reader.VideoInputDevices.ToList();

            if (devices.Count == 0)
            {
                return;
            }

            _currentVideoSourceIdx = _currentVideoSourceIdx + 1;

            if (_currentVideoSourceIdx >= devices.Count)
            {
                _currentVideoSourceIdx = 0;
            }

            await _reader.SelectVideoInput(devices[_currentVideoSourceIdx]);
        }
    }

    /// <summary>
    /// Returns the position of the device whose DeviceId equals the reader's SelectedVideoInputId.
    /// If none matches, the loop runs out and the result equals the device count. For example, two
    /// devices with no match give 2. Without a reader the result is 0.
    /// </summary>
    private int SourceIndexFromId()
    {
        if (_reader is not null)
        {
            var devices = _reader.VideoInputDevices.ToList();
            var currentIndex = 0;

            for (; currentIndex < devices.Count; currentIndex++)
            {
                if (devices[currentIndex].DeviceId.Equals(_reader.SelectedVideoInputId))
                {
                    break;
                }
            }

            return currentIndex;
        }

        return 0;
    }
}
