/*
 * Describes one failed save check of a tree: its target, an optional class, row and field, and a
 * message that defaults to empty.
 */
using PririDex.SharedComponents.DisplaySettings;
namespace PririDex.SharedComponents.TreeViewDialog;

internal sealed class TreeViewDialogSaveValidationFailure
{
    internal TreeViewDialogSaveValidationTarget Target { get; init; }
    internal int? ClassId { get; init; }
    internal string? RowId { get; init; }
    internal string? FieldName { get; init; }
    internal string Message { get; init; } = string.Empty;
}
