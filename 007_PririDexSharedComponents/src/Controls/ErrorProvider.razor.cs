/*
 * Wraps child content and, while HasError is true, renders a warning icon next to it; hovering the
 * icon shows ErrorMessage as a tooltip. OnParametersSet reads the pixel left, width and top values
 * out of the ControlStyle string and builds an inline style that places the icon just past the
 * right edge of the wrapped control. The mouse handlers only flip isTooltipVisible, and the
 * re-render that follows each event callback shows or hides the tooltip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;

using System;

using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Controls;

public class ErrorProvider : ComponentBase
{
    /// <summary>
    /// Set by ShowTooltip and cleared by HideTooltip. It is read only while HasError renders the
    /// icon.
    /// </summary>
    private bool isTooltipVisible = false;
    /// <summary>
    /// Inline style for the icon, rebuilt in OnParametersSet. It stays empty when neither a usable
    /// top nor both left and width were found.
    /// </summary>
    private string _errorStyle = string.Empty;
    /// <summary>
    /// Holds the last ControlStyle that was parsed, so OnParametersSet can skip parsing when the
    /// parent passes the same string again.
    /// </summary>
    private string _controlStyle = string.Empty;

    /// <summary>
    /// Pixel values parsed from ControlStyle, where -1 means the value was never found. A failed
    /// int.TryParse writes 0 rather than -1, so "left:auto" gives 0. A property missing from a
    /// later ControlStyle keeps its earlier value.
    /// </summary>
    private int _top = -1;
    private int _left = -1;
    private int _width = -1;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; }

    [Inject]
    private IHelperService HelperService { get; set; }

    [Inject]
    private ICameraService CameraService { get; set; }

    [Inject]
    private SplashScreenHandler Splash { get; set; }

    [Inject]
    private MemoryLogger Logger { get; set; }

    [Inject]
    private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

    [Inject]
    private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject]
    private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject]
    private ClipboardService ClipboardService { get; set; }

    [Inject]
    private BasicObjectManager Bom { get; set; }

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; }

    [Parameter]
    public string ErrorMessage { get; set; } = string.Empty;

    [Parameter]
    public bool HasError { get; set; }

    [Parameter]
    public string Style { get; set; }

    [Parameter]
    public string ControlStyle { get; set; } = string.Empty;

    [Parameter]
    public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddContent(0, ChildContent);
        // Child content is always rendered. The icon and tooltip follow it only while HasError is
        // true.
        if (HasError)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "error-icon");
            __builder.AddAttribute(3, "style", _errorStyle);
            __builder.AddAttribute(4, "onmouseover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowTooltip));
            __builder.AddAttribute(5, "onmouseout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HideTooltip));
            __builder.AddAttribute(6, "b-fc8s91jzmp");
            __builder.OpenComponent<TelerikSvgIcon>(7);
            __builder.AddComponentParameter(8, "Icon", (ISvgIcon)SvgIcon.WarningCircle);
            __builder.AddComponentParameter(9, "Size", "xl");
            __builder.CloseComponent();
            if (isTooltipVisible)
            {
                __builder.OpenElement(10, "div");
                __builder.AddAttribute(11, "class", "tooltip");
                __builder.AddAttribute(12, "b-fc8s91jzmp");
                __builder.AddContent(13, ErrorMessage);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        // When the style is unchanged, the previously computed _errorStyle is kept as it is.
        if (ControlStyle == _controlStyle)
        {
            return;
        }

        _controlStyle = ControlStyle;
        // Each declaration is trimmed and lowercased before matching. The text after its first
        // colon has "px" removed before parsing, so " Left: 12px " yields 12.
        var splits = _controlStyle.Split(";");

        for (int i = 0; i < splits.Length; i++)
        {
            if (splits[i].Trim().ToLower().StartsWith("left:"))
            {
                _ = int.TryParse(splits[i].Trim().ToLower().Split(":")[1].Trim().Replace("px", "").Trim(), out _left);
                continue;
            }

            if (splits[i].Trim().ToLower().StartsWith("width:"))
            {
                _ = int.TryParse(splits[i].Trim().ToLower().Split(":")[1].Trim().Replace("px", "").Trim(), out _width);
                continue;
            }
            if (splits[i].Trim().ToLower().StartsWith("top:"))
            {
                _ = int.TryParse(splits[i].Trim().ToLower().Split(":")[1].Trim().Replace("px", "").Trim(), out _top);
                continue;
            }
        }

        // Example: "left:100px;width:200px;top:8px" gives
        // "top:8px;width:16px;left:300px;width:16px;", which places the icon at left plus width.
        // The left part is written only when both left and width are known.
        _errorStyle = string.Empty;
        if (_top > -1)
        {
            _errorStyle += "top:" + _top.ToString() + "px;width:16px;";
        }
        if (_width > -1 && _left > -1)
        {
            _errorStyle += "left:" + (_left + _width).ToString() + "px;width:16px;";
        }



    }


    private void ShowTooltip(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
        isTooltipVisible = true;
    }

    private void HideTooltip(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
        isTooltipVisible = false;
    }
}
