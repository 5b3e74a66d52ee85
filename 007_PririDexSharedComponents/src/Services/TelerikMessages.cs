namespace PririDex.SharedComponents.Services;

using System.Globalization;
using System.Resources;

/// <summary>
/// Access to the TelerikMessages RESX next to this file. The RESX ships without entries, so the
/// localizer falls back to the application's language resources and then to the key itself.
/// </summary>
public static class TelerikMessages
{
    private static ResourceManager? _resourceManager;

    /// <summary>The resource manager of the embedded TelerikMessages RESX.</summary>
    public static ResourceManager ResourceManager =>
        _resourceManager ??= new ResourceManager(typeof(TelerikMessages).FullName!, typeof(TelerikMessages).Assembly);

    /// <summary>The culture the texts are looked up in; null means the current UI culture.</summary>
    public static CultureInfo? Culture { get; set; }
}
