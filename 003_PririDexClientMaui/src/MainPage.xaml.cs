using Microsoft.AspNetCore.Components.WebView;
using PririDex.ClientApp;
using PririDex.ClientMaui.Components;
using PririDex.ClientMaui.Components.SplashOverlay;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;
using PririDex.SharedComponents;
using PririDex.SharedComponents.Loading;
using System.Globalization;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Models;
#if ANDROID
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;
using PririDex.Common.Controls.DynamicToolbar;
using PririDex.McpIntegration;
using WebView = Android.Webkit.WebView;
#endif

namespace PririDex.ClientMaui;

public partial class MainPage
{
    public MainPage(MauiSplashOverlayService splashOverlayService)
    {
        ArgumentNullException.ThrowIfNull(splashOverlayService);

        InitializeComponent();

        splashOverlayService.RegisterHost(SplashOverlayHost);

        CultureInfo culture = new CultureInfo("de-DE");
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;

        ConfigurationHelper.StoreConfigurationRequest += ConfigurationHelperOnStoreConfigurationRequest;
        ConfigurationHelper.RequestGeoControl += ConfigurationHelper_RequestGeoControl;
        ConfigurationHelper.DownloadRequest += ConfigurationHelper_DownloadRequest;
        ConfigurationHelper.ThemeChanged += ConfigurationHelper_ThemeChanged;
        ConfigurationHelper.RequestResource += ConfigurationHelper_RequestResource;
        BlazorWebView.WebResourceRequested += BlazorWebView_WebResourceRequested;
    }

    private async Task ConfigurationHelper_RequestResource(ResourceRequest e)
    {
        if (!string.IsNullOrEmpty(e.ResourceName) && !string.IsNullOrEmpty(e.Destination))
        {
            string destinationFile = Path.Combine(e.Destination, e.ResourceName);
            await using Stream stream = await FileSystem.OpenAppPackageFileAsync(e.ResourceName);
            await using FileStream outputStream = File.Create(destinationFile);
            await stream.CopyToAsync(outputStream);
        }
    }

    private void BlazorWebView_WebResourceRequested(object? sender, WebViewWebResourceRequestedEventArgs e)
    {
        if (e.Uri.Host == "cache.local" && e.Uri.ToString().IndexOf("/images/", StringComparison.OrdinalIgnoreCase) > -1)
        {
            string fileName = Path.GetFileName(e.Uri.LocalPath);

            if (!string.IsNullOrEmpty(fileName))
            {
                string imageCachePath;
                if (ConfigurationHelper.ImageCacheService is not null)
                {
                    imageCachePath = Path.Combine(ConfigurationHelper.ImageCacheService.GetLocalPath(), fileName);
                }
                else
                {
                    imageCachePath = Path.Combine(FileSystem.AppDataDirectory, "images", fileName);
                }

                if (File.Exists(imageCachePath))
                {
                    e.Handled = true;
                    var fileStream = File.OpenRead(imageCachePath);
                    e.SetResponse(200, "OK", new Dictionary<string, string>(), fileStream);
                }
            }
        }
    }

    private async Task ConfigurationHelper_ThemeChanged(ThemeStyle e)
    {
        ConfigurationHelper.ThemeColor = e.MainBackColorLight ?? "";

        try
        {
            if (BackgroundColor != Color.FromArgb(ConfigurationHelper.ThemeColor))
            {
                BackgroundColor = Color.FromArgb(ConfigurationHelper.ThemeColor);
            }

            // Set status bar color on Android and other platforms that use transparent status bar
#if ANDROID
            if (Shell.Current is not null)
            {
                Shell.Current.BackgroundColor = Color.FromArgb(ConfigurationHelper.ThemeColor);
            }
#endif
        }
        catch
        {
            // ignored
        }
        MainContentPage.SafeAreaEdges = SafeAreaEdges.All;

        await Task.CompletedTask;
    }

    private Task ConfigurationHelper_RequestGeoControl(GeoControlRequest e)
    {
        e.ControlShown = true;
        MainThread.BeginInvokeOnMainThread(new Action(() =>
        {
            Navigation.PushModalAsync(new NavigationPage(new MauiMap(e.Data, e.LatLngData)), true);
        }));
        return Task.CompletedTask;
    }

    private async Task ConfigurationHelper_DownloadRequest(FileDownload e)
    {
        if (e.ContentType == "LINK")
        {
            if (!string.IsNullOrEmpty(e.FileName))
            {
                if (e.FileName.ToUpper().StartsWith("TEL:"))
                {
                    if (PhoneDialer.Default.IsSupported)
                    {
                        PhoneDialer.Default.Open(e.FileName.Substring(4));
                    }
                }
                else if (e.FileName.ToUpper().StartsWith("MAILTO:"))
                {
                    if (Microsoft.Maui.ApplicationModel.Communication.Email.Default.IsComposeSupported)
                    {
                        String[] recipients = new String[] { e.FileName.Substring(7) };
                        EmailMessage message = new EmailMessage(string.Empty, string.Empty, recipients)
                        {
                        };

                        await Microsoft.Maui.ApplicationModel.Communication.Email.Default.ComposeAsync(message);
                    }
                }
                else if (e.FileName.ToUpper().StartsWith("MAIL:"))
                {
                    if (Microsoft.Maui.ApplicationModel.Communication.Email.Default.IsComposeSupported)
                    {
                    }
                }
                else
                {
                    await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(e.FileName);
                }
            }
        }
        else if (e.FileContent != null && !string.IsNullOrWhiteSpace(e.FileName))
        {
            bool isEmail = e.FileName.ToLower().EndsWith(".eml");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Handles store configuration requests and writes the configuration for the given address.
    /// Asks for an application restart afterwards if this is required.
    /// </summary>
    /// <param name="sender">The sender object, typically IAccountManagement instance</param>
    /// <param name="e">The configuration address string</param>
    private async Task ConfigurationHelperOnStoreConfigurationRequest(object? sender, string e)
    {
        IAccountManagement? stateManagement = sender as IAccountManagement;
        if (!e.StartsWith("https://")
            && !e.StartsWith("http://"))
        {
            e = "https://" + e;
        }

        try
        {
            Uri uri = new Uri(e);
            await WriteConfiguration(stateManagement, uri);
        }
        catch (Exception)
        {
            await DisplayAlertAsync("Konfiguration", "Die Konfiguration konnte nicht gespeichert werden.", "Ok");
            return;
        }

        if (ConfigurationHelper.RestartAfterConfig)
        {
            PririDex.SharedComponents.Loading.SplashScreenHandler? splashScreenHandler = ConfigurationHelper.SplashHandler as SplashScreenHandler;
            if (splashScreenHandler != null)
            {
                splashScreenHandler.Close();
            }

            await DisplayAlertAsync("Konfiguration", "Die Konfiguration wurde gespeichert. Bitte starten Sie die App neu.", "Ok");
            Application.Current?.Quit();

        }
        else
        {
            ConfigurationHelper.RequireDbSelection = false;
        }
    }

    private async Task WriteConfiguration(IAccountManagement? stateManagement, Uri e)
    {
        Components.Manifest? readManifest = null;
        string az = $"{e.Host}:{e.Port}";

        string httpPrefix = e.Scheme + "://";

        bool requireDbSelection = false;
        if (stateManagement is not null)
        {
            int port = -1;
            HttpClient client = stateManagement.GetHttpClient();
            string content;
            try
            {
                if (client.BaseAddress is null
                    || client.BaseAddress.AbsoluteUri.IndexOf("backend", StringComparison.Ordinal) >= 0)
                {
                    throw new Exception("Invalid base address");
                }
                content = await GetManifestAsync(client, new Uri(client.BaseAddress, "/manifest.json").AbsoluteUri);
                readManifest = ManifestReader.ReadSettings(content);
            }
            catch (Exception)
            {
                port = 1;
            }

            if (port == 1 && ConfigurationHelper.RequireDbSelection.GetValueOrDefault())
            {
                // we need another way to find manifest file
                try
                {
                    await stateManagement.UpdateHttpClient(new Uri(httpPrefix + az + "/"));
                }
                catch (Exception)
                {

                }

                client = stateManagement.GetHttpClient();
                try
                {
                    if (client.BaseAddress is null)
                    {
                        throw new Exception("Invalid base address");
                    }
                    content = await GetManifestAsync(client, new Uri(client.BaseAddress, "/manifest.json").AbsoluteUri);
                    readManifest = ManifestReader.ReadSettings(content);
                }
                catch (Exception)
                {

                }
            }
        }

        string koz = httpPrefix + az + "/WebApi/";

        string json = "";
        json += "{" + Environment.NewLine;
        json += "\"SeltavanConfiguration\": {" + Environment.NewLine;

        if (!string.IsNullOrEmpty(readManifest?.SeltavanSettings?[0].ApiUrl))
        {
            json += "    " + $"\"ApiAdress\": \"{JsonValue(readManifest?.SeltavanSettings?[0].ApiUrl)}\"," + Environment.NewLine;

            if (ConfigurationHelper.RequireDbSelection.GetValueOrDefault() && stateManagement is not null)
            {
                // update authentication provider
                try
                {
                    await stateManagement.UpdateHttpClient(new Uri(readManifest?.SeltavanSettings?[0].ApiUrl ?? ""));
                    ConfigurationHelper.ApiAddress = readManifest?.SeltavanSettings?[0].ApiUrl ?? "";
                }
                catch
                {

                }
            }
        }
        else
        {
            json += "    " + $"\"ApiAdress\": \"{JsonValue(koz)}\"," + Environment.NewLine;

            if (ConfigurationHelper.RequireDbSelection.GetValueOrDefault() && stateManagement is not null)
            {
                // update authentication provider
                try
                {
                    await stateManagement.UpdateHttpClient(new Uri(koz));
                    ConfigurationHelper.ApiAddress = koz;
                }
                catch
                {

                }
            }
        }

        if (!string.IsNullOrEmpty(ConfigurationHelper.BasePath))
        {
            json += "    " + $"\"BaseAdress\": \"{JsonValue(ConfigurationHelper.BasePath)}\"," + Environment.NewLine;
        }
        else
        {
            if (readManifest?.SeltavanSettings?[0].ApiUrl is not null
                && !string.IsNullOrEmpty(readManifest?.SeltavanSettings?[0].ApiUrl))
            {
                json += "    " + $"\"BaseAdress\": \"{JsonValue(readManifest?.SeltavanSettings?[0].ApiUrl)}\"," + Environment.NewLine;
            }
            else
            {
                json += "    " + $"\"BaseAdress\": \"{JsonValue(httpPrefix + az)}/WebApi/\"," + Environment.NewLine;
            }
        }

        if (readManifest?.SeltavanSettings?[0].SignalRHub is not null
            && !string.IsNullOrEmpty(readManifest?.SeltavanSettings?[0].SignalRHub))
        {
            json += "    " + $"\"SignalRHub\": \"{JsonValue(readManifest?.SeltavanSettings?[0].SignalRHub)}\"," + Environment.NewLine;
        }
        else
        {
            json += "    " + $"\"SignalRHub\": \"{JsonValue(httpPrefix + az)}/WebApi/samtechub\"," + Environment.NewLine;
        }

        json += "    " + $"\"Subfolder\": \"\"," + Environment.NewLine;

        if ((readManifest?.SeltavanSettings?[0].UseLogging).GetValueOrDefault())
        {
            json += "    " + $"\"UseLogging\": \"1\"," + Environment.NewLine;
        }
        else
        {
            json += "    " + $"\"UseLogging\": \"0\"," + Environment.NewLine;
        }

        if (!string.IsNullOrEmpty(readManifest?.SeltavanSettings?[0].QrCodeLoginRaw))
        {
            json += "    " + $"\"QRCodeLogin\": \"{JsonValue(readManifest?.SeltavanSettings?[0].QrCodeLoginRaw)}\"," + Environment.NewLine;
        }
        else
        {
            json += "    " + $"\"QRCodeLogin\": \"1\"," + Environment.NewLine;
        }

        if ((readManifest?.SeltavanSettings?[0].MobileOnly).GetValueOrDefault())
        {
            json += "    " + $"\"MobileOnly\": \"1\"," + Environment.NewLine;
        }
        else
        {
            json += "    " + $"\"MobileOnly\": \"0\"," + Environment.NewLine;
        }

        if (!string.IsNullOrWhiteSpace(readManifest?.BackgroundColor))
        {
            json += "    " + $"\"BackgroundColor\": \"{JsonValue(readManifest?.BackgroundColor)}\"," + Environment.NewLine;
        }

        if (!string.IsNullOrWhiteSpace(readManifest?.ThemeColor))
        {
            json += "    " + $"\"ThemeColor\": \"{JsonValue(readManifest?.ThemeColor)}\"," + Environment.NewLine;
        }

        if (!string.IsNullOrEmpty(readManifest?.SeltavanSettings?[0].MainTabForeColor))
        {
            json += "    " + $"\"MainTabForeColor\": \"{JsonValue(readManifest?.SeltavanSettings?[0].MainTabForeColor)}\"," + Environment.NewLine;
        }

        if (!string.IsNullOrEmpty(readManifest?.Name))
        {
            json += "    " + $"\"Name\": \"{JsonValue(readManifest?.Name)}\"," + Environment.NewLine;
        }

        json += "    " + $"\"Dummy\": \"0\"" + Environment.NewLine;

        json += "  }" + Environment.NewLine;
        json += "}" + Environment.NewLine;

        // Plattform-spezifische Konfiguration schreiben
        if (OsTypeHelper.OsType == OsType.Windows)
        {
            // Windows - Konfiguration in C:\Users<user>\AppData\PririDex schreiben
            var configFilePath = ConfigurationHelper.SettingsFilePath;
            if (string.IsNullOrEmpty(configFilePath))
            {
                configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PririDex", "appsettings.json");
            }

            // Verzeichnis erstellen falls nicht vorhanden
            var directory = Path.GetDirectoryName(configFilePath) ?? string.Empty;
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch
                {
                }
            }

            // Konfiguration schreiben
            if (Directory.Exists(directory) && !File.Exists(configFilePath))
            {
                byte[] info = System.Text.Encoding.UTF8.GetBytes(json);
                await using (FileStream fs = new FileStream(configFilePath, FileMode.Create))
                {
                    await fs.WriteAsync(info, 0, info.Length);
                }
            }
        }
        else if (OsTypeHelper.OsType == OsType.Android || OsTypeHelper.OsType == OsType.IOS)
        {
            // Android/iOS - Konfiguration direkt in MAUI AppDataDirectory schreiben
            var configFilePath = Path.Combine(FileSystem.AppDataDirectory, "appsettings.json");
            await MobileConfigurationWriter.WriteAsync(configFilePath, json);
        }
    }

    private static string JsonValue(string? value)
    {
        return System.Text.Json.JsonEncodedText.Encode(value ?? string.Empty).ToString();
    }

    /// <summary>
    /// Reads the manifest.json file from the given URL.
    /// </summary>
    /// <param name="httpClient">HTTP client configured for the backend server</param>
    /// <param name="imageUrl">URL of the manifest file</param>
    /// <returns>Content of the manifest.json file as string</returns>
    /// <exception cref="ArgumentNullException">Thrown when httpClient is null</exception>
    /// <exception cref="HttpRequestException">Thrown when manifest.json cannot be retrieved</exception>
    private static async Task<string> GetManifestAsync(HttpClient httpClient, string imageUrl)
    {
        if (httpClient is null)
        {
            throw new ArgumentNullException(nameof(httpClient));
        }

        var url = imageUrl;
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        var imageData = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var manifest = System.Text.Encoding.UTF8.GetString(imageData);
        return manifest;
    }
}
