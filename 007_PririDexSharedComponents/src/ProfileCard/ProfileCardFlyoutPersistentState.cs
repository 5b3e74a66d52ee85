namespace PririDex.SharedComponents.ProfileCard;

/// <summary>Persisted flyout state of the profile card.</summary>
public sealed record ProfileCardFlyoutPersistentState
{
    /// <summary>
    /// Version string of the stored layout format, "1" by default.
    /// </summary>
    public string Version { get; init; } = "1";
    /// <summary>
    /// Entries are keyed by an int identifying the flyout entry; an empty map means no stored
    /// layout.
    /// </summary>
    public Dictionary<int, ProfileCardFlyoutEntry> Entries { get; init; } = new();
}
