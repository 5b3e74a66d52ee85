using System;
using System.Threading;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Owns "at most one AI request per window" plus its cancellation.
/// </summary>
public sealed class AiChatRequestOwner
{
    private CancellationTokenSource? _cts;

    /// <summary>Id of the request currently allowed to write into this window; null when idle.</summary>
    public string? CurrentRequestId { get; private set; }

    /// <summary>
    /// True once the operator explicitly cancels. Lets the caller report "cancelled by you"
    /// distinctly from the local timeout, without parsing exception types.
    /// </summary>
    public bool UserCancelled { get; private set; }

    /// <summary>
    /// Claim the slot for <paramref name="requestId"/>. The returned token cancels on
    /// explicit <see cref="Cancel"/>, when <see cref="Release"/> is called, or after
    /// <paramref name="timeout"/> — whichever comes first. The timeout is injected so
    /// this stays testable.
    /// </summary>
    public CancellationToken Begin(string requestId, TimeSpan timeout)
    {
        // Starting a new request cancels and discards any previous one, so a late answer to it
        // fails IsCurrent.
        Release();

        CurrentRequestId = requestId;
        UserCancelled = false;
        // The timeout starts counting at Begin, not at the first byte sent.
        _cts = new CancellationTokenSource(timeout);
        return _cts.Token;
    }

    /// <summary>
    /// True only when <paramref name="requestId"/> is still the one allowed to write.
    /// A response that lost this race is discarded.
    /// </summary>
    public bool IsCurrent(string requestId)
        => CurrentRequestId is not null
           && string.Equals(CurrentRequestId, requestId, StringComparison.Ordinal);

    /// <summary>
    /// Cancel the in-flight send. Does NOT free the slot: the network call may outlive
    /// the UI gesture, and this window must not start a second request meanwhile. The
    /// slot is freed by <see cref="Complete"/> once the late response has been discarded.
    /// Returns false when there was nothing to cancel.
    /// </summary>
    public bool Cancel()
    {
        if (CurrentRequestId is null || _cts is null)
        {
            return false;
        }

        // Set before cancelling so code woken by the token already sees UserCancelled as true.
        UserCancelled = true;
        _cts.Cancel();
        return true;
    }

    /// <summary>
    /// Free the slot after the late response for <paramref name="requestId"/> has been
    /// discarded. Returns false if that request is no longer current.
    /// </summary>
    public bool Complete(string requestId)
    {
        // A stale id must not free the slot now held by a newer request.
        if (!IsCurrent(requestId))
        {
            return false;
        }

        Release();
        return true;
    }

    /// <summary>Dispose the token source and clear the marker.</summary>
    public void Release()
    {
        // Cleared first so that any callback triggered by Cancel below already sees the window as
        // idle.
        CurrentRequestId = null;

        CancellationTokenSource? old = _cts;
        _cts = null;
        if (old is null)
        {
            return;
        }

        try
        {
            // Cancel before Dispose so anything still awaiting the old token stops instead of
            // hanging; Dispose runs even if a callback throws.
            old.Cancel();
        }
        finally
        {
            old.Dispose();
        }
    }
}
