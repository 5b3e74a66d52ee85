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
    GeneratedMetadata = 4
}
