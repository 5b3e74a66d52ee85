/*
 * Replaces the rendering of Telerik's tab strip overflow menu so that each overflowed tab can be
 * drawn through a caller-supplied ItemTemplate. The base class keeps its overflow list and tab
 * activation non-public, so both are looked up once by reflection into static fields and reached
 * through GetOverflowTabs and ActivateTabAsync. BuildRenderTree first checks CanRenderItemTemplate
 * and falls back to the base markup when there is no template or the reflected members are missing
 * or have unexpected types. Otherwise it renders a TelerikDropDownButton with one item per
 * overflow tab. The button is wrapped in two named cascading values, IsIconButton and
 * ShouldFitToScreen, both set to true for its descendants.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Collections;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Controls;

public class SmTabStripOverflowMenu : TabStripOverflowMenu
{
    /// <summary>
    /// Asks the trimmer to keep the non-public methods and properties of TabStripOverflowMenu,
    /// which this lookup and the next one need. Without them, both lookups could return null and
    /// the template path would switch off.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicMethods | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TabStripOverflowMenu))]
    private static readonly PropertyInfo? OverflowTabsProperty = typeof(TabStripOverflowMenu).GetProperty("OverflowTabs", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Matches only an ActivateTabAsync overload that takes exactly one TabStripTab argument.
    /// </summary>
    private static readonly MethodInfo? ActivateTabMethod = typeof(TabStripOverflowMenu).GetMethod("ActivateTabAsync", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(TabStripTab)]);

    [Parameter]
    public RenderFragment<TabStripTab>? ItemTemplate { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
       
        // Uses the base rendering unless a template is set and both reflected members look as
        // expected, so a changed base class degrades to the stock menu instead of failing.
        if (ItemTemplate == null || !CanRenderItemTemplate)
        {
            base.BuildRenderTree(__builder);
            return;
        }

        // The overflow list is read once per render, so the button's Enabled flag and the dropdown
        // items below come from the same snapshot.
        var overflowTabs = GetOverflowTabs();

        (__builder).OpenComponent<CascadingValue<bool>>(0);
        (__builder).AddComponentParameter(1, "Name", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(("IsIconButton")))!);
        (__builder).AddComponentParameter(2, "Value", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((true)))!);
        (__builder).AddComponentParameter(3, "ChildContent", (RenderFragment)((__builder2) => {
            (__builder2).OpenComponent<CascadingValue<bool>>(4);
            (__builder2).AddComponentParameter(5, "Name", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(("ShouldFitToScreen")))!);
            (__builder2).AddComponentParameter(6, "Value", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((true)))!);
            (__builder2).AddComponentParameter(7, "ChildContent", (RenderFragment)((__builder3) => {
                (__builder3).OpenComponent<TelerikDropDownButton>(8);
                (__builder3).AddComponentParameter(9, "Class", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Class + " k-tabstrip-overflow-button"))!);
                (__builder3).AddComponentParameter(10, "FillMode", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(FillMode))!);
                (__builder3).AddComponentParameter(11, "Enabled", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(overflowTabs.Count > 0))!);
                (__builder3).AddComponentParameter(12, "ThemeColor", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ThemeColor))!);
                (__builder3).AddComponentParameter(13, "Size", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Size))!);
                (__builder3).AddComponentParameter(14, "Id", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Id))!);
                (__builder3).AddComponentParameter(15, "Title", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Title))!);
                (__builder3).AddComponentParameter(16, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(Icon));
                (__builder3).AddAttribute(17, "DropDownButtonItems", (RenderFragment)((__builder4) => {
                    // Each item is disabled when its tab is disabled. The foreach variable is
                    // fresh on every iteration, so each OnClick closure activates its own tab and
                    // not the last one.
                    foreach (var tab in overflowTabs)
                    {
                        (__builder4).OpenComponent<DropDownButtonItem>(18);
                        (__builder4).AddComponentParameter(19, "Enabled", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!tab.Disabled))!);
                        (__builder4).AddComponentParameter(20, "OnClick", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateTabAsync(tab))))!);
                        (__builder4).AddAttribute(21, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder5) => {
                            // The caller's template renders the item body from the tab object.
                            __builder5.AddContent(22, ItemTemplate(tab));
                        }));
                        (__builder4).CloseComponent();
                    }
                }));
                (__builder3).AddAttribute(23, "DropDownButtonSettings", (RenderFragment)((__builder4) => {
                    (__builder4).OpenComponent<DropDownButtonPopupSettings>(24);
                    (__builder4).AddComponentParameter(25, "Height", (object)("auto"));
                    (__builder4).CloseComponent();
                }));
                (__builder3).CloseComponent();
            }));
            (__builder2).CloseComponent();
        }));
        (__builder).CloseComponent();
    }

    /// <summary>
    /// Requires exact type matches. A missing member yields null, and null compared with a Type is
    /// false, so a failed lookup gives false. An OverflowTabs property typed as
    /// List&lt;TabStripTab&gt; would also fail this check.
    /// </summary>
    internal static bool CanRenderItemTemplate =>
        OverflowTabsProperty?.PropertyType == typeof(IEnumerable<TabStripTab>) &&
        ActivateTabMethod?.ReturnType == typeof(Task);

    /// <summary>
    /// Copies the reflected sequence into a list. A missing property or a null value gives an empty
    /// list, which leaves the dropdown button disabled.
    /// </summary>
    private List<TabStripTab> GetOverflowTabs() => ((IEnumerable<TabStripTab>?)OverflowTabsProperty?.GetValue(this))?.ToList() ?? [];

    /// <summary>
    /// Invokes the base activation on this instance. If the method was not found, it returns a
    /// completed task, so the click has no effect.
    /// </summary>
    private Task ActivateTabAsync(TabStripTab tab) => (Task?)ActivateTabMethod?.Invoke(this, [tab]) ?? Task.CompletedTask;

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
}
