namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>
/// Where the prepared layout was materialized from.
/// </summary>
public enum ViewDialogPreparedSourceKind
{
    /// <summary>
    /// Zero is the default, for an unknown source.
    /// </summary>
    Unknown = 0,
    XMLDesktop = 1,
    XMLMobile = 2,
    LegacyGridDefaults = 3,
    GeneratedMetadata = 4,

    // Names other callers use.
    Desktop = XMLDesktop,
    Mobile = XMLMobile,
    MobileGrid = XMLMobile,
    StructuredGridDefaults = 5,
    TreeView = 6,
    LegacyClassDefaults = 7,
}
