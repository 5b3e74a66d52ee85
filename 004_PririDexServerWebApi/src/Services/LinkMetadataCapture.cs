using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ClassManager = PririDex.Common.Objects.Seltavan.ClassManager;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// The class manager, link cache and generation captured for a metadata
/// request, with one gate per lookup scope.
/// </summary>
internal sealed record LinkMetadataCapture(
    ClassManager ClassManager,
    LinkedClassCache Cache,
    LinkMetadataGenerationTag Generation)
{
    /// <summary>
    /// Keys are normalised so every non-positive parent id means the global scope and the child id
    /// counts only under a positive parent; for example (0, 5) and (-2, 9) share the gate (0, 0,
    /// mode).
    /// </summary>
    internal SemaphoreSlim GetScopeGate(int parentId, int childId, bool recycled) =>
        _scopeGates.GetOrAdd(
            (parentId > 0 ? parentId : 0,
             parentId > 0 && childId > 0 ? childId : 0,
             recycled),
            _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Gates live as long as the capture and are never removed, one per distinct scope asked for.
    /// </summary>
    private readonly ConcurrentDictionary<
        (int ParentId, int ChildId, bool ShowRecycled),
        SemaphoreSlim> _scopeGates = new();
}

/// <summary>
/// Model identity captured by a search, with an action that publishes its
/// resources.
/// </summary>
internal sealed record LinkMetadataModelCandidate(
    ClassManager ClassManager,
    Action PublishResources);

/// <summary>
/// Thrown when link metadata is unavailable or has changed.
/// </summary>
internal sealed class LinkMetadataUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The message asks for a retry because the condition is unavailable or changed metadata, not a
    /// bad request.
    /// </summary>
    internal LinkMetadataUnavailableException() :
        base("Link metadata is unavailable or changed; retry the operation.")
    {
    }
}
