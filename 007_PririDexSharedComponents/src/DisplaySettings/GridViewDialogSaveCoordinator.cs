/*
 * Tracks one Grid save from dispatch to completion and holds the exact request that was sent.
 * Begin refuses to run while a dispatch is active, while a retained request awaits reconciliation,
 * or after a known commit. AllowEditedRetry drops the retained request so a new Begin can run;
 * Reset clears everything.
 */
using System;
using PririDex.Common.Requests;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Tracks the dispatch, reconciliation and completion state of a Grid save.
/// </summary>
internal sealed class GridViewDialogSaveCoordinator
{
    private SaveViewDialogRequest? _retainedRequest;

    internal bool IsDispatching { get; private set; }

    internal bool RequiresReconciliation => _retainedRequest is not null;

    internal bool IsKnownCommitted { get; private set; }

    internal bool IsCompleting { get; private set; }

    internal SaveViewDialogRequest? RetainedRequest => _retainedRequest;

    /// <summary>
    /// Retains the exact in-flight request and starts dispatch.
    /// </summary>
    internal void Begin(SaveViewDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (IsDispatching || RequiresReconciliation || IsKnownCommitted)
        {
            throw new InvalidOperationException("The current Grid draft cannot be dispatched again.");
        }

        _retainedRequest = request;
        IsDispatching = true;
    }

    /// <summary>
    /// Ends dispatch but keeps the retained request, so RequiresReconciliation stays true and Begin
    /// keeps refusing.
    /// </summary>
    internal void RequireReconciliation()
    {
        IsDispatching = false;
    }

    internal void AllowEditedRetry()
    {
        IsDispatching = false;
        _retainedRequest = null;
    }

    /// <summary>
    /// The retained request is kept, and IsKnownCommitted blocks any further Begin until Reset.
    /// </summary>
    internal void MarkKnownCommitted()
    {
        IsDispatching = false;
        IsKnownCommitted = true;
    }

    /// <summary>
    /// Succeeds at most once per commit until EndCompletion or Reset clears IsCompleting.
    /// </summary>
    internal bool TryBeginCompletion()
    {
        if (IsCompleting || !IsKnownCommitted) { return false; }
        IsCompleting = true; return true;
    }

    internal void EndCompletion() { IsCompleting = false; }

    internal void Reset()
    {
        IsDispatching = false;
        IsKnownCommitted = false;
        IsCompleting = false;
        _retainedRequest = null;
    }
}
