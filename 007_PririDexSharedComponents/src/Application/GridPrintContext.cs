namespace PririDex.SharedComponents.Application;

/// <summary>
/// Holds the state that decides whether a grid can be printed.
/// </summary>
/// <param name="IsTrashView">Trash view state indicator.</param>
/// <param name="HasProfileCard">Indicates whether a profile card is available.</param>
/// <param name="ProfileCardInUpdateMode">True when the profile card is in update mode.</param>
/// <param name="IsMobileDevice">Mobile device flag.</param>
/// <param name="IsOnline">Online session flag.</param>
/// <param name="HasClientCore">Indicates whether a client core is available.</param>
/// <param name="ExportRunning">Indicates whether an export is running.</param>
internal readonly record struct GridPrintContext(
    bool IsTrashView,
    bool HasProfileCard,
    bool ProfileCardInUpdateMode,
    bool IsMobileDevice,
    bool IsOnline,
    bool HasClientCore,
    bool ExportRunning);
