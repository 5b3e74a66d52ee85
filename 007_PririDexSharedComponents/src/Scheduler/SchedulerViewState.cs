/*
 * Navigation and filter state compared by value. Department and user selections are copied and
 * sorted ordinally when set. Two states with the same selections in a different order therefore
 * compare and hash equal, and later edits to the caller's list do not carry over.
 */
using Telerik.Blazor;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Immutable scheduler navigation state. Equality includes the scroll offset
/// because scrolling alone is not covered by ValueChanged's date/view callbacks.
/// </summary>
public sealed record SchedulerViewState
{
    private readonly IReadOnlyList<string> _checkedDepartments = Array.Empty<string>();
    private readonly IReadOnlyList<string> _checkedUsers = Array.Empty<string>();

    public DateTime SelectedDate { get; init; } = DateTime.Today;

    public SchedulerView View { get; init; } = SchedulerView.Week;

    public bool UseFilter { get; init; }

    public bool OnlySchichtplanerUsers { get; init; }

    public IReadOnlyList<string> CheckedDepartments
    {
        get => _checkedDepartments;
        // Init accessors run Normalize on every assignment, including assignments made in
        // with-expressions.
        init => _checkedDepartments = Normalize(value);
    }

    public IReadOnlyList<string> CheckedUsers
    {
        get => _checkedUsers;
        init => _checkedUsers = Normalize(value);
    }

    public double ScrollTop { get; init; }

    public double ScrollLeft { get; init; }

    private static IReadOnlyList<string> Normalize(IReadOnlyList<string>? values)
    {
        // Null becomes an empty array, so the getters never return null.
        if (values is null || values.Count == 0)
        {
            return Array.Empty<string>();
        }

        var copy = values.ToArray();
        Array.Sort(copy, StringComparer.Ordinal);
        return copy;
    }

    /// <summary>
    /// Replaces the record-generated equality, which would compare the lists by reference. Here the
    /// lists are compared element by element, and the scroll offsets use double.Equals, so NaN
    /// equals NaN.
    /// </summary>
    public bool Equals(SchedulerViewState? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return SelectedDate == other.SelectedDate
            && View == other.View
            && UseFilter == other.UseFilter
            && OnlySchichtplanerUsers == other.OnlySchichtplanerUsers
            && ScrollTop.Equals(other.ScrollTop)
            && ScrollLeft.Equals(other.ScrollLeft)
            && _checkedDepartments.SequenceEqual(
                other._checkedDepartments,
                StringComparer.Ordinal)
            && _checkedUsers.SequenceEqual(
                other._checkedUsers,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Hashes the same members as Equals and adds list elements in their sorted order, so equal
    /// states get equal hash codes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SelectedDate);
        hash.Add(View);
        hash.Add(UseFilter);
        hash.Add(OnlySchichtplanerUsers);
        hash.Add(ScrollTop);
        hash.Add(ScrollLeft);

        foreach (var department in _checkedDepartments)
        {
            hash.Add(department, StringComparer.Ordinal);
        }

        foreach (var user in _checkedUsers)
        {
            hash.Add(user, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }
}
