/*
 * Gathers, through dependency injection, the services this window uses, from image caching and
 * logging to window handlers, clipboard access and a client; no behaviour is declared in this
 * part.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using Telerik.Blazor;
using Telerik.Blazor.Components;


namespace PririDex.SharedComponents.Controls;

public partial class DragDropWindow
{
    /// <summary>
    /// The null! initializers only silence nullable warnings; Blazor assigns each [Inject] property
    /// when it creates the component, before its lifecycle methods run, so these are set by the
    /// time any code uses them.
    /// </summary>
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private IHelperService HelperService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Inject] private SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private MemoryLogger Logger { get; set; } = null!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
}
