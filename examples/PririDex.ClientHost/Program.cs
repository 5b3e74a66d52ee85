// Stand-in for 003's MAUI BlazorWebView host, which cannot open a window here: an ASP.NET Core app that renders
// 002's App with interactive server rendering in 003's host page. The UI's services come from 003's own
// MauiProgram.AddClientServices; only what needs a MAUI platform is replaced below.
using System.Globalization;
using PririDex.ClientHost;
using PririDex.ClientMaui;
using PririDex.ClientMaui.Components;
using PririDex.Common.Icons;
using PririDex.Common.Models.Identity;
using PririDex.Common.Splash;

// German, as CreateMauiApp sets it.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("de-DE");

var builder = WebApplication.CreateBuilder(args);
// The parts' web assets (_content/...) from their projects, in any environment.
builder.WebHost.UseStaticWebAssets();

// 003's embedded start settings (the server address) first, so this host's own settings override them.
using (Stream settings = typeof(MauiProgram).Assembly.GetManifestResourceStream("PririDex.ClientMaui.wwwroot.appsettings.json")!)
{
    builder.Configuration.Sources.Insert(0, new ChainedConfigurationSource { Configuration = new ConfigurationBuilder().AddJsonStream(settings).Build() });
}

string apiAddress = builder.Configuration["SeltavanConfiguration:ApiAdress"]!;
ConfigurationHelper.ApiAddress = apiAddress;
// The client's data folder, as on Windows: <application data>/PririDex.
string appData = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PririDex")).FullName;
MauiProgram.AddClientServices(builder, apiAddress, appData);

// In place of AddMauiBlazorWebView and of the services that read FileSystem.AppDataDirectory.
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSingleton<IImageCacheService, ImageCacheDummy>();
builder.Services.AddSingleton<ISplashTemplateService>(sp => new SplashTemplateService(sp.GetRequiredService<IHttpClientFactory>(), appData));
builder.Services.AddSingleton<IWaitTemplateService>(sp => new WaitTemplateService(sp.GetRequiredService<IHttpClientFactory>(), appData));
// MAUI's container takes singletons that depend on scoped services (LanguageResources on IAccountManagement);
// ASP.NET Core's scope validation would refuse them.
builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode();
app.Run();
