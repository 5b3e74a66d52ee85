using System;
using System.Collections.Generic;
using System.Linq;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Resolved binding of one script call to the grid from which it was triggered.
/// </summary>
public sealed record GridSourceContext(string CallBackId, SmGrid Grid, string? AnchorKey, Func<bool> IsUnchanged);

/// <summary>
/// Mutable flags are changed only under the registry's lock.
/// </summary>
public sealed class GridSourceRegistration
{
    internal GridSourceRegistration(string sourceId, GridSourceContext context, DateTimeOffset started)
    {
        SourceId = sourceId;
        Context = context;
        Started = started;
    }

    internal DateTimeOffset Started { get; }

    public string SourceId { get; }

    public GridSourceContext Context { get; }

    internal bool Consumed { get; set; }

    internal bool Ended { get; set; }

    internal GridExportOperation? Operation { get; set; }

    internal int? LegacyJobTicket { get; set; }

    internal Action? Detach { get; set; }
}

/// <summary>
/// Binds a script call to the grid without the operation id having to
/// travel through the Grid.js script (variables are string-based).
///
/// Begin records the grid and anchor behind the call and hands out a source
/// id that travels as a script variable. Every registration is removed the
/// moment its call ends and is only consumed once, so no second call can
/// bind to it.
/// </summary>
public sealed class GridSourceRegistry
{
    /// <summary>
    /// Script variable carrying the source id to the script and back.
    /// </summary>
    public const string SourceIdVariable = "GRIDSOURCEID";

    private const string ExportIdVariable = "GRIDEXPORTID";

    private readonly GridExportOperationHolder _holder;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private readonly Dictionary<string, GridSourceRegistration> _registrations = new(StringComparer.Ordinal);

    public GridSourceRegistry(GridExportOperationHolder holder, TimeProvider? timeProvider = null)
    {
        _holder = holder;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Resolves the <see cref="GridSourceContext"/> of a callback id; null
    /// when no grid applies.
    /// </summary>
    public Func<string, GridSourceContext?>? ResolveSource { get; set; }

    public int Count
    {
        get { lock (_gate) return _registrations.Count; }
    }

    /// <summary>
    /// Called from the ContextCallBack right before the script goes to JS;
    /// the returned scope applies the metadata to exactly this call.
    /// Null when nothing applies.
    /// </summary>
    public ScriptCallScope? Begin(string callBackId, ExecuteScriptArgs args)
    {
        // An explicit export id needs no correlation.
        if (args.Vars != null && args.Vars.Keys.Any(key => string.Equals(key, ExportIdVariable, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        GridSourceContext? source;
        try
        {
            source = ResolveSource?.Invoke(callBackId);
        }
        // Best-effort: a failed resolution only loses the correlation for
        // this one call, the call itself must not be harmed by this.
        catch (Exception e)
        {
            Log4NetLogger.Warn(typeof(GridSourceRegistry), "Resolving the grid source of a script call failed: " + e.Message);
            return null;
        }
        if (source == null)
        {
            return null;
        }

        var now = _timeProvider.GetUtcNow();
        // The source id is a fresh 32-character hex id, not derived from the callback id.
        var registration = new GridSourceRegistration(Guid.NewGuid().ToString("N"), source, now);
        List<GridSourceRegistration> abandoned;
        lock (_gate)
        {
            // No End arrives if the page disappears while the call is pending.
            // A new registration therefore prunes only dead old metadata.
            abandoned = TakeLocked(entry => now - entry.Started >= GridExportOperation.Lifetime);
            // Added after pruning, so a new registration is never pruned by its own call.
            _registrations[registration.SourceId] = registration;
        }

        // Abandoned entries are cancelled outside the lock because holder calls raise Changed.
        abandoned.ForEach(Abandon);

        var sourceId = registration.SourceId;
        return new ScriptCallScope(
            new Dictionary<string, string> { [SourceIdVariable] = sourceId },
            () => End(sourceId));
    }

    /// <summary>
    /// Discards all registrations and cancels their attached operations.
    /// </summary>
    public void Clear()
    {
        List<GridSourceRegistration> abandoned;
        lock (_gate)
        {
            abandoned = TakeLocked(_ => true);
        }

        abandoned.ForEach(Abandon);
    }

    private List<GridSourceRegistration> TakeLocked(Func<GridSourceRegistration, bool> match)
    {
        var taken = _registrations.Values.Where(match).ToList();
        foreach (var entry in taken)
        {
            _registrations.Remove(entry.SourceId);
            // Marking entries as ended makes a later TryAttach fail, so nothing attaches to a
            // pruned registration.
            entry.Ended = true;
        }

        return taken;
    }

    private void Abandon(GridSourceRegistration registration)
    {
        if (registration.Operation != null)
        {
            // Abandoned registrations cancel their operation; a normally ended call completes it
            // instead.
            _holder.Cancel(registration.Operation);
        }

        if (registration.LegacyJobTicket is { } ticket)
        {
            _holder.MarkLegacyJobEnded(ticket);
        }

        registration.Detach?.Invoke();
    }

    /// <summary>
    /// Resolves the registration of a source id for the callback id; each
    /// registration matches exactly once.
    /// </summary>
    public GridSourceRegistration? TryConsume(string sourceId, string callBackId)
    {
        lock (_gate)
        {
            // Unknown, already consumed, ended or foreign-callback ids all yield null.
            if (!_registrations.TryGetValue(sourceId, out var registration) ||
                registration.Consumed || registration.Ended ||
                !string.Equals(registration.Context.CallBackId, callBackId, StringComparison.Ordinal))
            {
                return null;
            }

            registration.Consumed = true;
            return registration;
        }
    }

    /// <summary>
    /// Ties the export operation and legacy mark to the registration. False when the
    /// call has already ended - the caller then tears down right away.
    /// </summary>
    public bool TryAttach(GridSourceRegistration registration, GridExportOperation? operation,
        int legacyJobTicket, Action? detach)
    {
        lock (_gate)
        {
            // Checked under the lock so a concurrent End either sees the attachment or makes this
            // return false.
            if (registration.Ended)
            {
                return false;
            }

            registration.Operation = operation;
            registration.LegacyJobTicket = legacyJobTicket;
            registration.Detach = detach;
            return true;
        }
    }

    /// <summary>
    /// The first End removes the entry; later calls for the same id return early.
    /// </summary>
    private void End(string sourceId)
    {
        GridSourceRegistration? registration;
        lock (_gate)
        {
            if (!_registrations.Remove(sourceId, out registration))
            {
                return;
            }

            registration.Ended = true;
        }

        if (registration.Operation != null)
        {
            // End of the call completes an attached operation and ends its legacy job ticket.
            _holder.Complete(registration.Operation);
        }

        if (registration.LegacyJobTicket is { } ticket)
        {
            _holder.MarkLegacyJobEnded(ticket);
        }

        registration.Detach?.Invoke();
    }
}
