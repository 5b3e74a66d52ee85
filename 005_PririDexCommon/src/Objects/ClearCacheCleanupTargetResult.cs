/*
 * Holds one cleanup target's path, its success flag and an optional error message, which
 * ClearCacheCleanupResult then aggregates.
 */
namespace PririDex.Common.Objects;

public sealed class ClearCacheCleanupTargetResult
{
    public ClearCacheCleanupTargetResult(string path, bool succeeded, string? errorMessage = null)
    {
        Path = path;
        Succeeded = succeeded;
        ErrorMessage = errorMessage;
    }

    public string Path { get; }

    public bool Succeeded { get; }

    public string? ErrorMessage { get; }
}
