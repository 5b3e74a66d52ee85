/*
 * Collects the outcome of each cleanup target and the database paths that failed into read-only
 * snapshots; overall success depends only on the targets.
 */
namespace PririDex.Common.Objects;

public sealed class ClearCacheCleanupResult
{
    public ClearCacheCleanupResult(
        IEnumerable<ClearCacheCleanupTargetResult> targets,
        IEnumerable<string> failedDatabasePaths)
    {
        // Null sequences throw here, and ToArray copies them, so later changes to the caller's
        // collections do not show up in this result.
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(failedDatabasePaths);

        Targets = targets.ToArray();
        FailedDatabasePaths = failedDatabasePaths.ToArray();
    }

    public IReadOnlyList<ClearCacheCleanupTargetResult> Targets { get; }

    public IReadOnlyList<string> FailedDatabasePaths { get; }

    /// <summary>
    /// All returns true for an empty Targets list, so no targets counts as success, and
    /// FailedDatabasePaths is never consulted.
    /// </summary>
    public bool Succeeded => Targets.All(target => target.Succeeded);
}
