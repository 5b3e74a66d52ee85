namespace PririDex.SharedComponents.Services;

using System.Globalization;
using PririDex.Common.Objects.Language;
using Telerik.Blazor.Services;

/// <summary>
/// Provides localized strings for the Telerik Blazor components by delegating to the application's
/// <see cref="LanguageResources"/>. When no translation is found, the text is taken from the
/// <see cref="TelerikMessages"/> RESX file (current culture, then invariant culture); if that
/// also has no entry, the key itself is returned.
/// </summary>
public class TelerikResxLocalizer : ITelerikStringLocalizer
{
    /// <inheritdoc />
    public string this[string name] => this.GetStringFromResource(name);

    /// <inheritdoc />
    public string GetStringFromResource(string key)
    {
        // The application's language resources win over the bundled Telerik texts, so a
        // translation there replaces any RESX entry.
        LanguageResources? resources = LanguageResources.GetInstance();
        if (resources is not null)
        {
            string? translation = resources.GetLanguageItem(key);
            // An empty translation counts as missing, so it falls through to the RESX text rather
            // than blanking a component label.
            if (!string.IsNullOrEmpty(translation))
            {
                return translation;
            }
        }

        // Order is current Telerik culture, then invariant culture, then the raw key, so a lookup
        // never returns null.
        return TelerikMessages.ResourceManager.GetString(key, TelerikMessages.Culture)
               ?? TelerikMessages.ResourceManager.GetString(key, CultureInfo.InvariantCulture)
               ?? key;
    }
}
