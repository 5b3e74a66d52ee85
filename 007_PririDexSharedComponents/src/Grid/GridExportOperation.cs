using System;
using System.Linq;
using System.Threading;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Progress snapshot passed to ProgressChanged; RowsServed never exceeds TotalRows and never
/// decreases for one operation.
/// </summary>
public readonly record struct GridExportProgress(int RowsServed, int TotalRows, bool SelectionRequested);

/// <summary>
/// A grid export/print operation. It holds the source grid and the collected
/// snapshot until the operation is released.
/// </summary>
public sealed class GridExportOperation
{
    /// <summary>
    /// One bound shared by operations, the legacy job mark, local claims and registry pruning, so
    /// none of them outlives the others.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancellation;
    private GridExportState _state = GridExportState.Collecting;
    private string? _anchorKey;
    private object? _sourceGrid;
    private string[] _captions = [];
    private string[][] _rows = [];
    private string[] _keys = [];
    private string[]? _rowIds;
    private bool _contacted;
    private int _rowsServed;
    private bool _selectionRequested;

    public GridExportOperation(string callBackId, object sourceGrid, string? anchorKey,
        TimeProvider? timeProvider = null, string? exportId = null)
    {
        CallBackId = callBackId;
        // A null or empty export id gets a fresh 32-character hex id, so every operation has one.
        ExportId = string.IsNullOrEmpty(exportId) ? Guid.NewGuid().ToString("N") : exportId;
        _anchorKey = anchorKey;
        _sourceGrid = sourceGrid;

        var timeSource = timeProvider ?? TimeProvider.System;
        // Deadline and the cancellation timer use the same time source, so a test clock drives
        // both IsExpired and the token.
        Deadline = timeSource.GetUtcNow() + Lifetime;
        // The token fires on its own after Lifetime even if nothing ever releases the operation.
        _cancellation = new CancellationTokenSource(Lifetime, timeSource);
        CancellationToken = _cancellation.Token;
    }

    public string CallBackId { get; }

    /// <summary>
    /// Browser-side identifier for one export/print operation.
    /// </summary>
    public string ExportId { get; }

    public string? AnchorKey
    {
        get { lock (_gate) return _anchorKey; }
    }

    /// <summary>
    /// The hard upper bound after which normal active removal no longer
    /// depends on the client. A crashed browser must not prevent the
    /// server side from ever accepting another export.
    /// </summary>
    public DateTimeOffset Deadline { get; }

    /// <summary>
    /// Signalled after <see cref="Lifetime"/> or when the operation is
    /// released without being completed.
    /// </summary>
    public CancellationToken CancellationToken { get; }

    public GridExportState State
    {
        get { lock (_gate) return _state; }
    }

    public bool IsActive
    {
        get { lock (_gate) return IsActiveState(_state); }
    }

    /// <summary>
    /// The grid that produced the snapshot. Cleared when the operation is
    /// released.
    /// </summary>
    public object? SourceGrid
    {
        get { lock (_gate) return _sourceGrid; }
    }

    public string[] Captions
    {
        get { lock (_gate) return _captions; }
    }

    public string[][] Rows
    {
        get { lock (_gate) return _rows; }
    }

    public string[] Keys
    {
        get { lock (_gate) return _keys; }
    }

    public string[]? RowIds
    {
        get { lock (_gate) return _rowIds; }
    }

    public (string[] Keys, string[]? RowIds) GetSelection()
    {
        lock (_gate) return (_keys, _rowIds);
    }

    public bool IsExpired(DateTimeOffset now) => now >= Deadline;

    /// <summary>
    /// Installs the already-collected snapshot. Has no effect once the
    /// operation has left the collecting state.
    /// </summary>
    public bool SetRows(string[] captions, string[][] rows, string[] keys, string[]? rowIds = null)
    {
        // Checked before taking the lock so a mismatched call throws even when the snapshot would
        // be ignored.
        if (rowIds != null && rowIds.Length != keys.Length)
        {
            throw new ArgumentException("The row ids must have one entry per key.", nameof(rowIds));
        }

        lock (_gate)
        {
            if (_state != GridExportState.Collecting)
            {
                return false;
            }

            _captions = captions;
            _rows = rows;
            _keys = keys;
            _rowIds = rowIds;
            // An explicit anchor wins; otherwise the first key becomes the anchor, or it stays
            // null when keys is empty.
            _anchorKey ??= keys.FirstOrDefault();
            _state = GridExportState.Ready;
            return true;
        }
    }

    /// <summary>
    /// Marks a ready snapshot as sent to the client.
    /// </summary>
    public bool MarkSent()
    {
        lock (_gate)
        {
            if (_state != GridExportState.Ready)
            {
                return false;
            }

            _state = GridExportState.Sent;
            return true;
        }
    }

    /// <summary>
    /// Reports server-cache serving without waiting for the client's next
    /// poll. The count never decreases and the UI event is raised outside
    /// the lock.
    /// </summary>
    public void ReportRowsServed(int endRow)
    {
        GridExportProgress? progress;
        lock (_gate)
        {
            // Repeated or lower end rows are ignored once a contact happened, so the count only
            // grows and no duplicate event is raised.
            if (!IsActiveState(_state) || _contacted && endRow <= _rowsServed)
            {
                return;
            }

            _contacted = true;
            // Example: with 100 rows and 40 already served, 250 is stored as 100 and 30 is stored
            // as 40.
            _rowsServed = Math.Clamp(endRow, _rowsServed, _rows.Length);
            progress = new GridExportProgress(_rowsServed, _rows.Length, _selectionRequested);
        }

        // Raised outside the lock so handlers that call back into this operation cannot deadlock.
        ProgressChanged?.Invoke(progress.Value);
    }

    /// <summary>
    /// Records a selection request before its response has been produced.
    /// </summary>
    public void ReportSelectionRequested()
    {
        GridExportProgress? progress;
        lock (_gate)
        {
            // Only the first selection request raises an event.
            if (!IsActiveState(_state) || _selectionRequested)
            {
                return;
            }

            _contacted = true;
            _selectionRequested = true;
            progress = new GridExportProgress(_rowsServed, _rows.Length, _selectionRequested);
        }

        ProgressChanged?.Invoke(progress.Value);
    }

    public event Action<GridExportProgress>? ProgressChanged;

    /// <summary>
    /// Returns false when already terminal, so the token source is cancelled and disposed at most
    /// once.
    /// </summary>
    internal bool Release(GridExportState terminal)
    {
        lock (_gate)
        {
            if (!IsActiveState(_state))
            {
                return false;
            }

            _state = terminal;
            // Dropping the grid and snapshot lets them be collected even if the operation object
            // stays referenced.
            _sourceGrid = null;
            _captions = [];
            _rows = [];
            _keys = [];
            _rowIds = null;
        }

        // A completed operation does not signal its token, so listeners can tell completion from
        // cancel, failure or expiry.
        if (terminal != GridExportState.Completed)
        {
            _cancellation.Cancel();
        }

        _cancellation.Dispose();
        return true;
    }

    private static bool IsActiveState(GridExportState state) => state is
        GridExportState.Collecting or GridExportState.Ready or GridExportState.Sent;
}

/// <summary>
/// Owns the exclusive export rule including the legacy job mark and local
/// claims. Only one of them can be held at a time.
/// </summary>
public sealed class GridExportOperationHolder
{
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private GridExportOperation? _active;
    private CancellationTokenRegistration _tokenRegistration;
    private bool _legacyJobInFlight;
    private DateTimeOffset _legacyJobExpiry;
    private int _legacyJobTicket;
    private bool _localClaimed;
    private LocalClaim? _localClaim;

    public GridExportOperationHolder(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event Action? Changed;

    /// <summary>
    /// Whether export/print may not be started.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            bool releaseExpired;
            bool busy;
            lock (_gate)
            {
                // The non-short-circuit | makes both expirations run even when the first one
                // already released something.
                releaseExpired = ReleaseIfExpired() | ExpireLegacyJobMark();
                busy = _active != null || _legacyJobInFlight || _localClaimed;
            }

            // Changed is raised outside the lock so subscribers may query the holder again.
            if (releaseExpired)
            {
                Changed?.Invoke();
            }

            return busy;
        }
    }

    public bool TryStart(GridExportOperation operation)
    {
        lock (_gate)
        {
            ReleaseIfExpired();
            ExpireLegacyJobMark();
            // Export operations, the legacy job mark and local claims exclude each other; only one
            // may be held.
            if (_active != null || _legacyJobInFlight || _localClaimed)
            {
                return false;
            }

            _active = operation;
            // When the operation's own token fires, it releases itself through Cancel; Release
            // ignores it if it is no longer active.
            _tokenRegistration = operation.CancellationToken.Register(() => Cancel(operation));
        }

        Changed?.Invoke();
        return true;
    }

    public GridExportOperation? Get(string callBackId)
    {
        bool released;
        GridExportOperation? operation;
        lock (_gate)
        {
            released = ReleaseIfExpired();
            // Returns the active operation only for the matching callback id, compared ordinally.
            operation = _active is { } active && string.Equals(active.CallBackId, callBackId, StringComparison.Ordinal)
                ? active
                : null;
        }

        if (released)
        {
            Changed?.Invoke();
        }

        return operation;
    }

    /// <summary>
    /// Exclusion right for a SmDownloadButton without grid input. Held via
    /// <see cref="LocalClaim"/> until the guarded callback has finished.
    /// Returns null while an export/print operation or another
    /// SmDownloadButton holds the right.
    /// </summary>
    public LocalClaim? TryClaimLocal()
    {
        LocalClaim claim;
        lock (_gate)
        {
            ReleaseIfExpired();
            ExpireLegacyJobMark();
            if (_active != null || _legacyJobInFlight || _localClaimed)
            {
                return null;
            }

            _localClaimed = true;
            claim = new LocalClaim(this, _timeProvider);
            _localClaim = claim;
        }

        Changed?.Invoke();
        return claim;
    }

    /// <summary>
    /// Marks a legacy export job as running until it ends or
    /// <see cref="GridExportOperation.Lifetime"/> has passed. Returns the
    /// job's ticket.
    /// </summary>
    public int MarkLegacyJobStarted()
    {
        int ticket;
        lock (_gate)
        {
            _legacyJobInFlight = true;
            _legacyJobExpiry = _timeProvider.GetUtcNow() + GridExportOperation.Lifetime;
            // Each start gets a new ticket so an end report from an older job cannot clear a newer
            // mark.
            ticket = ++_legacyJobTicket;
        }

        Changed?.Invoke();
        return ticket;
    }

    public void MarkLegacyJobEnded(int ticket)
    {
        var released = false;
        lock (_gate)
        {
            // A stale or reset ticket is ignored.
            if (_legacyJobInFlight && ticket == _legacyJobTicket)
            {
                _legacyJobInFlight = false;
                released = true;
            }
        }

        if (released)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Clears the legacy job mark and invalidates all outstanding tickets.
    /// </summary>
    public void ResetLegacyJobMark()
    {
        var released = false;
        lock (_gate)
        {
            // Bumping the counter makes every ticket handed out so far fail the check in
            // MarkLegacyJobEnded.
            _legacyJobTicket++;
            released = _legacyJobInFlight;
            _legacyJobInFlight = false;
        }

        if (released)
        {
            Changed?.Invoke();
        }
    }

    public void Complete(GridExportOperation operation)
    {
        Release(operation, GridExportState.Completed);
    }

    public void Fail(GridExportOperation operation)
    {
        Release(operation, GridExportState.Failed);
    }

    public void Cancel(GridExportOperation operation)
    {
        Release(operation, GridExportState.Cancelled);
    }

    /// <summary>
    /// Cancels the active operation and the collection of a held local
    /// claim.
    /// </summary>
    public void CancelActive()
    {
        GridExportOperation? active;
        LocalClaim? localClaim;
        lock (_gate)
        {
            active = _active;
            localClaim = _localClaim;
        }

        // The claim's collection is cancelled but the claim stays held until its owner disposes
        // it.
        localClaim?.CancelCollection();
        if (active != null)
        {
            Release(active, GridExportState.Cancelled);
        }
    }

    private void Release(GridExportOperation operation, GridExportState terminal)
    {
        lock (_gate)
        {
            // A release for an operation that is no longer the active one, for example after
            // expiry, does nothing.
            if (!ReferenceEquals(_active, operation))
            {
                return;
            }

            _active = null;
            // Unregistered before the operation releases, so its own cancellation does not
            // re-enter Cancel for it.
            _tokenRegistration.Unregister();
            _tokenRegistration = default;
            operation.Release(terminal);
        }

        Changed?.Invoke();
    }

    private bool ExpireLegacyJobMark()
    {
        // Caller must hold _gate. Returns true only when an overdue mark was cleared.
        if (!_legacyJobInFlight || _timeProvider.GetUtcNow() < _legacyJobExpiry)
        {
            return false;
        }

        _legacyJobInFlight = false;
        return true;
    }

    private bool ReleaseIfExpired()
    {
        // Caller must hold _gate. Returns true when an expired operation was cancelled and
        // removed.
        if (_active == null || !_active.IsExpired(_timeProvider.GetUtcNow()))
        {
            return false;
        }

        _tokenRegistration.Unregister();
        _tokenRegistration = default;
        _active.Release(GridExportState.Cancelled);
        _active = null;
        return true;
    }

    /// <summary>
    /// Exclusion right of a SmDownloadButton without grid input.
    /// </summary>
    public sealed class LocalClaim : IDisposable
    {
        private readonly GridExportOperationHolder _holder;
        private readonly CancellationTokenSource _lifetime;
        private bool _released;

        internal LocalClaim(GridExportOperationHolder holder, TimeProvider timeProvider)
        {
            _holder = holder;
            // The claim's token also fires after Lifetime, bounding collection even if the claim
            // is never disposed.
            _lifetime = new CancellationTokenSource(GridExportOperation.Lifetime, timeProvider);
            CancellationToken = _lifetime.Token;
        }

        public CancellationToken CancellationToken { get; }

        public void Dispose()
        {
            lock (_holder._gate)
            {
                // Repeated Dispose calls are no-ops, so Changed is raised once per claim.
                if (_released)
                {
                    return;
                }

                _released = true;
                _holder._localClaimed = false;
                // Only clears the holder's reference when it still points at this claim.
                if (ReferenceEquals(_holder._localClaim, this))
                {
                    _holder._localClaim = null;
                }
            }

            _lifetime.Cancel();
            _lifetime.Dispose();
            _holder.Changed?.Invoke();
        }

        internal void CancelCollection()
        {
            // CancelActive may reach a claim that was disposed in the meantime; that race is
            // swallowed.
            try
            {
                _lifetime.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
