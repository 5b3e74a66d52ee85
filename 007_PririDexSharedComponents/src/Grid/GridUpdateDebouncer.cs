/*
 * Each QueueAsync call merges its update into one shared pending update and cancels the delay of
 * the call before it. It then waits out its own delay. Only the call whose delay is still current
 * takes the pending update and applies it. Applies run one at a time under a semaphore. Dispose
 * cancels the waiting delay and drops the pending update, and any waiting or later call returns
 * without applying.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Coalesces grid rebind requests into one delayed rebind. The latest
/// request wins, unless that would drop a pending full refresh.
/// </summary>
public sealed class GridUpdateDebouncer : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private CancellationTokenSource? _delayCancellation;
    private GridUpdateEventArgs? _pendingUpdate;
    private bool _disposed;

    public GridUpdateDebouncer(TimeSpan delay)
    {
        _delay = delay;
    }

    public async Task QueueAsync(GridUpdateEventArgs update, Func<GridUpdateEventArgs, Task> applyAsync)
    {
        CancellationTokenSource? cancellationToReplace;
        CancellationTokenSource currentCancellation;

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _pendingUpdate = MergeLatest(_pendingUpdate, update);
            currentCancellation = new CancellationTokenSource();
            cancellationToReplace = _delayCancellation;
            _delayCancellation = currentCancellation;
        }

        // Cancel the replaced delay first, then release it after detaching it
        // from the latest state.
        cancellationToReplace?.Cancel();
        cancellationToReplace?.Dispose();

        try
        {
            // A newer call cancels this token, so this call returns here and only the newest call
            // goes on.
            await Task.Delay(_delay, currentCancellation.Token);
        }
        catch (OperationCanceledException) when (currentCancellation.IsCancellationRequested)
        {
            return;
        }

        GridUpdateEventArgs updateToApply;
        lock (_sync)
        {
            // A newer call may have swapped the source between the delay ending and this lock, and
            // then that call owns the apply.
            if (_disposed || _delayCancellation != currentCancellation)
            {
                return;
            }

            _delayCancellation = null;
            // The fallback is a default args object, which asks for a full refresh.
            updateToApply = _pendingUpdate ?? new GridUpdateEventArgs();
            _pendingUpdate = null;
        }

        currentCancellation.Dispose();

        await _applyGate.WaitAsync();
        try
        {
            // Dispose may run while this call waits on the gate, and then the apply is skipped.
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
            }

            await applyAsync(updateToApply);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    public void Dispose()
    {
        CancellationTokenSource? cancellation;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            cancellation = _delayCancellation;
            _delayCancellation = null;
            _pendingUpdate = null;
        }

        cancellation?.Cancel();
        cancellation?.Dispose();
    }

    private static GridUpdateEventArgs MergeLatest(GridUpdateEventArgs? pending, GridUpdateEventArgs update)
    {
        // With a pending partial update, a new full refresh replaces it. With a pending full
        // refresh, a new partial update is dropped and the full refresh stays.
        if (pending == null || update.RequiresFullRefresh)
        {
            return update;
        }

        // A partial update must never erase a pending full refresh. The
        // parsed args object is never mutated.
        return pending.RequiresFullRefresh ? pending : update;
    }
}
