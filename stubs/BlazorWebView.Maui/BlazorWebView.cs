// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): the BlazorWebView
// view as the client's XAML uses it. It holds its host page and root components; no browser
// engine renders them on this machine.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>A view that hosts Blazor root components in a web view.</summary>
public class BlazorWebView : View
{
    public static readonly BindableProperty HostPageProperty =
        BindableProperty.Create(nameof(HostPage), typeof(string), typeof(BlazorWebView));

    /// <summary>Path of the host page (e.g. wwwroot/index.html) below the app package.</summary>
    public string? HostPage
    {
        get => (string?)GetValue(HostPageProperty);
        set => SetValue(HostPageProperty, value);
    }

    /// <summary>The Blazor components that are rendered into the host page.</summary>
    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>Raised for each web resource the page requests; a handler may answer it.</summary>
    public event EventHandler<WebViewWebResourceRequestedEventArgs>? WebResourceRequested;

    /// <summary>Passes a request to the handlers; true when one of them answered it.</summary>
    protected internal bool OnWebResourceRequested(WebViewWebResourceRequestedEventArgs args)
    {
        WebResourceRequested?.Invoke(this, args);
        return args.Handled;
    }
}

/// <summary>The root components of a <see cref="BlazorWebView"/>.</summary>
public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}

/// <summary>A component type rendered at a CSS selector of the host page.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }

    public IDictionary<string, object?>? Parameters { get; set; }
}
