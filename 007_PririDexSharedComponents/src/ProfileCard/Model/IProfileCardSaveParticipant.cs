namespace PririDex.SharedComponents.ProfileCard.Model;

/// <summary>
/// A part of the profile card that keeps its own pending edits (registered with
/// ProfileCardModel.RegisterSaveParticipant): saving the card flushes it first, cancelling
/// discards it.
/// </summary>
public interface IProfileCardSaveParticipant
{
    bool HasPendingChanges { get; }

    /// <summary>Writes the pending edits; false stops the card's save.</summary>
    Task<bool> FlushAsync();

    Task DiscardAsync();
}
