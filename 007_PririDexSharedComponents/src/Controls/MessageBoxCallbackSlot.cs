/*
 * Holds at most one pending dialog-result callback with an optional handler for when it gets
 * replaced. Replace stores the new pair and then runs the old handler. Take and ReleaseIfOwned
 * clear both without running it.
 */
using PririDex.Common.Dialog;

namespace PririDex.SharedComponents.Controls;

internal sealed class MessageBoxCallbackSlot
{
    private Func<DialogResult, Task>? _callback;
    private Action? _onDisplaced;

    public void Replace(Func<DialogResult, Task>? callback, Action? onDisplaced = null)
    {
        var previousDisplacementHandler = _onDisplaced;

        _callback = callback;
        _onDisplaced = onDisplaced;

        // The old handler runs after the new pair is stored, so it already sees the slot holding
        // the new callback.
        previousDisplacementHandler?.Invoke();
    }

    public Func<DialogResult, Task>? Take()
    {
        var callback = _callback;

        _callback = null;
        _onDisplaced = null;

        return callback;
    }

    public bool ReleaseIfOwned(Func<DialogResult, Task> callback)
    {
        // Only the callback instance currently stored can release the slot; a displaced callback
        // gets false.
        if (!ReferenceEquals(_callback, callback))
        {
            return false;
        }

        _callback = null;
        _onDisplaced = null;
        return true;
    }

    public void DisplaceQuestion()
    {
        // A slot without a displacement handler keeps its callback; otherwise Replace empties the
        // slot and runs that handler.
        if (_onDisplaced is not null)
        {
            Replace(null!);
        }
    }
}
