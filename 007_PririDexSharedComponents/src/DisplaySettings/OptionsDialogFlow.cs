/*
 * Holds the static decision rules used by the options dialog: whether options are centrally
 * managed, whether the dialog may open, which level it opens in, and whether the level switch
 * shows. It also decides when edits need a prompt, taking changed keys from
 * `OptionModelKeys.GetChangedKeys`. `CompanyOkPlan` wraps that key list for the company OK path.
 */
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.SharedComponents.DisplaySettings;

public static class OptionsDialogFlow
{
    public const string CompanyTitle = "Optionen - Unternehmenseinstellungen";
    public const string PersonalTitle = "Optionen";
    public const string DiscardPrompt = "Änderungen verwerfen?";
    public const string ReplacePersonalPrompt =
        "Sollen die geänderten Werte auch die persönlichen Einstellungen aller Benutzer ersetzen?";
    public const string CompanyResetPrompt =
        "Alle Unternehmenseinstellungen auf Standardwerte zurücksetzen?";
    public const string CentrallyManagedMessage =
        "Die Optionen werden zentral vom Administrator verwaltet.";

    /// <summary>
    /// Section, group and key under which the central setting is looked up.
    /// </summary>
    private const string CentralSettingsSection = "IXVONIXClient";
    private const string CentralSettingsGroup = "WEB";
    private const string CentralSettingsKey = "AllowOptionsForUser";

    // Reads the live database parameters. Only an explicit, matched FALSE
    // counts.
    public static bool IsCentrallyManaged(DatabaseParameter? parameters)
    {
        var raw = parameters?.GetSettingsValue(
            CentralSettingsSection,
            CentralSettingsGroup,
            CentralSettingsKey,
            userParam: false);

        // Example: " false " counts as true, while null, "0" or "NO" count as false.
        return string.Equals(raw?.Trim(), "FALSE", StringComparison.OrdinalIgnoreCase);
    }

    // A central FALSE with company data resolves into company mode with no
    // switch, so the refusal rule must look at the effective model rather
    // than at IsCentrallyManaged alone.
    public static bool MayOpen(OptionModel? effective, bool centrallyManaged)
    {
        // Example: centrally managed with `CompanyOnly` true may open, and does so in company
        // mode.
        return !centrallyManaged || OpensInCompanyMode(effective);
    }

    public static string GetTitle(bool companyMode)
    {
        return companyMode ? CompanyTitle : PersonalTitle;
    }

    public static bool OpensInCompanyMode(OptionModel? effective)
    {
        // Either flag alone opens the company level.
        return effective?.CanEditCompanySettings == true || effective?.CompanyOnly == true;
    }

    // Hidden under a central FALSE as well.
    public static bool IsSwitchVisible(OptionModel? effective, bool centrallyManaged)
    {
        // Example: `CanEditCompanySettings` true with `CompanyOnly` null shows the switch;
        // `CompanyOnly` true hides it.
        return !centrallyManaged
            && effective?.CanEditCompanySettings == true
            && effective.CompanyOnly != true;
    }

    public static bool NeedsDiscardPrompt(OptionModel levelSnapshot, OptionModel live)
    {
        return OptionModelKeys.GetChangedKeys(levelSnapshot, live).Count > 0;
    }

    public static CompanyOkPlan PlanCompanyOk(OptionModel companySnapshot, OptionModel live)
    {
        return new CompanyOkPlan(OptionModelKeys.GetChangedKeys(companySnapshot, live));
    }
}

/// <summary>
/// The keys changed against the company clone; an empty list means OK saves no company values.
/// </summary>
public sealed record CompanyOkPlan(IReadOnlyList<string> ChangedKeys)
{
    public bool NeedsPrompt => ChangedKeys.Count > 0;

    public IReadOnlyList<string> GetReplaceKeys(bool replacePersonal)
    {
        // With false, no personal settings are replaced.
        return replacePersonal ? ChangedKeys : [];
    }
}
