/*
 * Tracks at most one live operation per gate. Begin swaps a fresh operation into the gate's slot
 * and cancels whatever was there, so earlier work either sees its token cancelled or fails the
 * reference check in IsCurrent. Operations call back into their gate to test whether they are
 * current and, on Dispose, to clear the slot only if they still hold it. Disposing the gate
 * cancels the held operation, and any later Begin throws.
 */
namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Owns cancellation for a component's latest operation. A newer Begin call
/// cancels the previous one, so only the most recent operation stays current.
/// </summary>
public sealed class LatestSchedulerOperationGate : IDisposable
{
    private LatestSchedulerOperation? _current;
    private int _disposed;

    public LatestSchedulerOperation Begin()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        var next = new LatestSchedulerOperation(this);
        Interlocked.Exchange(ref _current, next)?.Cancel();
        // Dispose can run between the first check and the exchange. Checking again afterwards
        // makes sure an operation placed into a disposed gate is cancelled, removed from the slot
        // and never returned.
        if (Volatile.Read(ref _disposed) != 0)
        {
            next.Cancel();
            Complete(next);
            next.Dispose();
            throw new ObjectDisposedException(nameof(LatestSchedulerOperationGate));
        }

        return next;
    }

    public void CancelCurrent()
    {
        Volatile.Read(ref _current)?.Cancel();
    }

    internal bool IsCurrent(LatestSchedulerOperation operation)
        => Volatile.Read(ref _disposed) == 0
            && !operation.Token.IsCancellationRequested
            && ReferenceEquals(Volatile.Read(ref _current), operation);

    internal void Complete(LatestSchedulerOperation operation)
    {
        // Compare-exchange clears the slot only while it still holds this operation, so a
        // finishing older operation cannot evict a newer one.
        Interlocked.CompareExchange(ref _current, null, operation);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Interlocked.Exchange(ref _current, null)?.Cancel();
        }
    }
}

public sealed class LatestSchedulerOperation : IDisposable
{
    private readonly LatestSchedulerOperationGate _owner;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly CancellationToken _token;
    private int _disposed;

    internal LatestSchedulerOperation(LatestSchedulerOperationGate owner)
    {
        _owner = owner;
        _token = _cancellation.Token;
    }

    public CancellationToken Token => _token;

    public bool IsCurrent => Volatile.Read(ref _disposed) == 0 && _owner.IsCurrent(this);

    public void ThrowIfStale()
    {
        _token.ThrowIfCancellationRequested();
        // An uncancelled token is not enough here, because the gate may already be disposed or may
        // now hold a newer operation.
        if (!_owner.IsCurrent(this))
        {
            throw new OperationCanceledException(_token);
        }
    }

    internal void Cancel()
    {
        try
        {
            _cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Dispose closes the source; a late cancellation simply does nothing.
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _owner.Complete(this);
            _cancellation.Dispose();
        }
    }
}
