/*
 * A modal cheat sheet that lists hotkey entries in three groups, in the fixed order Menu,
 * ContextMenu and Navigation, each under its own heading. Each row shows an optional 16px menu
 * icon, the entry text, and the key label split at '+' into separate kbd boxes. Toggle is the only
 * way to load entries: it stores the list and opens the window, or closes it if already open. A
 * style block rendered with the component defines the row and key classes, using kendo color
 * variables.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Hotkeys;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Loading;
using System.Collections.Generic;
using System.Linq;

namespace PririDex.SharedComponents.Controls;

public class HotkeyCheatSheetWindow : SeltavanComponentBase
{
    #region Param

    #region Field

    /// <summary>
    /// Captured by the reference capture in BuildRenderTree, and null until the first render.
    /// Toggle and IsVisible both depend on it.
    /// </summary>
    private SmModalWindow _baseWindow;

    /// <summary>
    /// Gruppen-Reihenfolge und Überschriften.
    /// </summary>
    private static readonly (HotkeySource Source, string Title)[] Groups =
    {
        (HotkeySource.Menu, "Hauptmenü"),
        (HotkeySource.ContextMenu, "Kontextmenü"),
        (HotkeySource.Navigation, "Navigation"),
    };

    /// <summary>
    /// Starts as an empty array, so the Count check in render is valid before any Toggle. It is
    /// replaced only when Toggle opens the window.
    /// </summary>
    private IReadOnlyList<HotkeyEntry> _entries = System.Array.Empty<HotkeyEntry>();

    #endregion

    #region Inject

    [Inject] IAccountManagement StateProvider { get; set; }
    [Inject] IImageCacheService ImageCacheService { get; set; }
    [Inject] IHelperService HelperService { get; set; }
    [Inject] ICameraService CameraService { get; set; }

    [Inject] SplashScreenHandler Splash { get; set; }
    [Inject] MemoryLogger Logger { get; set; }

    [Inject] ThemeFactory ThemesFactory { get; set; }

    [Inject] MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject] OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject] ClipboardService ClipboardService { get; set; }

    [Inject] PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }

    [Inject] PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }

    [Inject] private IJSRuntime Js { get; set; }

    #endregion

    #endregion

    #region Method

    #region override

    /// <summary>
    /// Emits a span with the inline style block, then a closable SmModalWindow 520 wide and 70%
    /// high on the web. Unlike the content, the button bar here is drawn regardless of visibility.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", "Sm-HotkeyCheatSheet");
        __builder.AddMarkupContent(3, "<style>\r\n        .sm-hotkey-group-title {\r\n            font-weight: 600;\r\n            margin: 10px 0 4px 0;\r\n            padding-bottom: 2px;\r\n            border-bottom: 1px solid var(--kendo-color-border-alt);\r\n        }\r\n\r\n        .sm-hotkey-row {\r\n            display: flex;\r\n            align-items: center;\r\n            gap: 8px;\r\n            padding: 3px 2px;\r\n        }\r\n\r\n        .sm-hotkey-row .sm-hotkey-text {\r\n            flex: 1 1 auto;\r\n            overflow: hidden;\r\n            text-overflow: ellipsis;\r\n            white-space: nowrap;\r\n        }\r\n\r\n        .sm-hotkey-icon {\r\n            flex: 0 0 16px;\r\n            width: 16px;\r\n            height: 16px;\r\n        }\r\n\r\n        .sm-hotkey-keys {\r\n            flex: 0 0 auto;\r\n            white-space: nowrap;\r\n        }\r\n\r\n        .sm-hotkey-keys kbd {\r\n            display: inline-block;\r\n            min-width: 18px;\r\n            padding: 1px 6px;\r\n            border: 1px solid var(--kendo-color-border-alt);\r\n            border-bottom-width: 2px;\r\n            border-radius: 4px;\r\n            background: var(--kendo-color-base);\r\n            color: var(--kendo-color-on-base);\r\n            font-family: inherit;\r\n            font-size: 0.85em;\r\n            text-align: center;\r\n        }\r\n    </style>\r\n\r\n    ");
        __builder.OpenComponent<SmModalWindow>(4);
        __builder.AddComponentParameter(5, "WindowTitle", "Tastenkürzel");
        __builder.AddComponentParameter(6, "AllowCloseWindow", true);
        __builder.AddComponentParameter(7, "Width", 520);
        __builder.AddComponentParameter(8, "HeightWeb", "70%");
        __builder.AddAttribute(9, "WindowContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(10, "div");
            // The list area is the window height minus 40px, which matches the 40px button bar,
            // and it scrolls vertically.
            __builder2.AddAttribute(11, "style", "width: 100%; height: calc(100% - 40px); overflow-y: auto; padding: 0 10px;");
            // An empty or not-yet-loaded list shows a single placeholder line instead of group
            // headings.
            if (_entries.Count == 0)
            {
                __builder2.AddMarkupContent(12, "<div style=\"padding: 16px 4px;\">Keine Tastenkürzel konfiguriert.</div>");
            }
            else
            {
                // Groups fixes the order and headings. Entries whose Source is not in Groups are
                // never shown, and a group with no entries gets no heading. Each group filters the
                // whole list again on every render.
                foreach (var (source, title) in Groups)
                {
                    var list = _entries.Where(e => e.Source == source).ToList();
                    if (list.Count > 0)
                    {
                        __builder2.OpenElement(13, "div");
                        __builder2.AddAttribute(14, "class", "sm-hotkey-group-title");
                        __builder2.AddContent(15, title);
                        __builder2.CloseElement();
                        foreach (var item in list)
                        {
                            __builder2.OpenElement(16, "div");
                            __builder2.AddAttribute(17, "class", "sm-hotkey-row");
                            __builder2.OpenElement(18, "span");
                            __builder2.AddAttribute(19, "class", "sm-hotkey-icon");
                            // The icon span is always emitted but filled only when MenuObject
                            // exists and has a non-empty Icon. The empty 16px span keeps the text
                            // column aligned on rows without an icon.
                            if (item.MenuObject?.Icon is { Length: > 0 } svgPath)
                            {
                                // The static UseSvgIcons switch picks between an inline
                                // SeltavanImage and an img tag. For the img,
                                // MenuLoader.GetImageUrl builds the URL at size 16.
                                if (NavBar.MenuLoader.UseSvgIcons)
                                {
                                    __builder2.OpenComponent<PririDex.SharedComponents.Icons.SeltavanImage>(20);
                                    __builder2.AddComponentParameter(21, "SvgFilePath", item.MenuObject.Icon);
                                    __builder2.AddComponentParameter(22, "Width", "16");
                                    __builder2.AddComponentParameter(23, "Height", "16");
                                    __builder2.CloseComponent();
                                }
                                else
                                {
                                    __builder2.OpenElement(24, "img");
                                    __builder2.AddAttribute(25, "src", NavBar.MenuLoader.GetImageUrl(ImageCacheService, StateProvider, 16, item.MenuObject.Icon));
                                    // The alt attribute is added with no value.
                                    __builder2.AddAttribute(26, "alt");
                                    __builder2.AddAttribute(27, "width", "16");
                                    __builder2.AddAttribute(28, "height", "16");
                                    __builder2.CloseElement();
                                }
                            }
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(29, "\r\n                                ");
                            __builder2.OpenElement(30, "span");
                            __builder2.AddAttribute(31, "class", "sm-hotkey-text");
                            __builder2.AddAttribute(32, "title", item.Text);
                            __builder2.AddContent(33, item.Text);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(34, "\r\n                                ");
                            __builder2.OpenElement(35, "span");
                            __builder2.AddAttribute(36, "class", "sm-hotkey-keys");
                            // Parts einzeln rendern — DisplayLabel kommt in der Plus-Form.
                            string[] __keyParts = item.Key.DisplayLabel.Split('+');
                            // Puts each part in its own kbd and a literal "+" between parts. For
                            // example, "Strg+Shift+F" yields three key boxes separated by two plus
                            // signs.
                            for (int __i = 0; __i < __keyParts.Length; __i++)
                            {
                                if (__i > 0)
                                    __builder2.AddContent(37, "+");
                                __builder2.OpenElement(38, "kbd");
                                __builder2.AddContent(39, __keyParts[__i]);
                                __builder2.CloseElement();
                            }
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                    }
                }
            }
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(40, "ButtonBar", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(41, "div");
            __builder2.AddAttribute(42, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
            __builder2.OpenElement(43, "div");
            __builder2.AddAttribute(44, "style", "margin-right: 10px;");
            __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(45);
            __builder2.AddComponentParameter(46, "Caption", "Schließen");
            __builder2.AddComponentParameter(47, "ImageFile", "check.ico");
            __builder2.AddComponentParameter(48, "Width", 150);
            __builder2.AddComponentParameter(49, "Height", 32);
            __builder2.AddComponentParameter(50, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left);
            __builder2.AddComponentParameter(51, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
            // The close button's handler is type-checked as a synchronous Action.
            __builder2.AddComponentParameter(52, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Action<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(OnCloseClickHandler)));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        // Stores the SmModalWindow instance that Toggle and OnCloseClickHandler show and hide.
        __builder.AddComponentReferenceCapture(53, (__value) =>
        {
            _baseWindow = (global::PririDex.SharedComponents.Controls.SmModalWindow)__value;
        });
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    #endregion

    /// <summary>
    /// False both when the window is hidden and before the first render, when no reference exists
    /// yet.
    /// </summary>
    public bool IsVisible => _baseWindow?.IsVisible == true;

    /// <summary>
    /// Opens or closes the sheet depending on the current state. It does nothing before the first
    /// render. It calls StateHasChanged directly rather than through InvokeAsync, so the caller
    /// must already be on the component's dispatcher.
    /// </summary>
    public void Toggle(IReadOnlyList<HotkeyEntry> entries)
    {
        if (_baseWindow is null)
        {
            return;
        }

        if (_baseWindow.IsVisible)
        {
            _baseWindow.IsVisible = false;
        }
        else
        {
            // Entries are taken only when opening, so the list stays fixed while the sheet is open
            // and a closing Toggle ignores its argument.
            _entries = entries;
            _baseWindow.IsVisible = true;
        }

        StateHasChanged();
    }

    /// <summary>
    /// No explicit re-render is needed here. The EventCallback is created with this component as
    /// receiver, and that re-renders it after the handler returns.
    /// </summary>
    private void OnCloseClickHandler(MouseEventArgs e)
    {
        if (_baseWindow is not null)
        {
            _baseWindow.IsVisible = false;
        }
    }

    #endregion
}
