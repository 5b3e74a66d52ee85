/*
 * Keeps an immutable draft of grid column settings: an ordered list of selected columns, a list of
 * available columns, and the ids of available columns marked as pending. Each change copies the
 * lists, edits the copy and passes it back through Create, which checks the ids and rebuilds the
 * draft. Pending ids are toggled one at a time, then either committed, which appends those columns
 * to the selected list, or cancelled. Removing a column sends it back to the available list. Move
 * swaps a selected column with its neighbour.
 */
using System.Collections.ObjectModel;

namespace PririDex.SharedComponents.DisplaySettings;

internal sealed class GridViewSettingsPortraitDraft
{
    private GridViewSettingsPortraitDraft(
        IReadOnlyList<GridColumnModel> selectedColumns,
        IReadOnlyList<GridColumnModel> availableColumns,
        IReadOnlyList<string> pendingColumnIds)
    {
        SelectedColumns = selectedColumns;
        AvailableColumns = availableColumns;
        PendingColumnIds = pendingColumnIds;
    }

    public IReadOnlyList<GridColumnModel> SelectedColumns { get; }

    public IReadOnlyList<GridColumnModel> AvailableColumns { get; }

    public IReadOnlyList<string> PendingColumnIds { get; }

    /// <summary>
    /// Both sequences are copied with ToList, so later changes to the caller's collections do not
    /// reach the draft. A null pendingColumnIds means nothing is pending. The stored pending ids
    /// follow the available order: with available [A,B,C] and pending [C,A], the draft stores
    /// [A,C].
    /// </summary>
    public static GridViewSettingsPortraitDraft Create(
        IEnumerable<GridColumnModel> selectedColumns,
        IEnumerable<GridColumnModel> availableColumns,
        IEnumerable<string>? pendingColumnIds = null)
    {
        ArgumentNullException.ThrowIfNull(selectedColumns);
        ArgumentNullException.ThrowIfNull(availableColumns);

        var ownedSelected = selectedColumns.ToList();
        var ownedAvailable = availableColumns.ToList();
        ValidateColumns(ownedSelected, ownedAvailable);

        var ownedPending = (pendingColumnIds ?? []).ToList();
        ValidatePending(ownedAvailable, ownedPending);

        return new GridViewSettingsPortraitDraft(
            new ReadOnlyCollection<GridColumnModel>(ownedSelected),
            new ReadOnlyCollection<GridColumnModel>(ownedAvailable),
            new ReadOnlyCollection<string>(OrderPending(ownedAvailable, ownedPending)));
    }

    /// <summary>
    /// This is false both when the column is not selected (index -1) and when it is already first.
    /// </summary>
    public bool CanMoveUp(string columnId)
    {
        return FindSelectedIndex(columnId) > 0;
    }

    public bool CanMoveDown(string columnId)
    {
        var index = FindSelectedIndex(columnId);
        // With three selected columns, only indexes 0 and 1 pass. An unselected column returns
        // false.
        return index >= 0 && index < SelectedColumns.Count - 1;
    }

    /// <summary>
    /// This throws unless the id names an available column. An absent id is added and a present one
    /// is removed. The set's order does not matter, because Create puts the ids back into available
    /// order.
    /// </summary>
    public GridViewSettingsPortraitDraft TogglePending(string columnId)
    {
        EnsureAvailable(columnId);
        var pending = new HashSet<string>(PendingColumnIds, StringComparer.Ordinal);
        if (!pending.Add(columnId))
            pending.Remove(columnId);
        return Create(SelectedColumns, AvailableColumns, pending);
    }

    public GridViewSettingsPortraitDraft CommitPending()
    {
        // With nothing pending, the same instance is returned.
        if (PendingColumnIds.Count == 0) return this;

        var pending = new HashSet<string>(PendingColumnIds, StringComparer.Ordinal);
        var selected = SelectedColumns.ToList();
        // Columns are appended in available order, not toggle order. Example: selected [X],
        // available [A,B,C], pending {C,A} gives selected [X,A,C] and available [B].
        selected.AddRange(AvailableColumns.Where(column => pending.Contains(column.ColumnId)));
        // Create is called without pending ids, so the committed draft has none pending.
        return Create(
            selected,
            AvailableColumns.Where(column => !pending.Contains(column.ColumnId)));
    }

    public GridViewSettingsPortraitDraft CancelPending()
    {
        return PendingColumnIds.Count == 0
            ? this
            : Create(SelectedColumns, AvailableColumns);
    }

    /// <summary>
    /// The available list is rebuilt in reloaded order. Identity comes from identitySelector rather
    /// than ColumnId. Blank or repeated identities throw, and that applies to both the reloaded and
    /// the current columns. Reloaded columns whose identity is already selected are skipped.
    /// </summary>
    public GridViewSettingsPortraitDraft ReconcileAvailableColumns(
        IEnumerable<GridColumnModel> reloadedAvailableColumns,
        Func<GridColumnModel, string> identitySelector)
    {
        ArgumentNullException.ThrowIfNull(reloadedAvailableColumns);
        ArgumentNullException.ThrowIfNull(identitySelector);

        var existing = CreateIdentityMap(AvailableColumns, identitySelector);
        var selected = CreateIdentityMap(SelectedColumns, identitySelector).Keys
            .ToHashSet(StringComparer.Ordinal);
        var reloaded = new List<GridColumnModel>();
        var reloadedIdentities = new HashSet<string>(StringComparer.Ordinal);

        foreach (var column in reloadedAvailableColumns)
        {
            var identity = GetIdentity(column, identitySelector);
            if (!reloadedIdentities.Add(identity))
                throw new ArgumentException("Reloaded column identities must be unique.", nameof(reloadedAvailableColumns));

            if (selected.Contains(identity)) continue;
            // For an identity that is already available, the draft's current object is kept and
            // the reloaded one is ignored.
            reloaded.Add(existing.TryGetValue(identity, out var current) ? current : column);
        }

        var availableIds = reloaded
            .Select(column => column.ColumnId)
            .ToHashSet(StringComparer.Ordinal);
        // Pending ids whose column is gone are dropped here, because otherwise ValidatePending in
        // Create would throw on them.
        var retainedPending = PendingColumnIds.Where(availableIds.Contains);
        return Create(SelectedColumns, reloaded, retainedPending);
    }

    /// <summary>
    /// Unlike Create, this never throws over unknown pending ids. It silently drops them and
    /// returns the rest in available order, with duplicates collapsed by OrderPending's set.
    /// </summary>
    public static IReadOnlyList<string> RetainPendingAvailable(
        IEnumerable<GridColumnModel> availableColumns,
        IEnumerable<string> pendingColumnIds)
    {
        ArgumentNullException.ThrowIfNull(availableColumns);
        ArgumentNullException.ThrowIfNull(pendingColumnIds);

        var ownedAvailable = availableColumns.ToList();
        var availableIds = ownedAvailable
            .Select(column => column.ColumnId)
            .ToHashSet(StringComparer.Ordinal);
        return new ReadOnlyCollection<string>(
            OrderPending(
                ownedAvailable,
                pendingColumnIds.Where(availableIds.Contains)));
    }

    /// <summary>
    /// This throws if the column is not selected. The removed column goes to the end of the
    /// available list, and the pending ids carry over unchanged.
    /// </summary>
    public GridViewSettingsPortraitDraft Remove(string columnId)
    {
        var index = FindSelectedIndex(columnId);
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(columnId), "The column is not selected.");

        var selected = SelectedColumns.ToList();
        var column = selected[index];
        selected.RemoveAt(index);

        var available = AvailableColumns.ToList();
        available.Add(column);

        return Create(selected, available, PendingColumnIds);
    }

    /// <summary>
    /// An offset of -1 moves the column up and 1 moves it down. Example: with selected [A,B,C],
    /// Move(C,1) targets index 3 and returns this unchanged, while Move(C,-1) gives [A,C,B].
    /// </summary>
    public GridViewSettingsPortraitDraft Move(string columnId, int offset)
    {
        if (offset is not (-1 or 1))
            throw new ArgumentOutOfRangeException(nameof(offset), "Only one-step moves are supported.");

        var index = FindSelectedIndex(columnId);
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(columnId), "The column is not selected.");

        var target = index + offset;
        if (target < 0 || target >= SelectedColumns.Count)
            return this;

        var selected = SelectedColumns.ToList();
        (selected[index], selected[target]) = (selected[target], selected[index]);
        return Create(selected, AvailableColumns, PendingColumnIds);
    }

    /// <summary>
    /// This is an ordinal linear scan that returns the first match, or -1 when the id is not
    /// selected.
    /// </summary>
    private int FindSelectedIndex(string columnId)
    {
        for (var index = 0; index < SelectedColumns.Count; index++)
        {
            if (string.Equals(
                    SelectedColumns[index].ColumnId,
                    columnId,
                    StringComparison.Ordinal))
                return index;
        }

        return -1;
    }

    private void EnsureAvailable(string columnId)
    {
        if (string.IsNullOrWhiteSpace(columnId) ||
            !AvailableColumns.Any(column => string.Equals(
                column.ColumnId,
                columnId,
                StringComparison.Ordinal)))
        {
            throw new ArgumentOutOfRangeException(nameof(columnId), "The column is not available.");
        }
    }

    /// <summary>
    /// Ids must be unique across both lists combined, so a column cannot be both selected and
    /// available. Null columns and blank ids are also rejected.
    /// </summary>
    private static void ValidateColumns(
        IEnumerable<GridColumnModel> selectedColumns,
        IEnumerable<GridColumnModel> availableColumns)
    {
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var column in selectedColumns.Concat(availableColumns))
        {
            if (column is null ||
                string.IsNullOrWhiteSpace(column.ColumnId) ||
                !identities.Add(column.ColumnId))
            {
                throw new ArgumentException("Column identifiers must be nonempty and unique.");
            }
        }
    }

    private static Dictionary<string, GridColumnModel> CreateIdentityMap(
        IEnumerable<GridColumnModel> columns,
        Func<GridColumnModel, string> identitySelector)
    {
        var map = new Dictionary<string, GridColumnModel>(StringComparer.Ordinal);
        foreach (var column in columns)
        {
            var identity = GetIdentity(column, identitySelector);
            if (!map.TryAdd(identity, column))
                throw new ArgumentException("Column identities must be unique.", nameof(columns));
        }

        return map;
    }

    private static string GetIdentity(
        GridColumnModel column,
        Func<GridColumnModel, string> identitySelector)
    {
        // A null column throws here before the selector is called.
        ArgumentNullException.ThrowIfNull(column);

        var identity = identitySelector(column);
        if (string.IsNullOrWhiteSpace(identity))
            throw new ArgumentException("Column identities must be nonempty.", nameof(identitySelector));
        return identity;
    }

    /// <summary>
    /// Each pending id must be nonblank, must name an available column, and may appear only once.
    /// </summary>
    private static void ValidatePending(
        IEnumerable<GridColumnModel> availableColumns,
        IEnumerable<string> pendingColumnIds)
    {
        var availableIds = availableColumns
            .Select(column => column.ColumnId)
            .ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var columnId in pendingColumnIds)
        {
            if (string.IsNullOrWhiteSpace(columnId) ||
                !availableIds.Contains(columnId) ||
                !seen.Add(columnId))
            {
                throw new ArgumentException("Pending identifiers must be unique available columns.");
            }
        }
    }

    /// <summary>
    /// The result follows availableColumns order, and pending ids missing from that list are
    /// dropped.
    /// </summary>
    private static List<string> OrderPending(
        IEnumerable<GridColumnModel> availableColumns,
        IEnumerable<string> pendingColumnIds)
    {
        var pending = new HashSet<string>(pendingColumnIds, StringComparer.Ordinal);
        return availableColumns
            .Where(column => pending.Contains(column.ColumnId))
            .Select(column => column.ColumnId)
            .ToList();
    }
}
