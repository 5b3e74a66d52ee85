/*
 * Declares a class in the shared components namespace with an empty protected Execute method and a
 * set of private properties marked for Blazor dependency injection. The class derives from no
 * component base type.
 */
namespace PririDex.SharedComponents;
#nullable restore
public class _Imports
{
    /// <summary>
    /// Has an empty body, so calling it has no effect and cannot throw.
    /// </summary>
    protected void Execute()
    {
    }
    /// <summary>
    /// The Inject attribute marks the property for the Blazor component activator to set from the
    /// service container. The null! initializer suppresses nullable warnings, so the property holds
    /// null until something assigns it.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.Infrastructure.Service.IHelperService HelperService { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.Infrastructure.Service.ICameraService CameraService { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.Common.Logging.MemoryLogger Logger { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::Microsoft.JSInterop.IJSRuntime Js { get; set; } = null!;
}
