namespace PririDex.SharedComponents.Scheduler;

using PririDex.Common.Objects;

/// <summary>
/// Tokens standing for an item dragged from a view onto its (possibly detached) planning
/// scheduler; see <see cref="PlanningDragRegistry"/>.
/// </summary>
public interface IPlanningDragRegistry
{
    bool TryBegin(Guid ownerId, SeltavanItem item, string token);

    bool TryConsume(Guid ownerId, string token, out SeltavanItem? item);

    bool Cancel(Guid ownerId, string token);

    int CleanupOwner(Guid ownerId);
}
