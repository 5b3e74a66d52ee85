/*
 * Renders a fixed set of six dialog components (level measurement, date message box, option
 * selection, report output selection, password change and SAP login) one after another, with a
 * line break between each. No parameters or callbacks are passed, so each child component manages
 * its own visibility and state. The injected services are not used in the rendering shown here.
 */
using Microsoft.AspNetCore.Components;

using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.Views;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Tree;
using PririDex.Common.Icons;
using PririDex.Common;
using PririDex.Common.Logging;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Identity;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Search;
using PririDex.SharedComponents.Core;
using PririDex.Common.Dialog;

namespace PririDex.SharedComponents.ApiWindows
{
    public class ApiWindows : ComponentBase
    {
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
        [Inject] private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = default!;
        [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

        /// <summary>
        /// Each child is opened and closed at once, so it gets only its default parameter values.
        /// The literal sequence numbers 0 to 10 let Blazor's diff match nodes between renders. They
        /// must stay constant and unique within this method, so a new dialog needs new numbers
        /// rather than shifted ones.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PegelMessung>(0);
            __builder.CloseComponent();
            // The CR/LF markup only reproduces the whitespace between the component tags and has
            // no layout role of its own.
            __builder.AddMarkupContent(1, "\r\n");
            __builder.OpenComponent<SmDateMessageBox>(2);
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n");
            __builder.OpenComponent<SmOptionSelection>(4);
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n");
            __builder.OpenComponent<SmReportOutputSelection>(6);
            __builder.CloseComponent();
            __builder.AddMarkupContent(7, "\r\n");
            __builder.OpenComponent<SmPasswordChange>(8);
            __builder.CloseComponent();
            __builder.AddMarkupContent(9, "\r\n");
            __builder.OpenComponent<SmSapLogin>(10);
            __builder.CloseComponent();
        }
    }
}
