// Stand-in for CommunityToolkit.Maui (not served here): a color that follows the app theme, and
// the markup extension that binds a property to it.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Markup")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui")]

namespace CommunityToolkit.Maui;

/// <summary>A color with a light and a dark variant; <see cref="Value"/> is the one of the current theme.</summary>
public class AppThemeColor : BindableObject
{
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(Color), typeof(AppThemeColor));

    private Color? _light;
    private Color? _dark;
    private Color? _default;
    private Application? _trackedApplication;

    public Color? Light { get => _light; set { _light = value; Refresh(); } }

    public Color? Dark { get => _dark; set { _dark = value; Refresh(); } }

    /// <summary>Used when the variant of the current theme is not set.</summary>
    public Color? Default { get => _default; set { _default = value; Refresh(); } }

    /// <summary>The color for the theme the application currently shows.</summary>
    public Color? Value
    {
        get
        {
            Track();
            return (Color?)GetValue(ValueProperty);
        }
    }

    private void Track()
    {
        Application? application = Application.Current;
        if (application is null || ReferenceEquals(application, _trackedApplication))
        {
            return;
        }

        _trackedApplication = application;
        application.RequestedThemeChanged += (_, _) => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        AppTheme theme = Application.Current?.RequestedTheme ?? AppTheme.Unspecified;
        Color? color = theme == AppTheme.Dark ? _dark : _light;
        SetValue(ValueProperty, color ?? _default);
    }
}
