/*
 * Renders a Blazor component whose whole output is one fixed block of HTML naming the shared
 * components library, and declares a set of services for the framework to inject into it. The
 * render uses nothing but that constant markup string, so every render produces identical output.
 * The injected services are set when the renderer creates the component, before any lifecycle
 * method runs.
 */
#nullable restore
namespace PririDex.SharedComponents
{
    public class Component1 : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Emits the entire output as a single markup frame. Sequence number 0 is the frame's fixed
        /// position for render diffing, so the markup text can change without changing the frame
        /// layout.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.AddMarkupContent(0, "<div class=\"my-component\" b-z96qeahah4>\r\n    This component is defined in the <strong b-z96qeahah4>PririDex.SharedComponents</strong> library.\r\n</div>");
        }
        /// <summary>
        /// Each injected property is filled from the service container when the component is
        /// instantiated, and a service type that is not registered makes instantiation throw. The
        /// null! initializer only silences the nullable warning until injection assigns the
        /// property.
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
}
