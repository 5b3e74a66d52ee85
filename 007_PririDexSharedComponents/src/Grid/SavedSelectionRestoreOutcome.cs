using PririDex.Common.Objects;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// How restoring a saved grid selection ended: the row was selected (<see cref="Restored"/>, also named
/// <see cref="Completed"/> by the view, with the selected row when known), the row is not in the current
/// result (<see cref="NotFound"/>: the view applies its normal first-read selection), or its position could
/// not be settled (<see cref="Unavailable"/>: nothing is selected and the saved entry is not overwritten).
/// Outcomes compare by kind only; the selected row is extra information.
/// </summary>
public readonly struct SavedSelectionRestoreOutcome : IEquatable<SavedSelectionRestoreOutcome>
{
    private enum Kind
    {
        Unavailable,
        NotFound,
        Restored
    }

    private readonly Kind _kind;

    private SavedSelectionRestoreOutcome(Kind kind)
    {
        _kind = kind;
        Item = null;
    }

    /// <summary>The row was found; <paramref name="restored"/> says whether it is now selected.</summary>
    public SavedSelectionRestoreOutcome(SeltavanItem? item, bool restored)
    {
        _kind = restored ? Kind.Restored : Kind.Unavailable;
        Item = item;
    }

    public static SavedSelectionRestoreOutcome Unavailable => new(Kind.Unavailable);
    public static SavedSelectionRestoreOutcome NotFound => new(Kind.NotFound);
    public static SavedSelectionRestoreOutcome Restored => new(Kind.Restored);
    public static SavedSelectionRestoreOutcome Completed => Restored;

    /// <summary>The selected row, when the restore knows it.</summary>
    public SeltavanItem? Item { get; }

    public bool IsRestored => _kind == Kind.Restored;

    public bool Equals(SavedSelectionRestoreOutcome other) => _kind == other._kind;

    public override bool Equals(object? obj) => obj is SavedSelectionRestoreOutcome other && Equals(other);

    public override int GetHashCode() => (int)_kind;

    public override string ToString() => _kind.ToString();

    public static bool operator ==(SavedSelectionRestoreOutcome left, SavedSelectionRestoreOutcome right) => left.Equals(right);

    public static bool operator !=(SavedSelectionRestoreOutcome left, SavedSelectionRestoreOutcome right) => !left.Equals(right);
}
