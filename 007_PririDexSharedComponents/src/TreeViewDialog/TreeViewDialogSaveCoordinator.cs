/*
 * Guards the single dispatch of a tree save request. `Begin` retains the request and marks it as
 * dispatching. `RequireReconciliation` keeps the request, `AllowEditedRetry` drops it, and
 * `MarkKnownCommitted` blocks every further `Begin`. Only `Reset` clears all three states.
 */
using PririDex.Common.Requests;

namespace PririDex.SharedComponents.TreeViewDialog;

internal sealed class TreeViewDialogSaveCoordinator
{
    internal bool IsDispatching { get; private set; }

    internal bool RequiresReconciliation => _retainedRequest is not null;

    internal bool IsKnownCommitted { get; private set; }

    internal SaveViewDialogRequest? RetainedRequest => _retainedRequest;

    private SaveViewDialogRequest? _retainedRequest;

    internal void Begin(SaveViewDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Example: after `RequireReconciliation`, the request is still retained, so a second
        // `Begin` throws until `AllowEditedRetry` or `Reset` runs.
        if (IsDispatching || RequiresReconciliation || IsKnownCommitted)
        {
            throw new InvalidOperationException(
                "The current Tree draft cannot be dispatched again.");
        }

        _retainedRequest = request;
        IsDispatching = true;
    }

    internal void RequireReconciliation()
    {
        IsDispatching = false;
    }

    internal void AllowEditedRetry()
    {
        IsDispatching = false;
        _retainedRequest = null;
    }

    internal void MarkKnownCommitted()
    {
        IsDispatching = false;
        IsKnownCommitted = true;
    }

    internal void Reset()
    {
        IsDispatching = false;
        IsKnownCommitted = false;
        _retainedRequest = null;
    }
}
