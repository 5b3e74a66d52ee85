namespace PririDex.SharedComponents.ProfileCard;

/// <summary>Persistable flyout state for one entry.</summary>
public sealed record ProfileCardFlyoutEntry
{
    /// <summary>
    /// Entries start collapsed unless a stored value says otherwise.
    /// </summary>
    public bool Collapsed { get; init; } = true;
    /// <summary>
    /// Zero is the default when no width was stored.
    /// </summary>
    public int WidthPx { get; init; }
}
