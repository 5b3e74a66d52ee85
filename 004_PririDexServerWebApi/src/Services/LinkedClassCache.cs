/*
 * Caches parent-child link entries kept apart by normal and recycled mode. It tracks which scopes
 * have been loaded: a whole mode, one parent, or one parent-child pair. One lock guards all state,
 * and each mutation bumps a revision that CaptureSnapshot records and RestoreSnapshot reinstates
 * into a fresh instance. EnsureFetched checks NeedsFetch and serialises cold fetches per scope
 * with a semaphore. It then rechecks and hands the delegate's result to PublishFetched, which
 * replaces a whole mode for the global scope and adds entries for narrower ones. Entries are
 * copied on the way in, and single lookups return copies.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using LinkedClass = PririDex.Common.Objects.Seltavan.LinkedClass;

namespace PririDex.Server.WebApi.Services;

public class LinkedClassCache
{
    public LinkedClassCache(ILogger? logger = null)
    {
        // With no logger given, a no-op logger is used so the logging calls below need no null
        // checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// Counts entries of both modes together.
    /// </summary>
    public int Count { get { lock (_stateLock) return _entries.Count; } }

    public List<LinkedClass> Snapshot(bool showRecycled = false)
    {
        lock (_stateLock)
        {
            // The per-mode list is built once and the same instance is returned until
            // AddEntriesCore or ReplaceModeCore drops it for that mode.
            if (_snapshots.TryGetValue(showRecycled, out List<LinkedClass>? snapshot))
                return snapshot;

            snapshot = _entries.Where(entry => entry.ShowRecycled == showRecycled).Select(entry => CloneEntry(entry)!).ToList();
            _snapshots.Add(showRecycled, snapshot);
            return snapshot;
        }
    }

    /// <summary>
    /// Captures the cache state within one lock interval.
    /// </summary>
    internal LinkMetadataCacheSnapshot CaptureSnapshot()
    {
        // Reading the revision and every set under one lock keeps the captured revision consistent
        // with the captured contents.
        lock (_stateLock)
        {
            return LinkMetadataCacheSnapshot.Create(
                _stateRevision,
                _entries,
                _loadedGlobalModes,
                _loadedParents,
                _queriedPairs);
        }
    }

    /// <summary>
    /// Hydrates a fresh cache instance from a durable snapshot. An instance
    /// that already holds state or has a non-zero revision is rejected.
    /// </summary>
    internal void RestoreSnapshot(LinkMetadataCacheSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_stateLock)
        {
            // _entryKeys and _snapshots are not checked here, but they are cleared below.
            if (_stateRevision != 0 ||
                _entries.Count != 0 ||
                _loadedGlobalModes.Count != 0 ||
                _loadedParents.Count != 0 ||
                _queriedPairs.Count != 0)
            {
                throw new InvalidOperationException(
                    "A durable LinkView snapshot can hydrate only a fresh cache instance.");
            }

            _entries.Clear();
            _entryKeys.Clear();
            _loadedGlobalModes.Clear();
            _loadedParents.Clear();
            _queriedPairs.Clear();
            _snapshots.Clear();
            foreach (LinkedClass entry in snapshot.CopyEntries())
            {
                // Entries repeating a key already seen in the snapshot are dropped, so the first
                // one wins.
                if (_entryKeys.Add((
                    entry.ParentId,
                    entry.ChildId,
                    entry.LinkId,
                    entry.ShowRecycled)))
                {
                    _entries.Add(entry);
                }
            }
            foreach (bool mode in snapshot.CopyLoadedGlobalModes())
                _loadedGlobalModes.Add(mode);
            foreach ((int parentId, bool recycled) in
                snapshot.CopyLoadedParents())
                _loadedParents.Add((parentId, recycled));
            foreach ((int parentId, int childId, bool recycled) in
                snapshot.CopyQueriedPairs())
                _queriedPairs.Add((parentId, childId, recycled));
            // The revision is restored last, so later mutations continue counting from the
            // snapshot's value instead of from zero.
            _stateRevision = snapshot.StateRevision;
        }
    }

    /// <summary>
    /// Tries the exact direction first, then falls back to the reverse pair, for example (7,3) when
    /// (3,7) is absent.
    /// </summary>
    public LinkedClass? Find(int parentId, int childId, bool showRecycled = false)
    {
        lock (_stateLock)
        {
            // Defensive copies keep callers from mutating cached state directly.
            return CloneEntry(FindCore(parentId, childId, showRecycled));
        }
    }

    public LinkedClass? FindLinkView(
        int parentId,
        int childId,
        int parentSuperClassId,
        int childSuperClassId,
        bool showRecycled = false)
    {
        lock (_stateLock)
        {
            // The lookup order is exact pair, then parent superclass, then child superclass, then
            // both superclasses; no reverse direction is tried. For parent 5 with superclass 2 and
            // child 9 with superclass 0, it tries (5,9) and then (2,9). The child-superclass steps
            // are skipped because 0 disables them. A superclass equal to the class's own id is
            // skipped because it would repeat an earlier probe.
            LinkedClass? link = FindDirectionalCore(
                parentId,
                childId,
                showRecycled);
            if (link is null && parentSuperClassId > 0 &&
                parentSuperClassId != parentId)
            {
                link = FindDirectionalCore(
                    parentSuperClassId,
                    childId,
                    showRecycled);
            }
            if (link is null && childSuperClassId > 0 &&
                childSuperClassId != childId)
            {
                link = FindDirectionalCore(
                    parentId,
                    childSuperClassId,
                    showRecycled);
            }
            if (link is null && parentSuperClassId > 0 &&
                parentSuperClassId != parentId &&
                childSuperClassId > 0 && childSuperClassId != childId)
            {
                link = FindDirectionalCore(
                    parentSuperClassId,
                    childSuperClassId,
                    showRecycled);
            }

            return CloneEntry(link);
        }
    }

    public bool NeedsFetch(int parentId, int childId, bool showRecycled = false)
    {
        lock (_stateLock)
        {
            // A fully loaded mode answers every scope. A parentId of 0 or less means the global
            // scope itself, so it must be fetched if not loaded.
            if (_loadedGlobalModes.Contains(showRecycled)) return false;

            if (parentId <= 0) return true;
            if (_loadedParents.Contains((parentId, showRecycled))) return false;
            if (childId <= 0) return true;
            if (_queriedPairs.Contains((parentId, childId, showRecycled))) return false;

            // An unqueried pair still needs no fetch if an exact-direction entry is already
            // cached. For example, an entry 3→7 makes (3,7) return false even though (3,7) was
            // never marked.
            return FindDirectionalCore(parentId, childId, showRecycled) is null;
        }
    }

    public void MarkQueried(int parentId, int childId, bool showRecycled = false)
    {
        lock (_stateLock)
        {
            MarkQueriedCore(parentId, childId, showRecycled);
            _stateRevision++;
        }
    }

    /// <summary>
    /// Marks the given mode as fully loaded.
    /// </summary>
    public void MarkGlobalLoaded(bool showRecycled = false)
    {
        lock (_stateLock)
        {
            _loadedGlobalModes.Add(showRecycled);
            _stateRevision++;
        }
    }

    /// <summary>
    /// Adds entries without duplicating an already-cached relationship mode.
    /// </summary>
    public int AddRange(IEnumerable<LinkedClass> entries)
    {
        // Cloning happens before the lock is taken, so enumerating the caller's sequence does not
        // run under it. Each entry keeps its own ShowRecycled, unlike ReplaceAll and
        // PublishFetched.
        List<LinkedClass> sanitized = entries
            .Select(entry => CloneEntry(entry)!)
            .ToList();

        lock (_stateLock)
        {
            int added = AddEntriesCore(sanitized);
            _stateRevision++;
            return added;
        }
    }

    public void ReplaceAll(IEnumerable<LinkedClass> entries, bool showRecycled = false)
    {
        // Every replacement entry is rewritten to the target mode. ReplaceModeCore also clears
        // that mode's load markers, so the mode counts as unloaded until something marks it again.
        List<LinkedClass> replacement = entries
            .Select(entry => WithMode(entry, showRecycled))
            .ToList();
        lock (_stateLock)
        {
            ReplaceModeCore(replacement, showRecycled);
            _stateRevision++;
        }
    }

    public bool EnsureFetched(
        int parentId,
        int childId,
        Func<IReadOnlyList<LinkedClass>?> fetchFromBridge,
        bool showRecycled = false)
    {
        // Fast path that avoids the gate once the scope is already satisfied.
        if (!NeedsFetch(parentId, childId, showRecycled)) return true;

        (int, int, bool) key = GateKey(parentId, childId, showRecycled);
        // GateKey normalises the scope, so (0,7) and (-1,3) in the same mode share the global gate
        // (0,0,mode).
        SemaphoreSlim gate = _fetchGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        Stopwatch waitTimer = Stopwatch.StartNew();
        // Blocks the calling thread while another caller fetches the same scope; the state lock is
        // not held, so reads continue meanwhile.
        gate.Wait();
        waitTimer.Stop();
        string mode = showRecycled ? "recycled" : "normal";
        string scope = GetScope(parentId, childId);
        try
        {
            // This recheck stops a caller that waited on the gate from fetching again what the
            // previous holder just published.
            if (!NeedsFetch(parentId, childId, showRecycled))
            {
                // The wait is logged only when it lasted at least a millisecond.
                if (waitTimer.ElapsedMilliseconds > 0)
                {
                    _logger.LogInformation(
                        "LinkMetadata.Fetch.GateWait {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {waitMs} {outcome}",
                        "coldFetch",
                        "gateWait",
                        mode,
                        scope,
                        parentId,
                        childId,
                        waitTimer.ElapsedMilliseconds,
                        "alreadyComplete");
                }
                return true;
            }
            if (waitTimer.ElapsedMilliseconds > 0)
            {
                _logger.LogInformation(
                    "LinkMetadata.Fetch.GateWait {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {waitMs} {outcome}",
                    "coldFetch",
                    "gateWait",
                    mode,
                    scope,
                    parentId,
                    childId,
                    waitTimer.ElapsedMilliseconds,
                    "entered");
            }

            // The delegate runs outside the state lock. If it throws, the finally block still
            // releases the gate, and the scope stays unmarked.
            IReadOnlyList<LinkedClass>? fetched = fetchFromBridge();
            Stopwatch admitTimer = Stopwatch.StartNew();
            // A bridge failure is distinguished from a successful empty result
            // and leaves the scope unmarked.
            if (fetched is null)
            {
                admitTimer.Stop();
                _logger.LogWarning(
                    "LinkMetadata.Fetch.Admit {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {admitMs} {outcome} {entryCount} {complete}",
                    "coldFetch",
                    "admit",
                    mode,
                    scope,
                    parentId,
                    childId,
                    admitTimer.ElapsedMilliseconds,
                    "rejected",
                    0,
                    false);
                // Returning false without marking the scope means the next call for that scope
                // will try the fetch again.
                return false;
            }

            // An empty result still marks the scope as queried, so it is not fetched again. For
            // the global scope, it also empties that mode.
            PublishFetched(parentId, childId, fetched, showRecycled);
            admitTimer.Stop();
            _logger.LogInformation(
                "LinkMetadata.Fetch.Admit {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {admitMs} {outcome} {entryCount} {complete}",
                "coldFetch",
                "admit",
                mode,
                scope,
                parentId,
                childId,
                admitTimer.ElapsedMilliseconds,
                fetched.Count == 0 ? "empty" : "complete",
                fetched.Count,
                true);

            return true;
        }
        finally
        {
            // Releasing in finally keeps a failed or throwing fetch from blocking later callers on
            // this scope.
            gate.Release();
        }
    }

    /// <summary>
    /// Publishes a bridge response for the given scope. A global scope replaces
    /// the mode's entries; otherwise the entries are added. The scope is then
    /// marked as queried.
    /// </summary>
    internal int PublishFetched(
        int parentId,
        int childId,
        IReadOnlyList<LinkedClass> entries,
        bool showRecycled)
    {
        ArgumentNullException.ThrowIfNull(entries);
        List<LinkedClass> sanitized = entries
            .Select(entry => WithMode(entry, showRecycled))
            .ToList();

        lock (_stateLock)
        {
            // In the global branch, ReplaceModeCore first drops every parent and pair marker for
            // the mode. MarkQueriedCore then adds only the global marker, which by itself
            // satisfies NeedsFetch for the whole mode.
            int added = parentId <= 0
                ? ReplaceModeCore(sanitized, showRecycled)
                : AddEntriesCore(sanitized);
            MarkQueriedCore(parentId, childId, showRecycled);
            _stateRevision++;
            return added;
        }
    }

    /// <summary>
    /// Produces the scope label used only in the log messages.
    /// </summary>
    private static string GetScope(int parentId, int childId)
    {
        if (parentId <= 0)
        {
            return "global";
        }
        return childId > 0 ? "pair" : "parent";
    }

    private int AddEntriesCore(IEnumerable<LinkedClass> entries)
    {
        int added = 0;
        // Only modes that actually received a new entry have their cached snapshot dropped, so a
        // batch made up entirely of duplicates leaves snapshots intact.
        var changedModes = new HashSet<bool>();
        foreach (LinkedClass entry in entries)
        {
            // LinkId is part of the key, so two links between the same parent and child with
            // different LinkIds are both kept.
            if (!_entryKeys.Add((
                entry.ParentId,
                entry.ChildId,
                entry.LinkId,
                entry.ShowRecycled))) continue;

            _entries.Add(entry);
            changedModes.Add(entry.ShowRecycled);
            added++;
        }

        foreach (bool mode in changedModes)
            _snapshots.Remove(mode);

        return added;
    }

    private int ReplaceModeCore(IEnumerable<LinkedClass> entries, bool showRecycled)
    {
        // Clears the entries, keys, load markers and cached snapshot of one mode only, leaving the
        // other mode untouched, before adding the replacement.
        _entries.RemoveAll(entry => entry.ShowRecycled == showRecycled);
        _entryKeys.RemoveWhere(key => key.Item4 == showRecycled);
        _loadedGlobalModes.Remove(showRecycled);
        _loadedParents.RemoveWhere(key => key.Item2 == showRecycled);
        _queriedPairs.RemoveWhere(key => key.Item3 == showRecycled);
        _snapshots.Remove(showRecycled);
        return AddEntriesCore(entries);
    }

    private void MarkQueriedCore(int parentId, int childId, bool showRecycled)
    {
        // The scope is chosen the same way as in GateKey and GetScope: parentId 0 or less marks
        // the whole mode, and childId is then ignored.
        if (parentId <= 0)
        {
            _loadedGlobalModes.Add(showRecycled);
            return;
        }
        if (childId <= 0)
        {
            _loadedParents.Add((parentId, showRecycled));
            return;
        }
        _queriedPairs.Add((parentId, childId, showRecycled));
    }

    private LinkedClass? FindCore(int parentId, int childId, bool showRecycled)
    {
        LinkedClass? link = FindDirectionalCore(parentId, childId, showRecycled);
        if (link is not null) return link;

        // The reverse direction is the fallback after the exact direction has been tried.
        foreach (LinkedClass entry in _entries)
        {
            if (entry.ShowRecycled == showRecycled &&
                entry.ParentId == childId && entry.ChildId == parentId)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// A linear scan that returns the first match in insertion order.
    /// </summary>
    private LinkedClass? FindDirectionalCore(int parentId, int childId, bool showRecycled)
    {
        foreach (LinkedClass entry in _entries)
        {
            if (entry.ShowRecycled == showRecycled &&
                entry.ParentId == parentId && entry.ChildId == childId)
            {
                return entry;
            }
        }

        return null;
    }

    private static (int, int, bool) GateKey(
        int parentId,
        int childId,
        bool showRecycled) =>
        parentId <= 0 ? (0, 0, showRecycled) :
        childId <= 0 ? (parentId, 0, showRecycled) :
        (parentId, childId, showRecycled);

    /// <summary>
    /// Builds a new entry forced to the given mode, whereas CloneEntry keeps the entry's own mode.
    /// </summary>
    private static LinkedClass WithMode(LinkedClass entry, bool showRecycled) => new()
    {
        LinkId = entry.LinkId,
        ParentId = entry.ParentId,
        ChildId = entry.ChildId,
        LinkView = entry.LinkView,
        ShowRecycled = showRecycled
    };

    private static LinkedClass? CloneEntry(LinkedClass? entry) => entry is null ? null : new LinkedClass
    {
        LinkId = entry.LinkId,
        ParentId = entry.ParentId,
        ChildId = entry.ChildId,
        LinkView = entry.LinkView,
        ShowRecycled = entry.ShowRecycled
    };

    private readonly object _stateLock = new();
    /// <summary>
    /// Incremented by every public or internal mutation and replaced wholesale by RestoreSnapshot.
    /// </summary>
    private long _stateRevision;
    private readonly List<LinkedClass> _entries = [];
    /// <summary>
    /// Mirrors _entries so duplicate checks in AddEntriesCore need no scan of the list.
    /// </summary>
    private readonly HashSet<(int parentId, int childId, int linkId, bool showRecycled)> _entryKeys = [];
    private readonly HashSet<(int parentId, bool showRecycled)> _loadedParents = [];
    private readonly HashSet<(int parentId, int childId, bool showRecycled)> _queriedPairs = [];
    private readonly HashSet<bool> _loadedGlobalModes = [];
    /// <summary>
    /// Per-mode lists cached by Snapshot.
    /// </summary>
    private readonly Dictionary<bool, List<LinkedClass>> _snapshots = [];
    private readonly ILogger _logger;
    /// <summary>
    /// Semaphores are keyed by normalised scope and are separate from _stateLock, so a slow fetch
    /// blocks only callers of the same scope.
    /// </summary>
    private readonly ConcurrentDictionary<(int, int, bool), SemaphoreSlim> _fetchGates = new();
}
