/*
 * Renders a horizontal bar of command buttons from a list of menu groups, with a desktop layout
 * and a touch layout chosen by IsMobile. Each render first emits a style block that gives every
 * child item a "ctx-center-{Order}" image class, then draws one button per shown item; an item
 * with an SvgIcon draws that icon instead of using the class. On desktop the groups are flattened,
 * cut at MaxVisibleItems and the rest moved into a drop-down, and the command named STD.WARENKORB
 * gets a badge with the cart count when that count is above zero. Clicks from buttons and
 * drop-down entries go through TelerikButtonClicked to CommandClicked. A cart-change event
 * subscribed at init and removed on dispose triggers a re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Parlot;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;

using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Menu;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Menu;

/// <summary>
/// Builds its markup directly in BuildRenderTree, so the layout rules live in the branches below
/// rather than in a template.
/// </summary>
public class CenterMenuBar : SeltavanComponentBase
{
    /// <summary>
    /// Title of the overflow drop-down button, which appears only when MaxVisibleItems hides some
    /// desktop items.
    /// </summary>
    private const string OverflowTitle = "Weitere Funktionen";



    #region Helper
    /// <summary>
    /// The style element is written before any button so the ctx-center-* classes exist for the
    /// icon buttons in either layout; the desktop branch adds a tooltip host and a drawer button,
    /// then both layouts fill one span whose margin comes from GetStyle.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "style");
        // The image and button sizes follow IsMobile, so a layout switch also regenerates the CSS
        // at the new sizes (24/20 on desktop, 32/25 on mobile).
        __builder.AddContent(1, GetCssForImages(GetImageSize(), GetButtonSize()));
        __builder.CloseElement();
        if (!IsMobile)
        {
            // The tooltip is created only if some child has WebRelevant false, which is the same
            // filter GetDesktopItems uses, so it appears exactly when at least one desktop button
            // can be drawn; it picks up the Title of every element carrying the sm-tooltip-mnu
            // class.
            if (Menu?.Any(menu => menu.Children.Any(item => !item.WebRelevant)) == true)
            {
                __builder.OpenComponent<TelerikTooltip>(2);
                __builder.AddComponentParameter(3, "Position", (object)TooltipPosition.Bottom);
                __builder.AddComponentParameter(4, "TargetSelector", ".sm-tooltip-mnu");
                __builder.AddComponentParameter(5, "ShowDelay", (object)500);
                __builder.AddAttribute(6, "Template", (RenderFragment<TooltipTemplateContext>)delegate (TooltipTemplateContext context)
                {
                    return (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                    {
                        // Encoding must come before the line-break replacement; doing it
                        // afterwards would escape the inserted <br> tags. Only the platform's
                        // Environment.NewLine sequence is replaced, so on Windows a lone "\n" in a
                        // title is left as is.
                        var text = System.Net.WebUtility.HtmlEncode(context.Title);
                        // Tooltip titles are rendered as raw markup so that line breaks in the
                        // command text show as <br>. Any other markup in the text is encoded and
                        // shown as plain text.
                        text = text.Replace(Environment.NewLine, "<br>");
                        __builder2.AddContent(7, (MarkupString)text);
                    };
                });
                // Keying on the Menu reference means a new list instance makes Blazor discard and
                // rebuild the tooltip, while changes inside the same list keep the existing one.
                __builder.SetKey(Menu);
                __builder.CloseComponent();
            }

            // The drawer button only raises ToggleDrawer; opening or closing the drawer is up to
            // the parent's handler.
            __builder.OpenComponent<TelerikButton>(8);
            __builder.AddComponentParameter(9, "Class", "smapp-icon");
            __builder.AddComponentParameter(10, "Title", "Hauptmenü");
            __builder.AddComponentParameter(11, "AriaLabel", "Hauptmenü");
            __builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
            __builder.AddComponentParameter(13, "Size", "sm");
            __builder.AddComponentParameter(14, "FillMode", "flat");
            __builder.AddAttribute(15, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
            {
                __builder2.AddMarkupContent(16, "<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M4 6H20M4 12H20M4 18H20\"></path></svg>");
            });
            __builder.CloseComponent();
        }

        __builder.OpenElement(17, "span");
        __builder.AddAttribute(18, "style", GetStyle());
        if (IsMobile)
        {
            if (Menu != null)
            {
                // Each group's Children list is sorted in place here, so the parent's list order
                // changes as a side effect of rendering.
                for (int i = 0; i < Menu.Count; i++)
                {
                    Menu[i].Children.Sort(new MenuItemSortComparer());
                    // The m <= 6 bound checks at most the first seven sorted children of each
                    // group, and WebRelevant items are skipped after being counted. For example,
                    // if three of those seven are WebRelevant, only four buttons appear for that
                    // group even when it has more children.
                    for (int m = 0; m < Menu[i].Children.Count && m <= 6; m++)
                    {
                        var sImageClass = "ctx-center-" + Menu[i].Children[m].Order.ToString();
                        // Declared inside the loop body, so each OnClick lambda captures its own
                        // item rather than the last one visited.
                        MenuObject mnuObject = Menu[i].Children[m];
                        if (mnuObject.WebRelevant)
                        {
                            continue;
                        }

                        // Mobile buttons get no Title, so unlike the desktop buttons they carry no
                        // tooltip text.
                        if (mnuObject.SvgIcon != null)
                        {
                            __builder.OpenElement(19, "span");
                            __builder.AddAttribute(20, "style", "margin-left: 10px;");
                            __builder.OpenComponent<TelerikButton>(21);
                            __builder.AddComponentParameter(22, "Class", "smapp-icon");
                            __builder.AddComponentParameter(23, "Size", GetSize());
                            __builder.AddComponentParameter(24, "FillMode", "flat");
                            __builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => TelerikButtonClicked(args, mnuObject)));
                            __builder.AddAttribute(26, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                            {
                                __builder2.OpenComponent<TelerikSvgIcon>(27);
                                __builder2.AddComponentParameter(28, "ThemeColor", "base");
                                __builder2.AddComponentParameter(29, "Icon", (object)(ISvgIcon)mnuObject.SvgIcon);
                                __builder2.AddComponentParameter(30, "Size", "xl");
                                __builder2.CloseComponent();
                            });
                            __builder.CloseComponent();
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(31, "span");
                            __builder.AddAttribute(32, "style", "margin-left: 10px;");
                            __builder.OpenComponent<TelerikButton>(33);
                            __builder.AddComponentParameter(34, "Class", "smapp-icon");
                            __builder.AddComponentParameter(35, "Icon", sImageClass);
                            __builder.AddComponentParameter(36, "Size", GetSize());
                            __builder.AddComponentParameter(37, "FillMode", "flat");
                            __builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => TelerikButtonClicked(args, mnuObject)));
                            __builder.CloseComponent();
                            __builder.CloseElement();
                        }
                    }
                }
            }
        }
        else
        {
            // Flattening happens on every render, so reordering or adding children takes effect on
            // the next render without any cached state.
            var desktopItems = GetDesktopItems();
            // Math.Clamp keeps the split in range: with 10 items and MaxVisibleItems = 6, six
            // buttons are drawn and four go to the drop-down; a negative value yields 0 and moves
            // everything to the drop-down; a value above 10 yields 10 and no drop-down. Null shows
            // all items.
            var visibleCount = MaxVisibleItems.HasValue ? Math.Clamp(MaxVisibleItems.Value, 0, desktopItems.Count) : desktopItems.Count;
            for (int i = 0; i < visibleCount; i++)
            {
                var mnuObject = desktopItems[i];
                var sImageClass = "ctx-center-" + mnuObject.Order;
                // The command name match ignores surrounding whitespace and letter case, and with
                // an empty cart the item falls through to the plain button branches below.
                if (mnuObject.CommandName.Trim().ToUpper() == "STD.WARENKORB" && StateProvider.GetCartListCount() > 0)
                {
                    __builder.OpenElement(39, "span");
                    __builder.AddAttribute(40, "style", "margin-right: 20px;");
                    // The badge shows the count read at render time; it is refreshed because
                    // StateProviderOnCartItemsChanged triggers a re-render when the cart changes.
                    __builder.OpenComponent<MudBadge>(41);
                    __builder.AddComponentParameter(42, "Color", (object)Color.Error);
                    __builder.AddComponentParameter(43, "Content", (object)StateProvider.GetCartListCount());
                    __builder.AddComponentParameter(44, "Overlap", (object)true);
                    __builder.AddComponentParameter(45, "Origin", (object)Origin.CenterRight);
                    __builder.AddAttribute(46, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                    {
                        if (mnuObject.SvgIcon != null)
                        {
                            __builder2.OpenComponent<TelerikButton>(47);
                            __builder2.AddComponentParameter(48, "Title", mnuObject.Text);
                            __builder2.AddComponentParameter(49, "Class", "smapp-icon sm-tooltip-mnu");
                            __builder2.AddComponentParameter(50, "Size", GetSize());
                            __builder2.AddComponentParameter(51, "FillMode", "flat");
                            __builder2.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => TelerikButtonClicked(args, mnuObject)));
                            __builder2.AddAttribute(53, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
                            {
                                __builder3.OpenComponent<TelerikSvgIcon>(54);
                                __builder3.AddComponentParameter(55, "ThemeColor", "base");
                                __builder3.AddComponentParameter(56, "Icon", (object)(ISvgIcon)mnuObject.SvgIcon);
                                __builder3.AddComponentParameter(57, "Size", "xl");
                                __builder3.CloseComponent();
                            });
                            __builder2.CloseComponent();
                        }
                        else
                        {
                            __builder2.OpenComponent<TelerikButton>(58);
                            __builder2.AddComponentParameter(59, "Title", mnuObject.Text);
                            __builder2.AddComponentParameter(60, "Class", "smapp-icon sm-tooltip-mnu");
                            __builder2.AddComponentParameter(61, "Icon", sImageClass);
                            __builder2.AddComponentParameter(62, "Size", GetSize());
                            __builder2.AddComponentParameter(63, "FillMode", "flat");
                            __builder2.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => TelerikButtonClicked(args, mnuObject)));
                            __builder2.CloseComponent();
                        }
                    });
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                else if (mnuObject.SvgIcon != null)
                {
                    __builder.OpenComponent<TelerikButton>(65);
                    __builder.AddComponentParameter(66, "Title", mnuObject.Text);
                    __builder.AddComponentParameter(67, "Class", "smapp-icon sm-tooltip-mnu");
                    __builder.AddComponentParameter(68, "Size", GetSize());
                    __builder.AddComponentParameter(69, "FillMode", "flat");
                    __builder.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => TelerikButtonClicked(args, mnuObject)));
                    __builder.AddAttribute(71, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                    {
                        __builder2.OpenComponent<TelerikSvgIcon>(72);
                        __builder2.AddComponentParameter(73, "ThemeColor", "base");
                        __builder2.AddComponentParameter(74, "Icon", (object)(ISvgIcon)mnuObject.SvgIcon);
                        __builder2.AddComponentParameter(75, "Size", "xl");
                        __builder2.CloseComponent();
                    });
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<TelerikButton>(76);
                    __builder.AddComponentParameter(77, "Title", mnuObject.Text);
                    __builder.AddComponentParameter(78, "Class", "smapp-icon sm-tooltip-mnu");
                    __builder.AddComponentParameter(79, "Icon", sImageClass);
                    __builder.AddComponentParameter(80, "Size", GetSize());
                    __builder.AddComponentParameter(81, "FillMode", "flat");
                    __builder.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => TelerikButtonClicked(args, mnuObject)));
                    __builder.CloseComponent();
                }
            }

            // The drop-down holds exactly the items from visibleCount to the end of desktopItems,
            // in the same sorted order as the buttons.
            if (visibleCount < desktopItems.Count)
            {
                __builder.OpenComponent<TelerikDropDownButton>(83);
                __builder.AddComponentParameter(84, "Class", "smapp-icon sm-center-overflow");
                __builder.AddComponentParameter(85, "Title", OverflowTitle);
                __builder.AddComponentParameter(86, "Icon", (object)SvgIcon.MoreHorizontal);
                __builder.AddComponentParameter(87, "Size", GetSize());
                __builder.AddComponentParameter(88, "FillMode", "flat");
                __builder.AddComponentParameter(89, "ShowArrowButton", false);
                __builder.AddAttribute(90, "DropDownButtonItems", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                {
                    // The fragment reads visibleCount and desktopItems from this render pass, so
                    // its entries match the buttons drawn alongside them.
                    for (int j = visibleCount; j < desktopItems.Count; j++)
                    {
                        var overflowItem = desktopItems[j];
                        __builder2.OpenComponent<DropDownButtonItem>(91);
                        // The drop-down entry supplies no mouse event, so an empty MouseEventArgs
                        // is passed; TelerikButtonClicked ignores it anyway.
                        __builder2.AddComponentParameter(92, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)(() => TelerikButtonClicked(new MouseEventArgs(), overflowItem))));
                        __builder2.AddAttribute(93, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
                        {
                            if (overflowItem.SvgIcon != null)
                            {
                                __builder3.OpenComponent<TelerikSvgIcon>(94);
                                __builder3.AddComponentParameter(95, "Icon", (object)(ISvgIcon)overflowItem.SvgIcon);
                                __builder3.CloseComponent();
                            }
                            else
                            {
                                // Without an SvgIcon the entry uses a plain span with the item's
                                // ctx-center-* class, so the image comes from the same generated
                                // CSS as the buttons.
                                __builder3.OpenElement(96, "span");
                                __builder3.AddAttribute(97, "class", "sm-center-overflow-icon ctx-center-" + overflowItem.Order);
                                __builder3.AddAttribute(98, "aria-hidden", "true");
                                __builder3.CloseElement();
                            }

                            __builder3.AddContent(99, overflowItem.Text);
                        });
                        __builder2.CloseComponent();
                    }
                });
                __builder.CloseComponent();
            }
        }
        __builder.CloseElement();
    }

    #endregion

    #region Parameter

    /// <summary>
    /// Groups whose Children become buttons; null renders only the style block, the drawer button
    /// on desktop, and an empty span.
    /// </summary>
    [Parameter] public List<MenuObject> Menu { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> ToggleDrawer { get; set; }
    [Parameter] public EventCallback<MenuObject> CommandClicked { get; set; }
    [Parameter] public bool IsMobile { get; set; }   
    /// <summary>
    /// Used only by the desktop layout; the mobile layout applies its own seven-per-group bound.
    /// </summary>
    [Parameter] public int? MaxVisibleItems { get; set; }

    #endregion

    #region Services

    /// <summary>
    /// Supplies the cart count for the badge and the CartItemsChanged event that drives
    /// re-rendering; it is also passed through to image URL lookup.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; } = null!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private IHelperService HelperService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Inject] private SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private MemoryLogger Logger { get; set; } = null!;
    [Inject] private Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private Services.ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = null!;
    #endregion
    /// <summary>
    /// Sorts each group in place and concatenates the children with WebRelevant false in group
    /// order. For example, groups with [A, B(WebRelevant)] and [C] yield [A, C].
    /// </summary>
    private List<MenuObject> GetDesktopItems()
    {
        List<MenuObject> desktopItems = new List<MenuObject>();

        for (int i = 0; Menu != null && i < Menu.Count; i++)
        {
            Menu[i].Children.Sort(new MenuItemSortComparer());
            desktopItems.AddRange(Menu[i].Children.Where(child => !child.WebRelevant));
        }

        return desktopItems;
    }

    /// <summary>
    /// Subscribing here pairs with the removal in DisposeAsyncCore; without that removal the
    /// service would keep this component alive and keep calling it after disposal.
    /// </summary>
    protected override Task OnInitializedSafeAsync()
    {
        StateProvider.CartItemsChanged += StateProviderOnCartItemsChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so StateHasChanged is routed through
    /// InvokeAsync. The int argument is not read; the new count is fetched from StateProvider
    /// during the re-render.
    /// </summary>
    private async Task StateProviderOnCartItemsChanged(object sender, int e)
    {
        await InvokeAsync(StateHasChanged);
    }


    /// <summary>
    /// Does nothing when the parent bound no CommandClicked handler. The mouse arguments are not
    /// used; only the menu item is passed on.
    /// </summary>
    public async Task TelerikButtonClicked(MouseEventArgs args, MenuObject mnuObject)
    {
        if (CommandClicked.HasDelegate)
        {
            await CommandClicked.InvokeAsync(mnuObject);
        }
    }


  

    /// <summary>
    /// Desktop adds a left margin and mobile a right margin to the span that holds the buttons.
    /// </summary>
    private string GetStyle() => !IsMobile ? "margin-left: 50px;" : "margin-right: 20px";

    private string GetSize() => !IsMobile ? "sm" : "lg";

    private int GetImageSize() => !IsMobile ? 24 : 32;

    private int GetButtonSize() => !IsMobile ? 20 : 25;

    /// <summary>
    /// The handler is removed only when disposing is true; the base class's dispose runs in both
    /// cases, after the removal.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (disposing)
        {
            StateProvider.CartItemsChanged -= StateProviderOnCartItemsChanged;
        }

        await base.DisposeAsyncCore(disposing);
    }


    /// <summary>
    /// Covers every child of every group, including WebRelevant items and mobile items past the
    /// seven-per-group bound, so the CSS can contain rules for buttons that are never drawn. Two
    /// items with the same Order both emit a rule under one class name.
    /// </summary>
    private string GetCssForImages(int imgSize, int buttonSize)
    {
        System.Text.StringBuilder ret = new System.Text.StringBuilder();
        for (int i = 0; Menu != null && i < Menu.Count; i++)
        {
            for (int m = 0; m < Menu[i].Children.Count; m++)
            {
                // Image lookup depends on the cache service and account state; the URL is built
                // per item from its Icon value at the requested image size.
                string sUrl = NavBar.MenuLoader.GetImageUrlAsCss(ImageCacheService, StateProvider, imgSize, Menu[i].Children[m].Icon);
                ret.AppendLine(NavBar.MenuLoader.GetImageCss(sUrl, "ctx-center-" + Menu[i].Children[m].Order.ToString(), buttonSize));
            }
        }

        return ret.ToString();
    }
}
