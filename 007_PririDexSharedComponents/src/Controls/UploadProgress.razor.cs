/*
 * Code-behind for an upload progress display: it receives a numeric value, an optional text and
 * label visibility from its parent, and keeps a label position that defaults to Telerik's centered
 * placement.
 */
using Microsoft.AspNetCore.Components;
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
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Controls
{
    public partial class UploadProgress
    {
        /// <summary>
        /// Nothing here clamps or validates this integer, so the parent controls its range.
        /// </summary>
        [Parameter] public int Value { get; set; }
        [Parameter] public string ProgressText { get; set; } = string.Empty;
        /// <summary>
        /// The label is shown unless the parent explicitly passes false.
        /// </summary>
        [Parameter] public bool IsLabelVisible { get; set; } = true;
        /// <summary>
        /// Without [Parameter], this cannot be set as a component attribute, so it stays Center
        /// unless code assigns it directly.
        /// </summary>
        public ProgressBarLabelPosition LabelPosition { get; set; } = ProgressBarLabelPosition.Center;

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
}
