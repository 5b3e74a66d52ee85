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
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Controls
{
    public partial class ThemeChooser : IDisposable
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
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = default!;
        [Inject] private IJSRuntime Js { get; set; } = default!;


        [Parameter] public string Value { get; set; } = string.Empty;
        [Parameter] public EventCallback<string> ValueChanged { get; set; } = default!;

        private string _selectedValue = String.Empty;
        private string? _lastParameterValue;
        // Bumped on every selection/sync; the async JS setTheme call is fire-and-forget, so it must
        // never overwrite a NEWER intent (async selection, or the initial stored-theme read).
        private int _themeOperation;
        private bool _initialized;
        private bool _disposed;

        /// <summary>
        /// Bumping the counter makes any in-flight selection or initial JS read see a mismatch, so
        /// it neither reports a value nor reconciles after disposal.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _themeOperation++;
        }

        protected override void OnParametersSet()
        {
            if (Value != _lastParameterValue)
            {
                _lastParameterValue = Value;

                if (_selectedValue != Value)
                {
                    _selectedValue = Value;

                    // Override a pending async selection AND any in-flight initial JS read,
                    // whose result must not win over this newer theme.
                    if (_initialized)
                    {
                        _themeOperation++;
                    }

                    // The returned task is not awaited; HandleThemeSelected swallows JS failures
                    // itself, so an unobserved fault cannot surface here.
                    HandleThemeSelected(Value);
                }
            }
        }

        /// <summary>
        /// A null value passes the equality check against a non-empty selection and is stored via
        /// the null-forgiving assignment.
        /// </summary>
        private async Task DropDownValueChanged(string? value)
        {
            // Disposed or unchanged: nothing to apply or report.
            if (_disposed || _selectedValue == value)
            {
                return;
            }

            // Claim a new operation number before the await; any later selection, parameter change
            // or dispose bumps the counter and invalidates this one.
            int operation = ++_themeOperation;
            _selectedValue = value!;
            await HandleThemeSelected(value);

            // Skip the callback if a newer selection arrived (or the component was disposed) while
            // the JS half was in flight, so a stale pick can never be persisted.
            if (!_disposed && operation == _themeOperation && ValueChanged.HasDelegate)
            {
                await ValueChanged.InvokeAsync(value);
            }
        }

        private IEnumerable<ThemeItem> Themes => ThemesFactory.Themes;

        private async Task HandleThemeSelected(string? value)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                await Js.InvokeVoidAsync("themeChooser.setTheme", value);
            }
            catch
            {
                // Browser sync is best-effort; a disposed circuit/session is not a failure.
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Captured before the JS read; if the counter moved meanwhile, a parameter change or
            // dispose happened and the stored browser theme must not win.
            int operation = _themeOperation;

            try
            {
                // Reflect the choice stored in the browser.
                string? current = await Js.InvokeAsync<string?>("themeChooser.getTheme");

                if (!_disposed && operation == _themeOperation)
                {
                    string initial = ThemeNames.Resolve(Value, current);
                    // Goes through the normal selection path, so the resolved theme is applied in
                    // the browser and reported to the owner like a user pick.
                    await DropDownValueChanged(initial);

                    // A Value that arrived during this await already reconciled the picker.
                    _lastParameterValue = Value;
                }
            }
            catch
            {
                // JS unavailable during prerender/offline: keep the owner's current theme.
            }
            finally
            {
                // Set even when the JS read fails, so later parameter changes start bumping the
                // operation counter.
                _initialized = true;
            }
        }
    }
}
