/*
 * Serves the /animation page, which renders only a LottiePlayer component set to play a remote
 * animation file in normal mode, looping and starting by itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;

namespace PririDex.ClientApp.Pages
{
	/// <summary>
	/// AllowAnonymous lets this page render without a signed-in user.
	/// </summary>
	[AllowAnonymous]
	[Route ("/animation")]
	public class Animation : ComponentBase
	{
		protected override void BuildRenderTree (
			RenderTreeBuilder __builder
		)
		{
			// Sequence numbers 0 to 4 are fixed literals, so the renderer can match this tree to
			// the previous render when diffing; they must stay unique and increasing within this
			// method.
			__builder.OpenComponent<LottiePlayer>(0);
			// Each name must match a parameter that LottiePlayer declares, and each value is
			// passed as object.
			__builder.AddComponentParameter(1, "Mode", (object) "normal");
			__builder.AddComponentParameter(2, "Loop", (object) true);
			__builder.AddComponentParameter(3, "AutoPlay", (object) true);
			__builder.AddComponentParameter(4, "Source", (object) "https://assets2.lottiefiles.com/datafiles/WFKIUGAVvLl1azi/data.json");
			__builder.CloseComponent();
		}

		/// <summary>
		/// Inject properties are assigned from the dependency injection container when the
		/// component is created, before parameters are set or anything renders.
		/// </summary>
		[Inject]
		private IImageCacheService ImageCacheService {
			get;
			set;
		}

		[Inject]
		private MemoryLoggerConfiguration LoggerConfig {
			get;
			set;
		}

		[Inject]
		private MemoryLogger Logger {
			get;
			set;
		}

		[Inject]
		private Microsoft.Extensions.Configuration.IConfiguration Configuration {
			get;
			set;
		}

		[Inject]
		private ThemeFactory ThemesFactory {
			get;
			set;
		}

		[Inject]
		private MandantSelectionWindowsHandler MandantSelectionWindowsHandling
		{
			get;
			set;
		}

		[Inject]
		private OptionsWindowHandler OptionsWindow
		{
			get;
			set;
		}

		[Inject]
		private ISyncLocalStorageService LocalStorage
		{
			get;
			set;
		}

		[Inject]
		private LanguageResources LngResources
		{
			get;
			set;
		}

		[Inject]
		private UserAgentService UserAgentService {
			get;set;
		}

		[Inject]
		private BasicObjectManager Bom {
			get; set;
		}

		[Inject]
		private ISeltavanClientClient SeltavanClient {
			get; set;
		}

		[Inject]
		private IAccountManagement StateProvider {
			get; set;
		}
	}
}
