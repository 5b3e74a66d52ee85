using System.Collections.Generic;
using System.Linq;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Loaded Grid editor values, independent of live UI references and retry controls.
/// </summary>
internal sealed class GridViewDialogEditorValues
{
    /// <summary>
    /// Creates detached loaded Grid values for rendering.
    /// </summary>
    internal GridViewDialogEditorValues(
        IEnumerable<GridViewColumn> columns,
        ViewDialogViewOptions viewOptions,
        bool showDisplayName)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(viewOptions);

        // Each column is cloned so later edits in the live grid cannot change these loaded values.
        Columns = columns.Select(column => column.Clone()).ToList();
        // View options are copied through the shared draft helper so this snapshot holds its own
        // instance.
        ViewOptions = GridViewDialogDraftState.CloneViewOptions(viewOptions);
        ShowDisplayName = showDisplayName;
    }

    internal IReadOnlyList<GridViewColumn> Columns { get; }

    internal ViewDialogViewOptions ViewOptions { get; }

    internal bool ShowDisplayName { get; }
}
