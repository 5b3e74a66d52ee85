// Stand-in for CommunityToolkit.Maui (not served here): the builder hook the client calls.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>Makes the toolkit's XAML types available; they need no services here.</summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
