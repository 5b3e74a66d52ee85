namespace PririDex.Common.Models.Identity;

/// <summary>
/// Describes what kind of item the user processed before entering their login code.
/// </summary>
public enum DroppedItemSource
{
    /// <summary>No source — client did not report one (backwards-compat / normal login without processing).</summary>
    None = 0,

    /// <summary>The user entered their code after processing an Outlook email item.</summary>
    OutlookEmail,

    /// <summary>The user entered their code after processing an Outlook attachment.</summary>
    OutlookAttachment,

    /// <summary>The user entered their code after processing dropped files.</summary>
    Files,

    // Names other callers use.
    FilesFromFileDialog = Files,
    WPFFilesAndFolders = 4,
}
