namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>Which layer of the view settings resolution chain won.</summary>
public enum ViewDialogPreparedResolutionStage
{
    /// <summary>
    /// Numbers follow the order of the resolution chain, with mobile named settings first.
    /// </summary>
    None = 0,
    MobileNamed = 1,
    DesktopNamed = 2,
    XmlClassDefaults = 3,
    LegacyClassDefaults = 4,
    IxvonixDesktopNamed = 5,
    GeneratedMetadata = 6
}
