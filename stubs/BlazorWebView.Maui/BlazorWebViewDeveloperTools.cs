// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here).
namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>Whether the web view opens its browser developer tools; the last registration wins.</summary>
public sealed class BlazorWebViewDeveloperTools
{
    public bool Enabled { get; set; }
}
