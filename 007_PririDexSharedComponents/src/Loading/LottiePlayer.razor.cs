/*
 * Code-behind for a component that plays a Lottie animation. Parameters give its CSS class, play
 * mode and source. On initialization, AutoPlay and Loop, both true by default, become autoplay and
 * loop entries of an attribute dictionary for the player element. Services come in through
 * property injection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Common.DisplaySettings;

namespace PririDex.SharedComponents.Loading;

public partial class LottiePlayer : ComponentBase
{
    /// <summary>
    /// Maps the play flags to attributes of the lottie-player element.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Runs once per component instance, so a later change of AutoPlay or Loop does not add or
        // remove the attributes.
        if (AutoPlay)
        {
            // A boolean true value, added only when the flag is set.
            AdditionalAttributes.Add("autoplay", true);
        }

        if (Loop)
        {
            AdditionalAttributes.Add("loop", true);
        }
    }
    #region Inject
    /// <summary>
    /// Set by the Blazor container before initialization; null! only silences the nullable warning
    /// until then.
    /// </summary>
    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private IHelperService HelperService { get; set; } = null!;

    [Inject]
    private ICameraService CameraService { get; set; } = null!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Parameter]
    public string Class { get; set; } = string.Empty;

    [Parameter]
    public bool AutoPlay { get; set; } = true;

    [Parameter]
    public bool Loop { get; set; } = true;

    /// <summary>
    /// Defaults to "normal".
    /// </summary>
    [Parameter]
    public string Mode { get; set; } = "normal";

    /// <summary>
    /// Empty by default until the parent passes an animation source.
    /// </summary>
    [Parameter]
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// A fresh dictionary per instance, filled only by OnInitializedAsync.
    /// </summary>
    private IDictionary<string, object> AdditionalAttributes { get; set; } = new Dictionary<string, object>();
    #endregion
}
