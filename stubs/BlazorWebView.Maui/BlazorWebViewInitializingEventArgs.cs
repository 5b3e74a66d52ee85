// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): the arguments a
// BlazorWebView hands out before it creates its WebView2 environment. The WebView2 types come from
// the served Microsoft.Web.WebView2 package.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView;

/// <summary>Settings the WebView2 environment is created with.</summary>
public class BlazorWebViewInitializingEventArgs : EventArgs
{
    /// <summary>Folder for the browser's user data; null lets WebView2 choose.</summary>
    public string? UserDataFolder { get; set; }

    /// <summary>Options (e.g. additional browser arguments) for the new environment.</summary>
    public CoreWebView2EnvironmentOptions? EnvironmentOptions { get; set; }
}
