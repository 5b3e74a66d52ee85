/*
 * Renders one profile-card button as a Telerik button inside a wrapper div, with a style block
 * scoped to a per-instance CSS class whose font, colours, alignment, margins and icon sizes come
 * from the control model. Update copies caption, alignment and font settings from the control on
 * every parameter set and on each UpdateUi event, and OnInitialized fixes the enabled and visible
 * states once. A click runs the configured command through the state provider or the card's object
 * data model, showing a spinner until it finishes. When OnExit contains '[', the button follows
 * the card's object data model and shown page, and runs that script in the background as
 * ON_DISPLAY after a settle delay. These runs are serialized across all buttons by a static
 * semaphore, and a result with the ONDISPLAY: prefix replaces the caption.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Enum;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Icons;
using System.ComponentModel;
using System.Text.Json;
using Telerik.Blazor.Components;
using static PririDex.SharedComponents.ProfileCard.Constants.ProfileCardConstants;
using static System.Net.WebRequestMethods;
using System.Drawing;
using System.Text.RegularExpressions;
using PririDex.Common.Objects;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.HelpFunctions;
using PririDex.SharedComponents.Services;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.DisplaySettings;
using Telerik.Blazor;
using Exception = System.Exception;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

public class SmButton : SmBaseControl, IDisposable
{
    // Serializes the ON_DISPLAY scripts of all buttons, so that the scripts of different buttons
    // do not run in parallel.
    private static readonly SemaphoreSlim DisplayScriptGate = new(1, 1);
    /// <summary>
    /// Compared ordinally. The rest of a result with this prefix becomes the caption markup; any
    /// other non-empty result is logged as a failed display script.
    /// </summary>
    const string DisplayScriptResultPrefix = "ONDISPLAY:";
    /// <summary>
    /// Each new schedule cancels the pending delay, so a burst of bulk updates or page changes
    /// collapses into one script run after 300 ms without a new trigger.
    /// </summary>
    const int DisplayScriptSettleMilliseconds = 300;
    /// <summary>
    /// Set from Control.Numeric in OnInitialized and read by IsEnabled and IsVisible in update
    /// mode; values other than 0, 1 and 2 leave it at Aktiv.
    /// </summary>
    private ButtonVisibility _btnVisUpdate = ButtonVisibility.Aktiv;
    /// <summary>
    /// Set from Control.Multiline in OnInitialized and read outside update mode, with the same
    /// 0/1/2 mapping and the same Aktiv default.
    /// </summary>
    private ButtonVisibility _btnVisView = ButtonVisibility.Aktiv;
    /// <summary>
    /// Read by GetLeftMargin and GetRightMargin alongside ImageFile: a margin applies if either one
    /// holds a value.
    /// </summary>
    string _imageBase64 = string.Empty;
    private TelerikButton? _mainControl;
    /// <summary>
    /// Markup produced by the last ON_DISPLAY run. While set, CaptionContent shows it instead of
    /// Caption; it is cleared when the displayed object changes or a run returns no prefixed
    /// result.
    /// </summary>
    private MarkupString? _displayCaption;
    /// <summary>
    /// The GUID in "N" format gives 32 hex digits, so every instance gets its own class name and
    /// the style block in BuildRenderTree affects only this button.
    /// </summary>
    private string StyleId { get; } = "SmButton-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Emitted as a second selector, so the hovered button keeps the same font, colour and layout
    /// rules.
    /// </summary>
    private string StyleIdHover =>  StyleId + ":hover";
    private string FontFamily { get; set; } = "'Tahoma'";
    private string FontSize { get; set; } = "10pt";
    /// <summary>
    /// Black until Update reads a colour from the font setting; GetTextColor may still swap it for
    /// a more readable colour.
    /// </summary>
    private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);
    private string FontWeight { get; set; } = "normal";
    private string FontStyle { get; set; } = "normal";
    private string TextDecorationLine { get; set; } = "normal";
    /// <summary>
    /// The raw pixel values of the view definition, e.g. Width 120 gives "120px"; both are read
    /// again on every render.
    /// </summary>
    private string Width => ControlModel.Control.Width + "px";
    private string Height => ControlModel.Control.Height + "px";
    private string Caption { get; set; } = string.Empty;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject]
    private IHelperService HelperService { get; set; } = default!;
    [Inject]
    private ICameraService CameraService { get; set; } = default!;
    [Inject]
    private SplashScreenHandler Splash { get; set; } = default!;
    [Inject]
    private MemoryLogger Logger { get; set; } = default!;
    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject]
    private ClipboardService ClipboardService { get; set; } = default!;
    [Inject]
    private BasicObjectManager Bom { get; set; } = default!;
    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// The sequence numbers are fixed per call site, as Blazor's diffing expects; keep them unique
    /// and constant when adding or moving elements. Structure: an outer div with id markers, a
    /// style element, then an inner div with the tooltip and double-click handling around the
    /// TelerikButton.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "sm-control", "SmButton");
        builder.AddAttribute(3, "sm-control-id", Id);

        // The style element is emitted on every render, so changed font, colour, margin or
        // BackColor values take effect at the next StateHasChanged.
        builder.OpenElement(4, "style");
        builder.AddMarkupContent(5, "\r\n        .");
        builder.AddContent(6, StyleId);
        builder.AddMarkupContent(7, ",\r\n        .");
        builder.AddContent(8, StyleIdHover);
        builder.AddMarkupContent(9, " {\r\n        font-family: '");
        builder.AddContent(10, FontFamily);
        builder.AddMarkupContent(11, "', 'Times New Roman'; /* Specify your desired font */\r\n        font-size: ");
        builder.AddContent(12, FontSize);
        builder.AddMarkupContent(13, "; /* Specify your desired font size */\r\n        color: ");
        // The configured colour may be replaced here by a readable colour computed against the
        // button's face fill.
        builder.AddContent(14, GetTextColor());
        builder.AddMarkupContent(15, ";\r\n        font-weight: ");
        builder.AddContent(16, FontWeight);
        builder.AddMarkupContent(17, ";\r\n        font-style: ");
        builder.AddContent(18, FontStyle);
        builder.AddMarkupContent(19, ";\r\n        text-decoration-line: ");
        builder.AddContent(20, TextDecorationLine);
        builder.AddMarkupContent(21, ";\r\n        display: inline-flex;\r\n        align-items: center; /* horizontal alignment: flex-start, center, flex-end */\r\n        justify-content: ");
        builder.AddContent(22, GetTextPositionValue());
        builder.AddMarkupContent(23, "; /* vertical alignment: flex-start, center, flex-end */\r\n        position: relative;\r\n        width: ");
        builder.AddContent(24, Width);
        builder.AddMarkupContent(25, ";\r\n        height: ");
        builder.AddContent(26, Height);
        // The kendo spacing variables are used with 4px and 8px fallbacks, so the padding stays
        // dense even when a theme does not define them.
        builder.AddMarkupContent(27, ";\r\n        overflow: hidden; /* Ensure content stays within the button */\r\n        box-sizing: border-box; /* Ensure padding is included in width calculations */\r\n        /* Pin the dense padding of the Default theme (4px 8px). The button width and height come from the view\r\n           definition (often 25x25 for icon buttons); Material's larger button padding (spacing-6 = 24px) made such\r\n           buttons 50px wide so that they overlapped the neighbouring fields (WD-10). */\r\n        padding-block: var(--kendo-spacing-1, 4px);\r\n        padding-inline: var(--kendo-spacing-2, 8px);\r\n        }\r\n\r\n        /* Icon on the left */\r\n        .");
        builder.AddContent(28, StyleId);
        builder.AddMarkupContent(29, " .icon-left {\r\n        position: absolute;\r\n        top: 35%;\r\n        transform: translateY(-35%);\r\n        left: 1px; /* Adjust based on desired spacing */\r\n\r\n        /* height: ");
        builder.AddContent(30, GetIconSize());
        builder.AddMarkupContent(31, ";  Adjust based on icon size */\r\n        /* width: ");
        builder.AddContent(32, GetIconSize());
        builder.AddMarkupContent(33, ";  Adjust based on icon size */\r\n        /* margin-right: ");
        builder.AddContent(34, GetIconSize());
        builder.AddMarkupContent(35, ";  Margin between the icon and text */\r\n        }\r\n\r\n        /* Icon on the right */\r\n        .");
        builder.AddContent(36, StyleId);
        builder.AddMarkupContent(37, " .icon-right {\r\n        position: absolute;\r\n        top: 35%;\r\n        transform: translateY(-35%);\r\n        right: 1px;\r\n        }\r\n\r\n        /* Icon in the center (this will compete with text, consider using background-image on the button instead) */\r\n        .");
        builder.AddContent(38, StyleId);
        builder.AddMarkupContent(39, " .icon-center {\r\n        position: absolute;\r\n        left: 50%;\r\n        top: 35%;\r\n        transform: translate(-50%, -35%);\r\n        margin-left: auto;\r\n        margin-right: auto;\r\n        }\r\n\r\n\r\n        .");
        builder.AddContent(40, StyleId);
        builder.AddMarkupContent(41, " .button-text {\r\n        text-align: ");
        builder.AddContent(42, GetTextPositionClass());
        builder.AddMarkupContent(43, ";\r\n        display: block;\r\n        width: ");
        // CalcWidth returns its value with the trailing semicolon already attached, which is why
        // the markup after it starts with a line break and no semicolon.
        builder.AddContent(44, CalcWidth());
        builder.AddMarkupContent(45, "\r\n        margin-left: ");
        builder.AddContent(46, GetLeftMargin());
        builder.AddMarkupContent(47, ";\r\n        margin-right: ");
        builder.AddContent(48, GetRightMargin());
        builder.AddMarkupContent(49, ";\r\n        white-space: pre-wrap;\r\n        height: 100%;\r\n        text-overflow: ellipsis;\r\n        }\r\n\r\n        .");
        builder.AddContent(50, StyleId);
        builder.AddMarkupContent(51, " .icon-container {\r\n        /* Vertically center the icon within the container */\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        /* Adjust the margin as needed */\r\n        margin-right: 0px; /* Space between icon and text */\r\n        }\r\n\r\n        .");
        builder.AddContent(52, StyleId);
        builder.AddMarkupContent(53, " .text-container {\r\n        /* Vertically center the text within the container */\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        flex-grow: 1; /* Allows the text container to fill the available space */\r\n        margin-left: ");
        builder.AddContent(54, GetLeftMargin());
        builder.AddMarkupContent(55, ";\r\n        margin-right: ");
        builder.AddContent(56, GetRightMargin());
        builder.AddMarkupContent(57, ";\r\n\r\n        }\r\n\r\n        .");
        builder.AddContent(58, StyleId);
        builder.AddMarkupContent(59, " .button-count {\r\n            /* Vertically center the text within the container */\r\n            color: ");
        builder.AddContent(60, GetCountColor());
        builder.AddMarkupContent(61, ";\r\n            font-weight: bold;\r\n        }\r\n\r\n        ");
        // Adds a background rule only when the button colour differs from the default, otherwise
        // nothing.
        builder.AddContent(62, GetIconBackColor());
        builder.CloseElement();

        builder.AddMarkupContent(63, "\r\n\r\n    ");

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "title", GetToolTip());
        builder.AddAttribute(66, "class", GetToolTipClass());
        builder.AddAttribute(67, "style", ControlStyle);
        // Added without a value, so it renders as a bare marker attribute.
        builder.AddAttribute(68, "data-pc-button");
        builder.AddAttribute(69, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoubleClick));
        builder.AddEventStopPropagationAttribute(70, "ondblclick", true);

        builder.OpenComponent<TelerikButton>(71);
        builder.AddComponentParameter(72, "Class", StyleId);
        // A null TabIndex becomes 0.
        builder.AddComponentParameter(73, "TabIndex", TabIndex.GetValueOrDefault());
        builder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickHandler));
        // Enabled and Visible are recomputed on each render, so a switch into or out of update
        // mode changes them on the next render.
        builder.AddComponentParameter(75, "Enabled", IsEnabled());
        builder.AddComponentParameter(76, "Visible", IsVisible());
        builder.AddAttribute(77, "ChildContent", (RenderFragment)(content =>
        {
            // Set by OnClickHandler while a click script runs. The icon and caption are replaced
            // by a small spinner, which also signals that the click is still being processed.
            if (_isExecutingScript)
            {
                content.OpenElement(78, "span");
                content.AddAttribute(79, "class", "button-text");
                content.OpenComponent<TelerikLoader>(80);
                content.AddComponentParameter(81, "Size", "sm");
                content.AddComponentParameter(82, "Type", LoaderType.InfiniteSpinner);
                content.CloseComponent();
                content.CloseElement();
                return;
            }

            content.OpenElement(83, "div");
            content.AddAttribute(84, "class", "icon-container");
            // The icon container is always emitted, but it is filled only for authenticated users
            // whose control names a non-blank image file.
            if (StateProvider.IsAuthenticated() && !string.IsNullOrWhiteSpace(ControlModel.Control.ImageFile))
            {
                // The extension check is case-insensitive through ToUpper: .svg files go to
                // SeltavanImage at the icon size, and every other file becomes an img whose URL
                // comes from GetImageUrl.
                if (ControlModel.Control.ImageFile.ToUpper().EndsWith(".SVG"))
                {
                    content.OpenElement(85, "span");
                    content.AddAttribute(86, "class", "button-icon " + GetIconPositionClass());
                    content.OpenComponent<SeltavanImage>(87);
                    content.AddComponentParameter(88, "SvgFilePath", ControlModel.Control.ImageFile);
                    content.AddComponentParameter(89, "Width", GetIconSize());
                    content.AddComponentParameter(90, "Height", GetIconSize());
                    content.CloseComponent();
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(91, "img");
                    content.AddAttribute(92, "src", GetImageUrl(ControlModel.Control.ImageFile));
                    content.AddAttribute(93, "class", "button-icon " + GetIconPositionClass());
                    content.CloseElement();
                }
            }
            content.CloseElement();

            // A positive view count is appended after the caption with group separators of the
            // current culture, e.g. 12345 gives " (12,345)" under en-US; zero or negative shows
            // only the caption.
            if (ControlModel.ViewCount > 0)
            {
                content.OpenElement(94, "span");
                content.AddAttribute(95, "class", "button-text");
                content.AddContent(96, CaptionContent);
                content.OpenElement(97, "span");
                content.AddAttribute(98, "class", "button-count");
                content.AddContent(99, " (" + ControlModel.ViewCount.ToString("#,##0") + ")");
                content.CloseElement();
                content.CloseElement();
                return;
            }

            content.OpenElement(100, "span");
            content.AddAttribute(101, "class", "button-text");
            content.AddContent(102, CaptionContent);
            content.CloseElement();
        }));
        // Keeps the rendered TelerikButton instance in _mainControl after each render.
        builder.AddComponentReferenceCapture(103, component => _mainControl = (TelerikButton)component);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Text width is the button width minus both margins and one icon step below the icon size.
    /// Example: Width 120, Height 30 and an image on the left give margin 14px and icon 24 (one
    /// step down 16), so the result is "calc(120px - 14px - 8px - 16px - 0px);". Without an image
    /// it is "calc(120px - 0px - 16px - 0px);".
    /// </summary>
    string CalcWidth()
    {
        var width = "calc(" + Width + " - " + GetLeftMargin() + " - " + CalcIconSize(-1) + "px - " + GetRightMargin() + ");";

        if (StateProvider.IsAuthenticated() && !string.IsNullOrWhiteSpace(ControlModel.Control.ImageFile) && ButtonIconPosition == IconPosition.Left)
        {
            // GetIconSizeAsInt only returns 16, 24, 32 or 48, so one of these branches always
            // applies. It adds an 8px gap for the two smaller sizes and 10px for the larger ones.
            if (GetIconSizeAsInt() == 16)
            {
                width = "calc(" + Width + " - " + GetLeftMargin() + " - 8px - " + CalcIconSize(-1) + "px - " + GetRightMargin() + ");";
            }
            else if (GetIconSizeAsInt() == 24)
            {
                width = "calc(" + Width + " - " + GetLeftMargin() + " - 8px - " + CalcIconSize(-1) + "px - " + GetRightMargin() + ");";
            }
            else if (GetIconSizeAsInt() == 32)
            {
                width = "calc(" + Width + " - " + GetLeftMargin() + "- 10px - " + CalcIconSize(-1) + "px - " + GetRightMargin() + ");";
            }
            else if (GetIconSizeAsInt() == 48)
            {
                width = "calc(" + Width + " - " + GetLeftMargin() + " - 10px - " + CalcIconSize(-1) + "px - " + GetRightMargin() + ");";
            }
        }

        return width;
    }

    string GetTextPositionClass()
    {
        // Values for CSS text-align; any other enum value falls back to center.
        return ButtonTextPosition switch
        {
            TextPosition.Left => "left",
            TextPosition.Right => "right",
            TextPosition.Center => "center",
            _ => "center"
        };
    }
    /// <summary>
    /// Only Deaktiviert disables the button. Update mode reads the Numeric-based state, view mode
    /// the Multiline-based one.
    /// </summary>
    private bool IsEnabled()
    {
        var isEnabled = true;
        if (ControlModel.IsInUpdateMode)
        {
            if (_btnVisUpdate == ButtonVisibility.Deaktiviert)
            {
                isEnabled = false;
            }
        }
        else
        {
            if (_btnVisView == ButtonVisibility.Deaktiviert)
            {
                isEnabled = false;
            }
        }

        return isEnabled;
    }
    /// <summary>
    /// Ausgeblendet in the state for the current mode hides the button.
    /// </summary>
    private bool IsVisible()
    {
        var isVisible = true;
        if (ControlModel.IsInUpdateMode)
        {
            if (_btnVisUpdate == ButtonVisibility.Ausgeblendet)
            {
                isVisible = false;
            }
        }
        else
        {
            if (_btnVisView == ButtonVisibility.Ausgeblendet)
            {
                isVisible = false;
            }
        }

        // Without any right on the control (Keine), the button is hidden in both modes, even when
        // its state says Aktiv.
        if (isVisible && GetControlRight() == PcRightType.Keine)
        {
            isVisible = false;
        }

        return isVisible;
    }

    string GetToolTip()
    {
        var retval = string.Empty;
        // Null-safe, so an unset model simply yields no tooltip.
        if (ControlModel?.Control != null && !string.IsNullOrWhiteSpace(ControlModel.Control.Hint))
        {
            retval = ControlModel.Control.Hint;
        }

        return retval;
    }

    string GetToolTipClass()
    {
        // The tooltip CSS class is added only in PC device mode; on other devices only the title
        // attribute remains.
        if (!string.IsNullOrWhiteSpace(GetToolTip()) && ControlModel?.Control != null && StateManagement?.DeviceMode == DeviceClass.Pc)
        {
            return "sm-tooltip-pc";
        }

        return string.Empty;
    }

    /// <summary>
    /// Any '[' in OnExit marks it as a display script; OnExit is then run as the ON_DISPLAY
    /// command, and the click handling and tracking depend on this check.
    /// </summary>
    private bool HasDisplayScript => ControlModel.Control.OnExit.Contains('[');
    [Parameter]
    public Telerik.Blazor.Components.TelerikTabStrip? TabRef { get; set; }
    [Parameter]
    public IconPosition ButtonIconPosition { get; set; }
    [Parameter]
    public TextPosition ButtonTextPosition { get; set; } = TextPosition.Center;

    /// <summary>
    /// Re-evaluated on each render, so a new _displayCaption or Caption shows at once. The markup
    /// string wins over the plain caption.
    /// </summary>
    private RenderFragment CaptionContent => builder =>
    {
        if (this._displayCaption is { } rendered)
        {
            builder.AddContent(0, rendered);
            return;
        }

        builder.AddContent(1, this.Caption);
    };
    
    [Parameter]
    public string Token { get; set; } = default!;
    [Parameter]
    public int ZIndex { get; set; } = 1;
    [Parameter]
    public int? TabIndex { get; set; }
    [Parameter]
    public EventCallback<MouseEventArgs> ButtonClicked { get; set; }
    [Parameter]
    public IAccountManagement? StateManagement { get; set; }

    /// <summary>
    /// Sends only when ExecGenericOnDisplay is set and a callback is registered. Everything up to
    /// and including the first '|' is removed, e.g. "A|B|C" sends "B|C"; the request carries the
    /// callback registration so the client can answer.
    /// </summary>
    async Task UpdateViewButton()
    {
        if (ControlModel?.Control == null)
        {
            return;
        }

        if (!ControlModel.Control.ExecGenericOnDisplay || !_clientRegistered)
        {
            return;
        }

        var generic = ControlModel.Control.GenericEnter;
        if (generic.IndexOf("|", StringComparison.Ordinal) > -1)
        {
            generic = generic[(generic.IndexOf("|", StringComparison.Ordinal) + 1)..];
        }

        var val = new ButtonViewRequest
        {
            CallBack = _callBackRegistration,
            Generic = generic
        };
        // The custom TypeConverter is added so the request serializes in the form the client side
        // reads.
        var options = new JsonSerializerOptions { WriteIndented = false };
        options.Converters.Add(new PririDex.Common.Objects.Seltavan.TypeConverter());
        var data = System.Text.Json.JsonSerializer.Serialize(val, options);

        await PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "UpdateButtonViewCount", data, false);
    }

    /// <summary>
    /// Starts at int.MinValue so that the first count received always differs and triggers a
    /// render.
    /// </summary>
    int _currentCount = int.MinValue;
    string _callBackRegistration = string.Empty;

    /// <summary>
    /// Handles the client's answer: the body is a ButtonViewRequest in JSON. A render is requested
    /// only when a count is present and differs from the last one; "RESULT" is returned in every
    /// case.
    /// </summary>
    async Task<string> UpdateWindowMessage(string sender, string showMessageBoxMessage)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        options.Converters.Add(new PririDex.Common.Objects.Seltavan.TypeConverter());
        var counter = System.Text.Json.JsonSerializer.Deserialize<ButtonViewRequest>(showMessageBoxMessage, options);

        if (counter != null && counter.Count.HasValue)
        {
            int count = counter.Count.Value;
            if (count != _currentCount)
            {
                _currentCount = count;
                // Runs through InvokeAsync because the callback may arrive outside the renderer's
                // context.
                await InvokeAsync(StateHasChanged);
            }
        }

        return "RESULT";
    }

    // Double clicks on a button do nothing and are not passed on to the parent elements.
    async Task DoubleClick(MouseEventArgs obj) => await Task.CompletedTask;

    async Task OnClickHandler(MouseEventArgs e)
    {
        // With neither command configured nothing happens, and ButtonClicked is not raised either.
        if (string.IsNullOrEmpty(ControlModel.Control.OnEnter) && string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
        {
            return;
        }


        // OnEnter takes precedence over GenericEnter; GenericEnter is given the "Generik:" prefix
        // so both go through the same checks below.
        var command = string.Empty;
        if (!string.IsNullOrEmpty(ControlModel.Control.OnEnter))
        {
            command = ControlModel.Control.OnEnter;
        }
        else if (!string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
        {
            command = "Generik:" + ControlModel.Control.GenericEnter;
        }

        var pcPm = ControlModel.ProfileCardPage;

        if (!string.IsNullOrEmpty(command) && command.ToUpper().StartsWith("GENERIK:"))
        {
            // Substring(8) removes the eight characters of "GENERIK:" and the rest is split on
            // '|'. Example: "Generik:x|SwitchTab|2" gives ["x", "SwitchTab", "2"] and switches to
            // tab 2. This path returns even if the index does not parse, so no spinner, script or
            // ButtonClicked follows.
            var parameters = command.Substring(8).Split("|".ToCharArray());
            if (parameters.Length > 2)
            {
                if (parameters[1]?.Trim().ToUpper() == "SWITCHTAB")
                {
                    if (int.TryParse(parameters[2], out var tabIndex))
                    {
                        pcPm?.ProfileCard.SwitchToTabPage(tabIndex);
                    }
                    return;
                }
            }
        }

        // The execcommand: prefix is removed only for the checks below; the command passed on
        // keeps it.
        var isExecCommandPrefix = command.StartsWith("execcommand:", StringComparison.OrdinalIgnoreCase);
        var normalizedCommand = isExecCommandPrefix ? command.Substring("execcommand:".Length) : command;

        var isStd = normalizedCommand.IndexOf("STD.", StringComparison.OrdinalIgnoreCase) >= 0;
        var isUd = normalizedCommand.StartsWith("UD.", StringComparison.OrdinalIgnoreCase);
        var isGeneric = normalizedCommand.IndexOf("Generik:", StringComparison.OrdinalIgnoreCase) >= 0 && normalizedCommand.IndexOf("OPENVIEW", StringComparison.OrdinalIgnoreCase) >= 0;
        var isInUpdateMode = pcPm?.ProfileCard.IsInUpdateMode ?? false;

        // The user switch runs only for plain commands outside update mode: not for execcommand:,
        // STD. (anywhere), UD. (at the start) or Generik OPENVIEW commands.
        if (!isExecCommandPrefix && !isStd && !isUd && !isGeneric && !isInUpdateMode)
        {
            await SwitchUserHelper.ExecuteSwitchUserAsync(StateProvider, pcPm?.ProfileCard);
        }

        // The object comes from the card's data model; without a page or a model it stays null and
        // the command runs without an object.
        BasicObject? scriptObject = null;
        if (pcPm != null)
        {
            if (pcPm.ProfileCard is { ObjDataModel: not null })
            {
                scriptObject = pcPm.ProfileCard.ObjDataModel.GetBasicObject();
            }
        }

        // The displayed object is captured first: after the click the object is compared against this.
        var clickObject = CurrentDisplayObject();

        // The spinner and both script activities start before the render, and the finally block
        // below ends all three even if the script throws.
        _isExecutingScript = true;
        var viewScriptActivity = pcPm?.ProfileCard.ScriptActivity?.Begin(command);
        var pageScriptActivity = pcPm?.ScriptActivity.Begin(command);
        await InvokeAsync(StateHasChanged);
        try
        {
            var args = new PririDex.Common.Objects.ExecuteScriptArgs()
            {
                Command = command,
                Origin = pcPm
            };
            if (pcPm != null && pcPm.ProfileCard != null)
            {
                args.CallBackId = pcPm.ProfileCard.CallBackId;
            }

            // For a record of the class "Users", plain commands run without the object through
            // ExecuteCommandAsync. Generik:, execcommand: and .IXVONIX commands keep the object.
            // These prefix checks are case-sensitive, unlike the earlier ones.
            if (scriptObject != null && scriptObject.ClassId > 0)
            {
                var mgr = StateManagement?.GetClassManager();
                if (mgr != null)
                {
                    var clzz = await mgr.GetClassAsync(scriptObject.ClassId);
                    if (clzz != null && clzz.Name == "Users")
                    {
                        if (pcPm != null && (pcPm.ProfileCard?.ObjDataModel != null) &&
                            (!command.StartsWith("Generik:")) &&
                            (!command.StartsWith("execcommand:")) &&
                            (command.ToUpper().IndexOf(".IXVONIX", StringComparison.Ordinal) < 0))
                        {
                            scriptObject = null;
                        }
                    }
                }
            }

            // A null object here means a plain command: either no data model existed or the Users
            // rule above removed it.
            if (scriptObject == null)
            {
                await this.StateProvider.ExecuteCommandAsync(args);
            }
            else
            {
                // With a card data model and neither prefix, the script runs on that model with
                // the card's callback id; otherwise the state provider gets the object together
                // with the arguments.
                if (pcPm != null && (pcPm.ProfileCard?.ObjDataModel != null) && !command.StartsWith("Generik:") && !command.StartsWith("execcommand:"))
                {
                    if (StateProvider.IsMobileDevice)
                    {
                        // das dialog window "Seite wird geladen"
                        //muss ausgeschaltet werden wenn cockpit angezeigt wird
                        // die Buttons sind vom cockpit
                        // daher wird hier ein dummy aufruf gestartet von dem
                        // die awindows deaktivierung aktuell nur ausgelöst wird

                        await StateProvider.ExecuteCommandAsync(new Common.Objects.ExecuteScriptArgs()
                        {
                            Command = "This is just to hide the Cockpit",
                        });
                    }

                    // Runs after the mobile placeholder command has been sent, since that call is
                    // what closes the loading dialog.
                    await pcPm.ProfileCard.ObjDataModel.ExecuteScript(args, pcPm.ProfileCard.CallBackId);
                }
                else
                {
                    await this.StateProvider.ExecuteCommandAsync(scriptObject, args);
                }
            }
        }
        catch
        {
            // ignored
        }
        finally
        {
            // The flag is cleared before the render so that the spinner is replaced by the caption
            // again.
            _isExecutingScript = false;
            viewScriptActivity?.Dispose();
            pageScriptActivity?.Dispose();
            await InvokeAsync(StateHasChanged);

            // The state captured before the script decides the next step. If the same object is
            // still shown, the display script is forced to run again; if it changed, the tracking
            // events schedule the run.
            if (HasDisplayScript)
            {
                var afterClickObject = CurrentDisplayObject();
                if (clickObject == afterClickObject)
                {
                    // The object is still the same after the click (e.g. after a ONEXIT property operation):
                    // repeat the ON_DISPLAY script once, so the changed data is shown.
                    _displayScriptRerun = true;
                    ScheduleDisplayScript();
                }
            }
        }

        // Raised only after the script and its cleanup, never on the early-return paths above.
        if (ButtonClicked.HasDelegate)
        {
            await ButtonClicked.InvokeAsync(e);
        }
    }

    string GetImageUrl(string name)
    {
        // The size follows the control height, e.g. height 30 requests 24 px images.
        var iconSize = GetIconSizeAsInt();
        // .ico files (case-insensitive) go through MenuLoader.GetImageUrl; every other extension
        // through GetSpecialImageUrl.
        if (!name.ToUpper().EndsWith(".ICO"))
        {
            return MenuLoader.GetSpecialImageUrl(ImageCacheService, StateProvider, iconSize, name);
        }

        return MenuLoader.GetImageUrl(ImageCacheService, StateProvider, iconSize, name);
    }

    protected override void OnInitialized()
    {
        // The subscription is removed again in IDisposable.Dispose. Tracking starts here because
        // ControlModel must already be set to find the card and its data model.
        this.UpdateUi += UpdateUiHandler;
        StartDisplayScriptTracking();

        // Multiline
        if (ControlModel.Control.Multiline == 0)
        {
            _btnVisView = ButtonVisibility.Ausgeblendet;
        }
        else if (ControlModel.Control.Multiline == 1)
        {
            _btnVisView = ButtonVisibility.Deaktiviert;
        }
        else if (ControlModel.Control.Multiline == 2)
        {
            _btnVisView = ButtonVisibility.Aktiv;
        }

        // Numeric
        if (ControlModel.Control.Numeric == 0)
        {
            _btnVisUpdate = ButtonVisibility.Ausgeblendet;
        }
        else if (ControlModel.Control.Numeric == 1)
        {
            _btnVisUpdate = ButtonVisibility.Deaktiviert;
        }
        else if (ControlModel.Control.Numeric == 2)
        {
            _btnVisUpdate = ButtonVisibility.Aktiv;
        }
    }

    /// <summary>
    /// Every parameter set re-reads caption, alignment and font, so changes in the control model
    /// show up without re-initialising.
    /// </summary>
    protected override Task OnParametersSetSafeAsync()
    {
        Update();
        return Task.CompletedTask;
    }

    /// <summary>
    /// UpdateUi may be raised outside the renderer's context, so Update is marshalled through
    /// InvokeAsync.
    /// </summary>
    private async Task UpdateUiHandler(object? sender, PcControl e)
    {
        await InvokeAsync(Update);
    }

    void Update()
    {
        if (ControlModel?.Control != null)
        {
            // A caption of one whitespace character, or exactly "...", combined with an image file
            // leaves the button showing only the icon.
            if (ControlModel.Control.Caption.Length == 1 && ControlModel.Control.ImageFile.Length > 0 && string.IsNullOrWhiteSpace(ControlModel.Control.Caption))
            {
                Caption = string.Empty;
            }
            else if (ControlModel.Control is { Caption: "...", ImageFile.Length: > 0 })
            {
                Caption = string.Empty;
            }
            else
            {
                Caption = ControlModel.Control.Caption;
            }

            // IconAlign 0 is left and 2 is right. 1 centres the icon only when there is no caption
            // and otherwise puts it on the left; any other value keeps the current position.
            if (ControlModel.Control.IconAlign == 0)
            {
                ButtonIconPosition = IconPosition.Left;
            }
            else if (ControlModel.Control.IconAlign == 2)
            {
                ButtonIconPosition = IconPosition.Right;
            }
            else if (ControlModel.Control.IconAlign == 1)
            {
                if (!string.IsNullOrEmpty(Caption))
                {
                    ButtonIconPosition = IconPosition.Left;
                }
                else
                {
                    ButtonIconPosition = IconPosition.Center;
                }
            }

            // TextAlign values outside the three enum cases keep the current text position.
            if (ControlModel.Control.TextAlign == (int)TextAlign.Left)
            {
                ButtonTextPosition = TextPosition.Left;
            }
            else if (ControlModel.Control.TextAlign == (int)TextAlign.Center)
            {
                ButtonTextPosition = TextPosition.Center;
            }
            else if (ControlModel.Control.TextAlign == (int)TextAlign.Right)
            {
                ButtonTextPosition = TextPosition.Right;
            }
        }

        
        // Expects four comma-separated parts (family, size, Win32 colour, flags); any other count
        // keeps the defaults. Example: "Arial,9,255,TFFF" gives Arial, 9pt, red (FromWin32 reads
        // 0x00BBGGRR) and bold.
        var font = ControlModel.Control?.Font.Split(",", StringSplitOptions.None);
        if (font?.Length == 4)
        {
            this.FontFamily = font[0].Trim();
            this.FontSize = font[1].Trim() + "pt";
            // The third part must be an integer string, since Convert.ToInt32 throws on anything
            // else.
            this.Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(System.Convert.ToInt32(font[2])));

            font[3] = font[3].Trim();
            // The flag characters are, in order, bold, italic, strike-through and underline; any
            // character other than 'F' switches that style on. Flags shorter than four characters
            // leave all styles unchanged.
            if (font[3].Length >= 4)
            {
                if (font[3][0] != 'F')
                {
                    this.FontWeight = "bold";
                }
                else
                {
                    this.FontWeight = "normal";
                }

                if (font[3][1] != 'F')
                {
                    this.FontStyle = "italic";
                }
                else
                {
                    this.FontStyle = "normal";
                }


                // Both flags set give the combined value "underline line-through"; otherwise at
                // most one decoration applies.
                if (font[3][3] != 'F' && font[3][2] != 'F')
                {
                    this.TextDecorationLine = "underline line-through";
                }
                else
                {
                    if (font[3][3] != 'F')
                    {
                        this.TextDecorationLine = "underline";
                    }
                    else if (font[3][2] != 'F')
                    {
                        this.TextDecorationLine = "line-through";
                    }
                    else
                    {
                        this.TextDecorationLine = "normal";
                    }
                }
            }
        }

        // Called directly because Update already runs on the renderer's context, either from the
        // lifecycle or through InvokeAsync.
        this.StateHasChanged();

    }

    void IDisposable.Dispose()
    {
        // Pairs with the subscription in OnInitialized, so a disposed button no longer reacts to
        // UpdateUi.
        this.UpdateUi -= UpdateUiHandler;
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        // The tracking handlers are removed first, so that a late BulkUpdateCompleted or ShownPage
        // change cannot schedule a run on a disposed component.
        if (_displayScriptData != null)
        {
            _displayScriptData.BulkUpdateCompleted -= ScheduleDisplayScript;
            _displayScriptData = null;
        }

        if (_displayScriptCard != null)
        {
            _displayScriptCard.PropertyChanged -= DisplayScriptCard_PropertyChanged;
            _displayScriptCard = null;
        }

        // Cancelling the pending delay makes the waiting run return through
        // OperationCanceledException instead of running the script after disposal.
        _displayScriptDelay?.Cancel();
        _displayScriptDelay?.Dispose();
        _displayScriptDelay = null;

        // The flag is cleared before the await, so a second dispose call does not unregister the
        // callback again.
        if (_clientRegistered)
        {
            _clientRegistered = false;
            await SeltavanClient.UnRegisterCallBackMethod(_callBackRegistration);
        }

        await base.DisposeAsyncCore(disposing);
    }


    /// <summary>
    /// The delay of the most recent schedule; replaced and cancelled by each new schedule.
    /// </summary>
    CancellationTokenSource? _displayScriptDelay;
    ProfileCardModel? _displayScriptCard;
    ObjectDataModel? _displayScriptData;
    (int classId, int objectId) _displayScriptObject;
    /// <summary>
    /// Set after a click that left the same object on screen, so the next run goes ahead despite an
    /// unchanged object; cleared when that run starts.
    /// </summary>
    bool _displayScriptRerun;
    /// <summary>
    /// A generation counter: each started run takes the next number, and a run whose number is no
    /// longer current drops its result.
    /// </summary>
    int _displayScriptRun;
    bool _clientRegistered;
    bool _isExecutingScript;

    void StartDisplayScriptTracking()
    {
        // The ON_DISPLAY script runs again when the card finishes a bulk update or when the shown page changes.
        if (!HasDisplayScript)
        {
            return;
        }
        // Both references are kept because their events are the triggers and the data model
        // supplies the current object.
        _displayScriptCard = ControlModel.ProfileCardPage?.ProfileCard;
        _displayScriptData = _displayScriptCard?.ObjDataModel;

        // Without a card or a data model, nothing is tracked. ScheduleDisplayScript then does
        // nothing, so no display script ever runs for this button.
        if (_displayScriptCard == null || _displayScriptData == null)
        {
            _displayScriptCard = null;
            _displayScriptData = null;
            return;
        }

        _displayScriptData.BulkUpdateCompleted += ScheduleDisplayScript;
        _displayScriptCard.PropertyChanged += DisplayScriptCard_PropertyChanged;
    }

    void DisplayScriptCard_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the shown page triggers; other property changes of the card are
        // ignored.
        if (e.PropertyName == nameof(ProfileCardModel.ShownPage))
        {
            ScheduleDisplayScript();
        }
    }

    (int classId, int objectId) CurrentDisplayObject() =>
        _displayScriptData != null ? (_displayScriptData.ClassId, _displayScriptData.ObjectId) : (0, 0);

    /// <summary>
    /// True for buttons without a page, on a flyout page or on the page currently shown by the card;
    /// false for buttons on a page that is kept in memory but not shown.
    /// </summary>
    bool IsOnShownPage()
    {
        // Flyout pages and buttons without a page always count as shown.
        var page = ControlModel.ProfileCardPage;
        if (page is null || page.IsFlyoutPage)
        {
            return true;
        }
        return _displayScriptCard?.ShownPage is null || ReferenceEquals(_displayScriptCard.ShownPage, page);
    }

    void ScheduleDisplayScript()
    {
        // A no-op when tracking never started, i.e. no display script or no data model.
        if (_displayScriptData == null)
        {
            return;
        }

        // Deliberately not awaited. InvokeAsync puts the run on the renderer's context, so every
        // caller (events, click, first render) returns at once.
        _ = InvokeAsync(RunDisplayScriptAfterSettleAsync);
    }

    async Task RunDisplayScriptAfterSettleAsync()
    {
        // A caption belonging to another object is cleared right away, before the delay, so stale
        // text is not shown while the new run is waiting.
        if (_displayCaption != null)
        {
            var current = CurrentDisplayObject();
            if (current != _displayScriptObject)
            {
                _displayCaption = null;
                StateHasChanged();
            }
        }

        // Cancels the pending delay of an earlier schedule; its run then returns from the catch
        // below, and only the latest schedule goes on.
        _displayScriptDelay?.Cancel();
        _displayScriptDelay?.Dispose();

        var delay = new CancellationTokenSource();
        _displayScriptDelay = delay;

        try
        {
            await Task.Delay(DisplayScriptSettleMilliseconds, delay.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var target = CurrentDisplayObject();
        // Skips when no object is loaded (id 0 or lower), or when this object already had a run
        // and no rerun was requested.
        if (target.objectId <= 0 || (target == _displayScriptObject && !_displayScriptRerun))
        {
            return;
        }

        // Hidden buttons and pages not shown are skipped without marking the object. A later
        // ShownPage change can therefore still run the script.
        if (!IsVisible() || !IsOnShownPage())
        {
            return;
        }

        var data = _displayScriptData;
        var object_ = data?.GetBasicObject();
        // The object taken from the model must match the ids read after the delay; otherwise the
        // model changed in between and the run is dropped.
        if (object_ == null || object_.ClassId != target.classId || object_.ObjectId != target.objectId)
        {
            return;
        }

        // The object is marked and the generation taken before waiting for the gate, so schedules
        // arriving meanwhile see a run already in progress for this object.
        _displayScriptObject = target;
        _displayScriptRerun = false;
        var run = ++_displayScriptRun;

        // Static across all instances: at most one display script of any button runs at a time.
        await DisplayScriptGate.WaitAsync();
        string result;
        try
        {
            // After the wait, a newer run or a changed object makes this one obsolete. If it is
            // still the newest run, the mark is reset so that the object does not count as done;
            // e.g. run 3 waiting while the object changes resets the mark, and the next schedule
            // runs again.
            if (run != _displayScriptRun || CurrentDisplayObject() != target)
            {
                if (run == _displayScriptRun)
                {
                    _displayScriptObject = default;
                }

                return;
            }

            // Runs as a background script with ACTION set to ONDISPLAY. TEXT carries the
            // configured caption, not the currently displayed one.
            var args = new PririDex.Common.Objects.ExecuteScriptArgs()
            {
                Command = ControlModel.Control.OnExit,
                IsBackground = true,
                Vars = new Dictionary<string, object>
                {
                    ["ACTION"] = "ONDISPLAY",
                    ["TEXT"] = ControlModel.Control.Caption
                }
            };

            if (Log4NetLogger.DebugEnabled(typeof(SmButton)))
            {
                Log4NetLogger.Debug(typeof(SmButton), $"Button display script runs: {args.Command} (object {target.classId},{target.objectId})");
            }

            result = await object_.ExecuteScript(args, string.Empty);
        }
        catch (Exception ex)
        {
            // The exception message becomes the result; without the prefix it goes down the
            // failure path below.
            result = ex.Message;
        }
        finally
        {
            // Released in finally, so a throwing script does not block the display scripts of the
            // other buttons.
            DisplayScriptGate.Release();
        }

        // Checked again after the script, since a newer run or a new object may have appeared
        // while it ran; the older result is then discarded.
        if (run != _displayScriptRun || CurrentDisplayObject() != target)
        {
            return;
        }

        if (result.StartsWith(DisplayScriptResultPrefix, StringComparison.Ordinal))
        {
            // The text after the prefix is converted by ButtonCaptionMarkup.ToHtml, e.g.
            // "ONDISPLAY:Open (3)" converts "Open (3)".
            _displayCaption = new MarkupString(ButtonCaptionMarkup.ToHtml(result.Substring(DisplayScriptResultPrefix.Length)));
        }
        else
        {
            // An empty result silently falls back to the normal Caption; only non-empty results
            // are reported.
            _displayCaption = null;
            if (!string.IsNullOrEmpty(result))
            {
                // A failed ON_DISPLAY script is written to the log and to Sentry.
                var script = ControlModel.Control.OnExit;
                Log4NetLogger.Warn(typeof(SmButton), $"Button display script failed: {script} (object {target.classId},{target.objectId}): {result}");
                ProfileCardTelemetry.LogWarning(
                    "profilecard.button_display_script_failed",
                    log =>
                    {
                        log.SetAttribute("script", script);
                        log.SetAttribute("class_id", target.classId);
                        log.SetAttribute("object_id", target.objectId);
                        log.SetAttribute("error", result);
                    });
            }
        }

        StateHasChanged();
    }



    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The first render starts the initial display run for the object already loaded; later
            // runs come from the tracked events and clicks.
            ScheduleDisplayScript();
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the icon as base64. A local-storage hit under "name,size" is used as is; otherwise
    /// the icon is fetched from Datamodel/GetIcon/{size}?name=... and stored. Example: "save.ico"
    /// at height 30 uses key "save.ico,24" and requests size 24. Failed or empty responses return
    /// an empty string and are not cached.
    /// </summary>
    async Task<string?> GetIcon(string token, string name)
    {
        if (StateManagement == null)
        {
            return string.Empty;
        }
        var iconSize = GetIconSizeAsInt();
        Stream? resultStream = null;

        var storageKey = $"{name},{iconSize}";
        
        string? base64Icon = await StateManagement.GetLocalStorage().GetItemAsync<string>(storageKey);
        if (!string.IsNullOrWhiteSpace(base64Icon))
        {
            return base64Icon;
        }

        var uriIcon = StateManagement.GetIconHttpClient().BaseAddress?.ToString() + "Datamodel/GetIcon/" + iconSize + "?name=" + System.Web.HttpUtility.UrlEncode(name);
        // A missing or unreachable icon is recorded and an empty result is returned.
        var iconSpan = ProfileCardTelemetry.StartChild("profilecard.icon_load", $"icon {name}@{iconSize}");
        try
        {
            var response = await StateManagement.GetIconHttpClient().GetAsync(uriIcon);
            ProfileCardTelemetry.Tag(iconSpan, "http.status_code", ((int)response.StatusCode).ToString());
            // Non-success status codes are not exceptions: the span still finishes as Ok, with the
            // status code as tag.
            if (response.IsSuccessStatusCode)
            {
                resultStream = await response.Content.ReadAsStreamAsync();
                await using var memoryStream = new MemoryStream();
                await resultStream.CopyToAsync(memoryStream);
                var result = memoryStream.ToArray();
                if (result.Length > 0)
                {
                    base64Icon = Convert.ToBase64String(result);
                }
            }
            ProfileCardTelemetry.Finish(iconSpan, SpanStatus.Ok);
        }
        catch (Exception ex)
        {
            ProfileCardTelemetry.Finish(iconSpan, ex);
            ProfileCardTelemetry.Capture(ex, nameof(SmButton) + "." + nameof(GetIcon));
        }

        resultStream?.Close();
        if (resultStream != null)
        {
            await resultStream.DisposeAsync();
        }

        // Failures when writing to storage are ignored; the fetched icon is still returned.
        if (!string.IsNullOrEmpty(base64Icon))
        {
            try
            {
                await StateManagement.GetLocalStorage().SetItemAsync<string>(storageKey, base64Icon);
            }
            catch  {}
        }

        return string.IsNullOrWhiteSpace(base64Icon)
            ? string.Empty
            : base64Icon;
    }

    string GetRightMargin()
    {
        // A margin applies only on the side where the icon sits and only when an image exists. The
        // heights use the same thresholds as GetIconSizeAsInt: below 26 gives 8px, 26–31 gives
        // 14px, 32–47 gives 25px, 48 or more gives 38px.
        if (ButtonIconPosition != IconPosition.Right || (string.IsNullOrEmpty(_imageBase64) && string.IsNullOrWhiteSpace(ControlModel.Control.ImageFile)))
        {
            return "0px";
        }

        var pixel = "8px";
        if (ControlModel.Control.Height is >= 26 and < 32)
        {
            pixel = "14px";
        }
        else if (ControlModel.Control.Height is >= 32 and < 48)
        {
            pixel = "25px";
        }
        else if (ControlModel.Control.Height >= 48)
        {
            pixel = "38px";
        }

        return pixel;
    }

    string GetLeftMargin()
    {
        // Mirror of GetRightMargin for the left side, with the same height steps; CalcWidth
        // subtracts both.
        if (ButtonIconPosition != Settings.IconPosition.Left || (string.IsNullOrEmpty(_imageBase64) && string.IsNullOrWhiteSpace(ControlModel.Control.ImageFile)))
        {
            return "0px";
        }

        var pixel = "8px";
        if (ControlModel.Control.Height is >= 26 and < 32)
        {
            pixel = "14px";
        }
        else if (ControlModel.Control.Height is >= 32 and < 48)
        {
            pixel = "25px";
        }
        else if (ControlModel.Control.Height >= 48)
        {
            pixel = "38px";
        }

        return pixel;
    }

    string GetIconSize()
    {
        return GetIconSizeAsInt() + "px";
    }

    int GetIconSizeAsInt()
    {
        // Height decides the icon size: below 26 is 16, 26–31 is 24, 32–47 is 32, 48 or more is
        // 48. E.g. height 40 gives 32.
        var iconSize = 16;
        if (ControlModel.Control.Height is >= 26 and < 32)
        {
            iconSize = 24;
        }
        else if (ControlModel.Control.Height is >= 32 and < 48)
        {
            iconSize = 32;
        }
        else if (ControlModel.Control.Height >= 48)
        {
            iconSize = 48;
        }

        return iconSize;
    }

    /// <summary>
    /// With i = -1, returns one size step below the starting size, never less than 16. Example:
    /// height 30 starts at 24, steps down to 16, then recurses with i = 0 and 16, which returns 16.
    /// Inputs below 16 are replaced by the height-based size.
    /// </summary>
    int CalcIconSize(int i, int inVal = -1)
    {
        var calcedSize = inVal;
        if (inVal < 16)
        {
            calcedSize = GetIconSizeAsInt();
        }

        if (i < 0)
        {
            if (calcedSize == 24)
            {
                calcedSize = 16;
            } else if (calcedSize == 32)
            {
                calcedSize = 24;
            } else if (calcedSize == 48)
            {
                calcedSize = 32;
            } else if (calcedSize == 64)
            {
                calcedSize = 48;
            } else if (calcedSize == 128)
            {
                calcedSize = 64;
            } else if (calcedSize == 256)
            {
                calcedSize = 128;
            } else if (calcedSize == 512)
            {
                calcedSize = 256;
            }
            i++;
            calcedSize = CalcIconSize(i, calcedSize);
        }

        return calcedSize;
    }

    string GetIconBackColor()
    {
        var retval = string.Empty;
        // The comparison uses only the RGB part and ignores alpha; the default face colour gives
        // no rule.
        var color = $"#{BackColor.R:X2}{BackColor.G:X2}{BackColor.B:X2}";
        if (color != "#F0F0F0")
        {
            // Emitted with !important so that the button's own background wins over the theme's
            // button rules.
            retval += "." + StyleId + " {" + Environment.NewLine;
            retval += GetBackColorCss("!important") + " " + Environment.NewLine;
            retval += "}" + Environment.NewLine;
        }

        return retval;
    }

    // The button's own face colour, when it differs from the default chrome colour (#F0F0F0) and is
    // opaque; otherwise null.
    private string? GetFaceFill()
    {
        var color = $"#{BackColor.R:X2}{BackColor.G:X2}{BackColor.B:X2}";
        // The hex string ignores alpha, hence the separate checks for empty and for full opacity.
        return color != "#F0F0F0" && !BackColor.IsEmpty && BackColor.A >= 255 ? color : null;
    }

    private string GetTextColor()
    {
        var options = StateProvider.GetOptions();
        // Falls back to the configured colour when there are no options or no readable colour is
        // returned.
        return options?.GetReadableTextColor(ThemesFactory, Color, GetFaceFill()) ?? Color;
    }

    private string GetCountColor()
    {
        // A blank configured count colour falls back to red (#FF0000) before the readability
        // adjustment.
        var configured = string.IsNullOrWhiteSpace(ControlModel.Control.ViewCountColor) ? "#FF0000" : ControlModel.Control.ViewCountColor;
        var options = StateProvider.GetOptions();
        return options?.GetReadableTextColor(ThemesFactory, configured, GetFaceFill()) ?? configured;
    }

    string GetIconPositionClass()
    {
        // Any other enum value puts the icon on the left.
        return ButtonIconPosition switch
        {
            Settings.IconPosition.Left => "icon-left",
            Settings.IconPosition.Right => "icon-right",
            Settings.IconPosition.Center => "icon-center",
            _ => "icon-left"
        };
    }

    string GetTextPositionValue()
    {
        // Values for justify-content. The fallback is flex-start, unlike GetTextPositionClass,
        // which falls back to center.
        return ButtonTextPosition switch
        {
            TextPosition.Left => "flex-start",
            TextPosition.Right => "flex-end",
            TextPosition.Center => "center",
            _ => "flex-start"
        };
    }
}
