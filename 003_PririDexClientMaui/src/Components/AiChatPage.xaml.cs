using System;
using System.Threading.Tasks;
using PririDex.Common.Logging;
using PririDex.ClientApp;
using Microsoft.Maui.Storage;

#if WINDOWS
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.IO;
#endif

namespace PririDex.ClientMaui.Components;

public partial class AiChatPage : ContentPage
{
    // Guard to attempt CoreWebView2 pre-initialization once per page lifetime.
    bool _webViewPreInitAttempted;

    public AiChatPage()
    {
        InitializeComponent();
        BlazorWebView.BlazorWebViewInitializing += OnBlazorWebViewInitializing;
        BlazorWebView.BlazorWebViewInitialized += OnBlazorWebViewInitialized;
    }

    private void OnBlazorWebViewInitializing(object sender, Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializingEventArgs e)
    {
        // Apply the prepared WebView2 environment configuration.
        WebView2EnvironmentConfiguration.Apply(e);

        // Kick off CoreWebView2.EnsureCoreWebView2Async as early as possible
        // so the initial page can render more quickly.
        TryPreInitializeWebView2();
    }

    /// <summary>
    /// Starts CoreWebView2 initialization as early as possible using the prepared
    /// Environment. Waits up to five seconds for the preparation task and skips
    /// pre-initialization if it has not finished by then.
    /// </summary>
    private void TryPreInitializeWebView2()
    {
        Task<CoreWebView2Environment>? preparedTask = WebView2EnvironmentConfiguration.PreparedEnvironmentTask;

        if (_webViewPreInitAttempted || preparedTask == null)
        {
            return;
        }

        _webViewPreInitAttempted = true;

#if WINDOWS
        try
        {
            if (!preparedTask.Wait(TimeSpan.FromSeconds(5)))
            {
                Log4NetLogger.Info(typeof(AiChatPage),
                    "[UiTest] AI chat WebView2 pre-initialization skipped: environment creation not finished in time");
                return;
            }

            CoreWebView2Environment? environment = preparedTask.Result;
            WebView2? platformWebView = BlazorWebView.Handler?.PlatformView as WebView2;

            if (environment == null || platformWebView == null || platformWebView.CoreWebView2 != null)
            {
                return;
            }

            _ = platformWebView.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(AiChatPage), "[UiTest] AI chat WebView2 pre-initialization failed", ex);
        }
#endif
    }

    private async void OnBlazorWebViewInitialized(object sender, Microsoft.AspNetCore.Components.WebView.BlazorWebViewInitializedEventArgs e)
    {
        try
        {
            // Enable default WebView2 context menus so users can paste (or use Windows clipboard/input menus).
            // This uses the CoreWebView2 API on the underlying Microsoft.UI.Xaml.Controls.WebView2.
            e.WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

            await e.WebView.EnsureCoreWebView2Async();

            // Allow WebView2 to load local images saved to AppDataDirectory via
            // https://localcache/images/ URLs.
            string appDataDir = FileSystem.AppDataDirectory;
            Directory.CreateDirectory(Path.Combine(appDataDir, "images"));
            e.WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "localcache",
                appDataDir,
                CoreWebView2HostResourceAccessKind.Allow);
        }
        catch { }
    }
}
