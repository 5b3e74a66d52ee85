/*
 * Lets one caller at a time take the shared pending window id: TryClaim swaps it to null
 * atomically, and Release puts an id back only into an empty slot.
 */
namespace PririDex.SharedComponents.Controls;

internal static class PhotoSelectionRequests
{
    internal static bool TryClaim(
        ref string? pendingWindowId,
        string? requestWindowId,
        out string windowId)
    {
        var localWindowId = requestWindowId ?? pendingWindowId;
        if (string.IsNullOrWhiteSpace(localWindowId))
        {
            windowId = string.Empty;
            return false;
        }

        var currentWindowId = Volatile.Read(ref pendingWindowId);
        // Succeeds only when the slot still holds a matching id and this caller's swap to null
        // wins, so a concurrent claim makes it fail.
        if (!string.Equals(currentWindowId, localWindowId, StringComparison.Ordinal)
            || !ReferenceEquals(Interlocked.CompareExchange(
                ref pendingWindowId,
                null,
                currentWindowId), currentWindowId))
        {
            windowId = string.Empty;
            return false;
        }

        windowId = localWindowId;
        return true;
    }

    internal static bool Release(
        ref string? pendingWindowId,
        string windowId)
    {
        // If another id is already pending, leaves it in place and returns false.
        return Interlocked.CompareExchange(
            ref pendingWindowId,
            windowId,
            null) is null;
    }
}
