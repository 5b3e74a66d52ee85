namespace PririDex.Common.DisplaySettings;

/// <summary>
/// Distinguishes a tree mask entry: a field row, or a literal row echoed verbatim.
/// </summary>
public enum ViewDialogTreeMaskEntryKind
{
    Field,
    /// <summary>
    /// Literal rows are echoed verbatim.
    /// </summary>
    Literal,

    // Names other callers use.
    Spacer = Literal,
    FieldReference = Field,
}
