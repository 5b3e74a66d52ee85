namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>Persisted-settings destination selected by the user.</summary>
public enum ViewDialogPreparedDestinationKind
{
    /// <summary>
    /// Zero is the default, for when no destination was chosen.
    /// </summary>
    Unknown = 0,
    PersonalDesktop = 1,
    PersonalMobile = 2,

    // Names other callers use.
    TreeView = PersonalDesktop,
    MobileGrid = PersonalMobile,
}
