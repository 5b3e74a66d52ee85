/*
 * Records staged cell edits per row id and column, and remembers each cell's first original value
 * so that editing a cell back to that value drops it instead of leaving it dirty. Stage keeps the
 * two maps in step, DirtyCells and Originals return read-only copies, and ClearRow or Clear
 * discard the pending state.
 */
using System.Collections.ObjectModel;

namespace PririDex.SharedComponents.ProfileCard.Model;

/// <summary>
/// Tracks pending table-cell changes per grid row and column.
/// The state is kept in memory only; reloading a page clears it.
/// </summary>
public sealed class TableDataEditBuffer
{
    private readonly Dictionary<int, Dictionary<string, object?>> _dirtyCells = new();
    private readonly Dictionary<int, Dictionary<string, object?>> _originals = new();

    /// <summary>
    /// This stays accurate because a row is removed from the map as soon as its last cell is
    /// removed.
    /// </summary>
    public bool HasChanges => _dirtyCells.Count > 0;

    public IReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>> DirtyCells =>
        CreateSnapshot(_dirtyCells);

    public IReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>> Originals =>
        CreateSnapshot(_originals);

    public void Stage(int rowObjectId, string column, object? originalValue, object? newValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(column);

        // The first recorded original wins: later Stage calls for the same cell ignore their
        // originalValue argument, so the baseline is always the value from before the first edit.
        if (!_originals.TryGetValue(rowObjectId, out var originals) ||
            !originals.TryGetValue(column, out var recordedOriginal))
        {
            recordedOriginal = originalValue;
        }

        // Example: original 5 is staged as 7, then as 5 again; 5 equals the recorded 5, so the
        // cell leaves both maps and is no longer dirty.
        if (Equals(recordedOriginal, newValue))
        {
            RemoveCell(rowObjectId, column);
            return;
        }

        var dirtyRow = GetOrCreateRow(_dirtyCells, rowObjectId);
        var originalRow = GetOrCreateRow(_originals, rowObjectId);

        dirtyRow[column] = newValue;
        // TryAdd leaves an already recorded original untouched.
        originalRow.TryAdd(column, recordedOriginal);
    }

    public void ClearRow(int rowObjectId)
    {
        _dirtyCells.Remove(rowObjectId);
        _originals.Remove(rowObjectId);
    }

    public void Clear()
    {
        _dirtyCells.Clear();
        _originals.Clear();
    }

    private static Dictionary<string, object?> GetOrCreateRow(
        Dictionary<int, Dictionary<string, object?>> source,
        int rowObjectId)
    {
        if (!source.TryGetValue(rowObjectId, out var row))
        {
            // Column names match case-insensitively, so "Name" and "NAME" refer to the same cell.
            row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            source[rowObjectId] = row;
        }

        return row;
    }

    private void RemoveCell(int rowObjectId, string column)
    {
        RemoveCell(_dirtyCells, rowObjectId, column);
        RemoveCell(_originals, rowObjectId, column);
    }

    private static void RemoveCell(
        Dictionary<int, Dictionary<string, object?>> source,
        int rowObjectId,
        string column)
    {
        if (!source.TryGetValue(rowObjectId, out var row))
        {
            return;
        }

        row.Remove(column);
        if (row.Count == 0)
        {
            source.Remove(rowObjectId);
        }
    }

    /// <summary>
    /// Each row is copied into a new dictionary, so later edits to the buffer do not appear in a
    /// snapshot that was already returned. A fresh copy is built on every property read.
    /// </summary>
    private static IReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>> CreateSnapshot(
        Dictionary<int, Dictionary<string, object?>> source)
    {
        return new ReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>>(
            source.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyDictionary<string, object?>)new ReadOnlyDictionary<string, object?>(
                    new Dictionary<string, object?>(pair.Value, StringComparer.OrdinalIgnoreCase))));
    }
}
