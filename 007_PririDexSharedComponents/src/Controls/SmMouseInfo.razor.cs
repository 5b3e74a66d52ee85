/*
 * Tracks the mouse position and the viewport size by loading a JS module after the first render
 * and handing it a .NET object reference, which the script uses to call UpdateMousePosition.
 * Positions are cached in fields and returned by GetMousePosition. GetScreenSizeAsync asks the
 * module again on each call. Until the module is loaded, the position reads 0,0 and the screen
 * size is null. On disposal the module's listener is removed and both references are released.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PririDex.Common.Dialog;
using PririDex.Common.Infrastructure;
using PririDex.Common.Icons;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Controls {
	/// <summary>
	/// Tracks the current mouse position and the browser viewport size through a JS module.
	/// </summary>
	public class SmMouseInfo : MouseInfoComponentBase {
		private double _mouseX;
		private double _mouseY;
		private double _screenWidth;
		private double _screenHeight;
		private DotNetObjectReference<SmMouseInfo> _objRef;
		private IJSObjectReference _module;

		protected override void BuildRenderTree(RenderTreeBuilder builder) {
			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "id", Id);
			builder.AddAttribute(3, "class", "SmMouseInfo");
			builder.CloseElement();
		}

		/// <summary>
		/// The _objRef check prevents a repeated first-render pass from creating a second reference
		/// and registration. The module has to be imported and registered before the screen size
		/// can be read from it.
		/// </summary>
		protected override async Task OnAfterRenderSafeAsync(bool firstRender) {
			if (firstRender && _objRef == null) {
				// Create object reference only once per component instance
				_objRef = DotNetObjectReference.Create(this);
				IJSObjectReference jSObjectReference = await Js.InvokeAsync<IJSObjectReference>("import",
					"./_content/PririDex.SharedComponents/SmMouseInfo.js");
				_module = jSObjectReference;
				await _module.InvokeVoidAsync("registerMouseEvent", _objRef);
				await UpdateScreenSize();
				StateHasChanged();
			}
		}

		/// <summary>
		/// The script may call this outside the renderer's context, so StateHasChanged is
		/// marshalled through InvokeAsync. The returned task is not awaited.
		/// </summary>
		[JSInvokable]
		public void UpdateMousePosition(double x, double y) {
			_mouseX = x;
			_mouseY = y;
			InvokeAsync(StateHasChanged);
		}

		public async Task UpdateScreenSize() {
			if (_module != null) {
				await GetScreenSizeAsync();
			}
		}

		/// <summary>
		/// Returns null when the module is not loaded. An ObjectDisposedException clears _module,
		/// so every later call returns null without touching JS, and callers must handle that case.
		/// </summary>
		public override async Task<ScreenSize> GetScreenSizeAsync() {
			ScreenSize result = null;
			if (_module != null) {
				try {
					result = await _module.InvokeAsync<ScreenSize>("getScreenSize");
					_screenWidth = result.Width;
					_screenHeight = result.Height;
				} catch (ObjectDisposedException) {
					_module = null;
				}
			}

			return result;
		}

		public override MousePosition GetMousePosition() {
			return new MousePosition {
				MouseX = _mouseX,
				MouseY = _mouseY
			};
		}

		/// <summary>
		/// The listener is removed before the module is disposed, and the object reference is
		/// released after both. Base disposal runs last in every case.
		/// </summary>
		protected override async ValueTask DisposeAsyncCore(bool disposing) {
			if (disposing) {
				if (_module != null) {
					await _module.InvokeVoidAsync("removeMouseEvent");
					await _module.DisposeAsync();
				}

				_objRef?.Dispose();
			}

			await base.DisposeAsyncCore(disposing);
		}

		[Inject] private IImageCacheService ImageCacheService { get; set; }

		[Inject] private IHelperService HelperService { get; set; }

		[Inject] private ICameraService CameraService { get; set; }

		[Inject] private SplashScreenHandler Splash { get; set; }

		[Inject] private MemoryLogger Logger { get; set; }

		[Inject] private ThemeFactory ThemesFactory { get; set; }

		[Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler
			MandantSelectionWindowsHandling { get; set; }

		[Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

		[Inject] private ClipboardService ClipboardService { get; set; }

		[Inject] private BasicObjectManager Bom { get; set; }

		[Inject] private ISeltavanClientClient SeltavanClient { get; set; }

		[Inject] private IJSRuntime Js { get; set; }
	}
}
