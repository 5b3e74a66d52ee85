/*
 * Renders a profile-card text label whose font, colour, weight, style, decoration and alignment
 * come from the control model, and emits a CSS block scoped by a per-instance class name. Update
 * parses the model's comma-separated font string into the style fields and requests a re-render.
 * It runs whenever parameters are set and whenever the base class raises UpdateUi, which the
 * component subscribes to on initialisation. After the first render a JavaScript module is
 * imported and given the container id and style class. Disposal unsubscribes the handler and
 * releases that module before the base cleanup.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

public class SmLabel : SmBaseControl, IAsyncDisposable
{
    //General
    [Inject] private IJSRuntime? jSRuntime { get; set; }
    [Inject] private IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject] private IHelperService HelperService { get; set; } = default!;
    [Inject] private ICameraService CameraService { get; set; } = default!;
    [Inject] private SplashScreenHandler Splash { get; set; } = default!;
    [Inject] private MemoryLogger Logger { get; set; } = default!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject] private ClipboardService ClipboardService { get; set; } = default!;
    [Inject] private BasicObjectManager Bom { get; set; } = default!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    /// <summary>
    /// A new GUID in N format (32 hex digits, no dashes) per instance makes the generated CSS class
    /// unique, so several labels on one page never overwrite each other's rules.
    /// </summary>
    private string StyleId { get; } = "SmLabel-" + Guid.NewGuid().ToString("N");

    private string FontFamily { get; set; } = ("'Tahoma'");
    private string FontSize { get; set; } = "10pt";
    private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);
    private string FontWeight { get; set; } = "normal";
    private string FontStyle { get; set; } = "normal";
    private string TextDecorationLine { get; set; } = "none";
    private ElementReference? BaseControl { get; set; }
    [Parameter] public int ZIndex { get; set; } = 1;
    private IJSObjectReference? _labelModule;

    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if (firstRender)
        {
            // This runs only on first render because the overflow setup needs the element with id
            // Id + "C" to exist; the reference is kept in _labelModule so DisposeAsyncCore can
            // release it.
            _labelModule = await jSRuntime!.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/smLabel.js");
            if (_labelModule != null)
            {
                await _labelModule.InvokeVoidAsync("detectOverflow", Id + "C", StyleId);
            }
        }
    }

    /// <summary>
    /// Builds a style element followed by the container div and the label. The integer sequence
    /// numbers are fixed constants that Blazor's diffing uses to match frames between renders, so
    /// they must stay unique and unchanged when editing this method. Every style value is read from
    /// the fields Update sets, so the CSS changes on the next render after Update.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0,"div");
        __builder.OpenElement(1,"style");
        __builder.AddMarkupContent(2,"\r\n        .");
        __builder.AddContent(3,StyleId);
        __builder.AddMarkupContent(4," {\r\n        font-family: \'");
        __builder.AddContent(5,FontFamily);
        __builder.AddMarkupContent(6,"\', \'Times New Roman\'; /* Specify your desired font */\r\n        font-size: ");
        __builder.AddContent(7,FontSize);
        __builder.AddMarkupContent(8,"; /* Specify your desired font size */\r\n        color: ");
        __builder.AddContent(9,Color);
        __builder.AddMarkupContent(10,"; /* Specify your desired text color */\r\n        font-weight: ");
        __builder.AddContent(11,FontWeight);
        __builder.AddMarkupContent(12,";\r\n        font-style: ");
        __builder.AddContent(13,FontStyle);
        __builder.AddMarkupContent(14,";\r\n        padding: 2px; /* Padding around text */\r\n        text-decoration-line: ");
        __builder.AddContent(15,TextDecorationLine);
        __builder.AddMarkupContent(16,";        \r\n        overflow: hidden; /* Ensure content stays within the button */\r\n        line-height: 1;\r\n        height: 100%;\r\n        text-overflow: clip;\r\n        box-sizing: border-box; /* Ensure padding is included in width calculations */\r\n        white-space: normal; /* Allow text to wrap to the next line */\r\n        ");
        __builder.AddContent(17,GetJustifyContent() + " ");
        __builder.AddMarkupContent(18," /* vertical alignment: flex-start, center, flex-end */\r\n        ");
        __builder.AddContent(19,GetDisplay() + " ");
        __builder.AddMarkupContent(20,"\r\n        }\r\n\r\n        .");
        __builder.AddContent(21,StyleId + ".center");
        __builder.AddMarkupContent(22," {\r\n        align-items: center; /* Vertically center when text fits */\r\n        }\r\n\r\n        .");
        __builder.AddContent(23,StyleId + ".top");
        __builder.AddMarkupContent(24," {\r\n        align-items: flex-start; /* Align to the top when text overflows */\r\n        }\r\n\r\n        .");
        __builder.AddContent(25,StyleId + " label");
        __builder.AddMarkupContent(26," {\r\n        display: block; /* Ensures label spans the container width */\r\n        text-align: left; /* Optional: center-align text horizontally */\r\n        }\r\n        \r\n        .");
        __builder.AddContent(27,StyleId + " label.sm-label-text");
        __builder.AddMarkupContent(28," {\r\n            white-space: pre-wrap; /* ✅ allow wrapping */\r\n            word-break: break-word; /* break long words */\r\n            overflow-wrap: anywhere; /* modern, safest */\r\n        }\r\n\r\n    ");
        __builder.CloseElement();
        __builder.AddMarkupContent(29,"\r\n\r\n    ");
        __builder.OpenElement(30,"div");
        // The container id is Id plus "C" and the label id is Id plus "L"; the first-render hook
        // passes the same container id to the JavaScript module, so both must change together.
        __builder.AddAttribute(31,"id",Id + "C");
        __builder.AddAttribute(32,"style",ControlStyle);
        // Starts with the center class, whose rule vertically centers the text; the .top rule
        // above is the alternative variant keyed to the same StyleId. GetBorderStyle adds sm-label
        // only when BorderLine is 1.
        __builder.AddAttribute(33,"class",StyleId + " center " + GetBorderStyle());
        __builder.OpenElement(34,"label");
        __builder.AddAttribute(35,"id",Id + "L");
        __builder.AddAttribute(36,"class","sm-label-text");
        __builder.AddAttribute(37,"style",GetTextAlign() ?? "");
        __builder.AddElementReferenceCapture(38,__value => { BaseControl = __value; });
        __builder.AddContent(39,ControlModel.Control?.Caption);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private string GetJustifyContent()
    {
        return $"justify-content: {GetAlignName()};";
    }

    private string GetTextAlign()
    {
        return $"text-align: {GetAlignName()};";
    }

    /// <summary>
    /// Maps the numeric TextAlign to a CSS keyword; a missing model or control, or any value other
    /// than Center or Right, yields left. The same keyword feeds both justify-content on the flex
    /// container and text-align on the label.
    /// </summary>
    private string GetAlignName()
    {
        var alignment = "left";
        if (ControlModel?.Control?.TextAlign == (int)TextAlign.Center)
        {
            alignment = "center";
        }
        else if (ControlModel?.Control?.TextAlign == (int)TextAlign.Right)
        {
            alignment = "right";
        }

        return alignment;
    }

    private string GetBorderStyle()
    {
        var style = string.Empty;
        if (ControlModel.Control?.BorderLine == 1)
        {
            style = "sm-label";
        }

        return style;
    }

    /// <summary>
    /// Hides the whole container with display none only when the control right is
    /// InvisibleWithDeactive; every other right renders as a flex box.
    /// </summary>
    private string GetDisplay()
    {
        var result = "display: flex; " + Environment.NewLine;
        if (GetControlRight() == PcRightType.InvisibleWithDeactive)
        {
            result = "display: none;" + Environment.NewLine;
        }

        return result;
    }

    private string GetPaddingLeft()
    {
        var padding = "2px";
        if (ControlModel.Control?.BorderLine == 1)
        { 
            padding = "20px";
        }

        return padding;
    }

    /// <summary>
    /// Expects Font as exactly four comma-separated parts: family, point size, Win32 colour integer
    /// and a flag string. With any other count the fields keep their previous values, but a render
    /// is still requested.
    /// </summary>
    public void Update()
    {
        var fonts = ControlModel.Control?.Font.Split(",");
        if (fonts != null && fonts.Length == 4)
        {
            FontFamily = fonts[0].Trim();
            FontSize = fonts[1].Trim() + "pt";
            // ColorTranslator.FromWin32 reads the integer as a COLORREF in blue-green-red byte
            // order, so 255 gives red; a non-numeric part makes Convert.ToInt32 throw.
            Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(fonts[2])));
            if (StateProvider is not null && ThemesFactory is not null)
            {
                // The parsed colour is passed through the theme options for readability; if the
                // options are missing or return null, the parsed colour stays.
                Color = StateProvider.GetOptions()?.GetReadableTextColor(ThemesFactory, Color, null) ?? Color;
            }
            fonts[3] = fonts[3].Trim();
            // Each of the first four flag characters counts as set unless it is exactly 'F':
            // position 0 is bold, 1 italic, 2 line-through and 3 underline. For example "TFFT"
            // gives bold, normal style and underline. A flag string shorter than four characters
            // leaves weight, style and decoration unchanged.
            if (fonts[3].Length >= 4)
            {
                if (fonts[3][0] != 'F')
                {
                    FontWeight = "bold";
                }
                else
                {
                    FontWeight = "normal";
                }
                if (fonts[3][1] != 'F')
                {
                    FontStyle = "italic";
                }
                else
                {
                    FontStyle = "normal";
                }
                if (fonts[3][3] != 'F' && fonts[3][2] != 'F')
                {
                    TextDecorationLine = "underline line-through";
                }
                else
                {
                    if(fonts[3][3] != 'F')
                    {
                        TextDecorationLine = "underline";
                    }
                    else if(fonts[3][2] != 'F')
                    {
                        TextDecorationLine = "line-through";
                    }
                    else
                    {
                        TextDecorationLine = "normal";
                    }
                }
            }
        }
        StateHasChanged();
    }

    protected override Task OnInitializedSafeAsync()
    {
        // This subscription pairs with the removal in DisposeAsyncCore, which must stay so the
        // handler is not left attached after disposal.
        UpdateUi += UpdateUiHandler;
        return Task.CompletedTask;
    }

    protected override Task OnParametersSetSafeAsync()
    {
        // Update is skipped until the model and its control are assigned, so the default Tahoma
        // 10pt black styling applies until then.
        if (ControlModel is not null && ControlModel.Control is not null)
        {
            Update();
        }
        return Task.CompletedTask;
    }

    async private Task UpdateUiHandler(object? sender, PcControl e)
    {
        // Marshal on the Blazor sync context; safe across WASM and Server.
        await InvokeAsync(Update);
    }

    /// <summary>
    /// Unsubscribes first, then disposes the JavaScript module and clears the field so a second
    /// call does not dispose it again, and finally runs the base cleanup.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        UpdateUi -= UpdateUiHandler;
        if (_labelModule != null)
        {
            await _labelModule.DisposeAsync();
            _labelModule = null;
        }
        await base.DisposeAsyncCore(disposing);
    }
}
