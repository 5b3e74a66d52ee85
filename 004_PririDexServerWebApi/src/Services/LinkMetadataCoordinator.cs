/*
 * Keeps one published link-metadata capture (a class model, its link cache and a generation tag)
 * valid against an identity read on demand. When the identity no longer matches, or a forced
 * refresh is asked for, the capture is rebuilt on a background task. Callers block in GetCapture,
 * Refresh or EnsureScope. All shared fields change under _gate, and the _epoch counter lets
 * superseded builds and fetches notice that they are stale and drop their results. Builds may
 * reuse a persisted model and cache snapshot when hashes and generation agree, and they hand
 * generations, tombstones and snapshots to the writer. Dispose stops new work, bumps the epoch,
 * drains the recorded refresh tasks and then disposes the writer.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PririDex.Common.Database;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services;

internal sealed class LinkMetadataCoordinator : IDisposable
{
    /// <summary>
    /// Used both to write the model JSON and to read it back; changing these options changes the
    /// JSON and its SHA-256, so previously persisted models would stop counting as reusable.
    /// </summary>
    private static readonly JsonSerializerOptions ModelJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly Func<LinkMetadataIdentity> _readIdentity;
    private readonly Func<ClassManager, bool, LinkMetadataModelCandidate> _buildCandidate;
    private readonly LinkMetadataStore _store;
    private readonly LinkMetadataPersistenceWriter _writer;
    private readonly string _modelKey;
    private readonly ILogger _logger;
    /// <summary>
    /// _gate guards every mutable field below; _disposeGate only serializes Dispose, so a second
    /// caller waits for the first to finish draining and then returns.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _disposeGate = new();
    /// <summary>
    /// Lets only one build run the hydrate-and-build step at a time, even while a newer refresh has
    /// superseded an older one that is still running.
    /// </summary>
    private readonly SemaphoreSlim _modelBuildGate = new(1, 1);
    private LinkMetadataCapture? _current;
    private LinkMetadataModelPayload? _currentPayload;
    /// <summary>
    /// Refresh task that readers join instead of starting another; _refreshEpoch is the reservation
    /// of the task last stored here, so only that task clears it in its finally.
    /// </summary>
    private Task<LinkMetadataCapture>? _refresh;
    private long _refreshEpoch;
    /// <summary>
    /// Bumped when a refresh starts, when a build publishes, when reading the identity fails and on
    /// dispose; a build gives up once this no longer equals its reservation.
    /// </summary>
    private long _epoch;
    private bool _disposed;
    /// <summary>
    /// Stays true from a forced refresh until some build publishes, so a non-forced refresh that
    /// supersedes the forced one still skips the persisted model.
    /// </summary>
    private bool _forceRebuildPending;
    /// <summary>
    /// Refresh tasks kept so Dispose can wait for them; completed ones are pruned each time a
    /// refresh starts.
    /// </summary>
    private readonly List<Task> _operations = [];

    internal LinkMetadataCoordinator(
        Func<LinkMetadataIdentity> readIdentity,
        Func<ClassManager, bool, LinkMetadataModelCandidate> buildCandidate,
        LinkMetadataStore store,
        string modelKey,
        ILogger logger)
    {
        _readIdentity = readIdentity;
        _buildCandidate = buildCandidate;
        _store = store;
        _modelKey = modelKey;
        _logger = logger;
        _writer = new LinkMetadataPersistenceWriter(store, logger);
    }

    /// <summary>
    /// Returns _current when its generation still matches the freshly read identity; otherwise
    /// joins or starts a refresh, waits and re-checks, for at most three rounds. The task's result
    /// is ignored because a superseded build returns null, so each round re-reads _current.
    /// </summary>
    internal LinkMetadataCapture GetCapture()
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Task<LinkMetadataCapture> refresh;
            lock (_gate)
            {
                ThrowIfDisposed();
                var identity = ReadIdentityLocked();
                if (_current is not null && Matches(identity, _current.Generation))
                {
                    return _current;
                }
                // A running refresh is joined even if it was started for another identity; the
                // next round re-checks the match.
                refresh = _refresh ?? StartRefreshLocked(identity, false);
            }
            // Blocks the caller; a build failure surfaces here as the deployment-changed or the
            // retryable exception.
            refresh.GetAwaiter().GetResult();
        }

        throw RetryableFailure();
    }

    internal LinkMetadataCapture Refresh(bool force)
    {
        if (!force)
        {
            return GetCapture();
        }
        // A forced refresh always starts a new build, abandoning any running one through the epoch
        // bump, then returns via GetCapture, which may start yet another build if the identity
        // moved meanwhile.
        Task<LinkMetadataCapture> refresh;
        lock (_gate)
        {
            ThrowIfDisposed();
            // A null identity makes the build adopt whatever identity it reads later instead of
            // comparing against one read here.
            refresh = StartRefreshLocked(null, true);
        }
        refresh.GetAwaiter().GetResult();
        return GetCapture();
    }

    /// <summary>
    /// Makes sure the current capture's cache holds links for one (parentId, childId, showRecycled)
    /// scope. The per-scope gate makes concurrent callers for the same scope wait, and the
    /// NeedsFetch check after the wait sees a fetch another waiter already published. Returns the
    /// capture the links went into.
    /// </summary>
    internal LinkMetadataCapture EnsureScope(
        int parentId,
        int childId,
        bool showRecycled,
        Func<LinkMetadataCapture, IReadOnlyList<LinkedClass>> fetch)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var capture = GetCapture();
            var gate = capture.GetScopeGate(parentId, childId, showRecycled);
            var wait = System.Diagnostics.Stopwatch.StartNew();
            gate.Wait();
            try
            {
                _logger.LogInformation(
                    "LinkMetadata.Fetch.GateWait {parentClassId} {childClassId} {mode} {waitMs}",
                    parentId,
                    childId,
                    showRecycled ? "recycled" : "normal",
                    wait.ElapsedMilliseconds);

                lock (_gate)
                {
                    ThrowIfDisposed();
                    if (!IsCurrentLocked(capture))
                    {
                        // This continue leaves the try, so the finally releases the scope gate
                        // before the next attempt takes a fresh capture.
                        continue;
                    }
                    if (!capture.Cache.NeedsFetch(parentId, childId, showRecycled))
                    {
                        return capture;
                    }
                }

                IReadOnlyList<LinkedClass>? links;
                try
                {
                    // Runs outside _gate so a slow fetch does not block other readers; a new
                    // generation may be published meanwhile, which is checked again before
                    // publishing.
                    links = fetch(capture);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(
                        "LinkMetadata.Fetch {parentClassId} {childClassId} {errorType} {outcome}",
                        parentId,
                        childId,
                        exception.GetType().Name,
                        "failed");
                    // Deployment changes pass through unchanged; every other fetch failure becomes
                    // the retryable exception.
                    if (exception is LinkMetadataDeploymentChangedException)
                    {
                        throw;
                    }
                    throw RetryableFailure();
                }

                if (links is null)
                {
                    throw RetryableFailure();
                }

                LinkMetadataCacheSnapshot snapshot;
                LinkMetadataModelPayload? modelPayload;
                lock (_gate)
                {
                    ThrowIfDisposed();
                    if (!IsCurrentLocked(capture))
                    {
                        // A newer generation replaced this capture while fetching, so the fetched
                        // links are dropped and the loop retries.
                        continue;
                    }
                    capture.Cache.PublishFetched(parentId, childId, links, showRecycled);
                    // Snapshot and payload are taken under the same lock as the publish, so the
                    // writer receives a matching pair; the enqueue itself runs outside the lock.
                    snapshot = capture.Cache.CaptureSnapshot();
                    modelPayload = _currentPayload;
                }
                _writer.EnqueueSnapshot(snapshot, capture.Generation, modelPayload);
                return capture;
            }
            finally
            {
                gate.Release();
            }
        }

        throw RetryableFailure();
    }

    /// <summary>
    /// Caller must hold _gate. Reserves the next epoch, for example _epoch 4 gives reservation 5,
    /// clears the capture so readers wait, and gives the writer a placeholder generation for that
    /// epoch; a successful build later publishes under epoch 6.
    /// </summary>
    private Task<LinkMetadataCapture> StartRefreshLocked(LinkMetadataIdentity? identity, bool force)
    {
        var epochHead = _epoch + 1;
        _epoch = epochHead;
        var reservation = epochHead;
        _current = null;
        _currentPayload = null;
        Task barrier;
        var pending = PendingGeneration(reservation);
        if (force)
        {
            _forceRebuildPending = true;
            // When forced, the build first awaits the writer's tombstone task before it starts.
            barrier = _writer.EnqueueTombstoneAsync(pending);
        }
        else
        {
            _writer.ActivateGeneration(pending);
            barrier = Task.CompletedTask;
        }
        _refreshEpoch = reservation;
        // Uses the pending flag rather than force, so a forced rebuild is not lost when a plain
        // refresh replaces it.
        var rebuildFromDatabase = _forceRebuildPending;
        _refresh = Task.Run(() => BuildAndPublishAsync(reservation, identity, rebuildFromDatabase, barrier));
        _operations.RemoveAll(static operation => operation.IsCompleted);
        _operations.Add(_refresh);
        return _refresh;
    }

    /// <summary>
    /// Waits for the barrier and the build gate, then, under _gate, checks that it still owns its
    /// reservation and that the identity is unchanged, returning null when superseded. Outside the
    /// lock it hydrates persisted state, builds the candidate and hashes its JSON; a second check
    /// under the lock precedes publishing.
    /// </summary>
    private async Task<LinkMetadataCapture?> BuildAndPublishAsync(
        long reservation,
        LinkMetadataIdentity? identity,
        bool force,
        Task barrier)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var ownsBuildGate = false;
        try
        {
            await barrier.ConfigureAwait(false);
            await _modelBuildGate.WaitAsync().ConfigureAwait(false);
            ownsBuildGate = true;
            lock (_gate)
            {
                if (_disposed || _epoch != reservation)
                {
                    return null;
                }
                var latest = ReadIdentityLocked();
                // A refresh started for a specific identity is abandoned if that identity changed;
                // with a null identity the latest one is adopted.
                if (identity is not null && !identity.Matches(latest))
                {
                    return null;
                }
                identity = latest;
            }

            // A forced build passes no model to the candidate builder and has no tag, so it never
            // reuses a token or snapshot.
            var hydrated = force ? new HydratedState(null, null, null) : ReadHydratedState(identity!);
            var candidate = _buildCandidate(hydrated.Model, force);
            ArgumentNullException.ThrowIfNull(candidate, nameof(candidate));
            ArgumentNullException.ThrowIfNull(candidate.ClassManager);
            ArgumentNullException.ThrowIfNull(candidate.PublishResources);
            var modelJson = JsonSerializer.Serialize(candidate.ClassManager, ModelJsonOptions);
            var modelContentSha256 = HashModel(modelJson);
            // The old token and cache snapshot are reused only when the new model's JSON hashes to
            // the persisted tag's hash, with the hex compared case-insensitively; otherwise a new
            // token is minted and the cache starts empty.
            var modelIsReusable = hydrated.ModelTag is not null
                && string.Equals(
                    hydrated.ModelTag.Generation.ModelContentSha256,
                    modelContentSha256,
                    StringComparison.OrdinalIgnoreCase);
            var modelToken = modelIsReusable
                ? hydrated.ModelTag!.Generation.ModelToken
                : Guid.NewGuid().ToString("N");
            var cache = new LinkedClassCache(_logger);
            if (modelIsReusable && hydrated.Snapshot is not null)
            {
                cache.RestoreSnapshot(hydrated.Snapshot);
            }
            var modelPayload = new LinkMetadataModelPayload(_modelKey, modelJson);

            LinkMetadataCapture capture;
            LinkMetadataCacheSnapshot snapshot;
            lock (_gate)
            {
                if (_disposed || _epoch != reservation)
                {
                    return null;
                }
                if (!identity!.Matches(ReadIdentityLocked()))
                {
                    return null;
                }
                var candidateIdentity = identity;
                // Publishing takes a fresh epoch, distinct from the reservation used for the
                // writer's placeholder generation.
                var epochHead = _epoch + 1;
                _epoch = epochHead;
                var generation = candidateIdentity.CreateGeneration(
                    epochHead,
                    modelToken,
                    modelContentSha256);
                // If the writer refuses the generation, nothing is published and the catch below
                // reports a retryable failure.
                if (!_writer.ActivateGeneration(generation))
                {
                    throw RetryableFailure();
                }
                // Resources are published only after the writer accepted the generation and before
                // the capture becomes visible.
                candidate.PublishResources();
                capture = new LinkMetadataCapture(
                    candidate.ClassManager,
                    cache,
                    generation);
                _currentPayload = modelPayload;
                _current = capture;
                // The pending force is cleared only on a successful publish.
                _forceRebuildPending = false;
                snapshot = cache.CaptureSnapshot();
            }
            _writer.EnqueueSnapshot(snapshot, capture.Generation, modelPayload);
            _logger.LogInformation(
                "LinkMetadata.Generation.Publish {epoch} {durationMs} {entryCount} {hydrated} {outcome}",
                capture.Generation.Epoch,
                watch.ElapsedMilliseconds,
                cache.Count,
                modelIsReusable && hydrated.Snapshot is not null,
                "published");
            return capture;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                "LinkMetadata.Generation.Refresh {epoch} {durationMs} {errorType} {outcome}",
                reservation,
                watch.ElapsedMilliseconds,
                exception.GetType().Name,
                "failed");
            if (exception is LinkMetadataDeploymentChangedException)
            {
                throw;
            }
            // The null returns above are not failures; only thrown exceptions are logged, and all
            // except deployment changes become retryable.
            throw RetryableFailure();
        }
        finally
        {
            // The build gate is released only if it was acquired, since the barrier await or the
            // gate wait may have thrown first.
            if (ownsBuildGate)
            {
                _modelBuildGate.Release();
            }
            lock (_gate)
            {
                // Only the task still stored as _refresh clears it, so a superseded build does not
                // erase a newer refresh handle.
                if (_refreshEpoch == reservation)
                {
                    _refresh = null;
                }
            }
        }
    }

    /// <summary>
    /// Accepts the persisted model only when the tag has format revision 1, a positive revision, a
    /// non-blank owner and token, a generation matching the identity, and a hash equal to the
    /// stored JSON's. The snapshot additionally needs a non-tombstoned envelope with the same
    /// generation and owner and a revision of at least the tag's. Snapshot errors drop only the
    /// snapshot; any other error yields empty state, so the build starts fresh.
    /// </summary>
    private HydratedState ReadHydratedState(LinkMetadataIdentity identity)
    {
        try
        {
            var rows = _store.ReadRows(_modelKey);
            if (string.IsNullOrEmpty(rows.ModelJson) || string.IsNullOrEmpty(rows.ModelTagJson))
            {
                return new(null, null, null);
            }
            var tag = JsonSerializer.Deserialize<LinkMetadataModelTag>(rows.ModelTagJson);
            if (tag is null
                || tag.Tombstone
                || tag.FormatRevision != 1
                || tag.Revision <= 0
                || string.IsNullOrWhiteSpace(tag.OwnerToken)
                || tag.Generation is null
                || string.IsNullOrWhiteSpace(tag.Generation.ModelToken)
                || !Matches(identity, tag.Generation)
                || !string.Equals(
                    HashModel(rows.ModelJson),
                    tag.Generation.ModelContentSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new(null, null, null);
            }

            var model = JsonSerializer.Deserialize<ClassManager>(rows.ModelJson, ModelJsonOptions);
            if (model is null)
            {
                return new(null, null, null);
            }

            LinkMetadataCacheSnapshot? snapshot = null;
            try
            {
                if (!string.IsNullOrEmpty(rows.EnvelopeJson))
                {
                    var envelope = JsonSerializer.Deserialize<LinkMetadataEnvelope>(rows.EnvelopeJson);
                    if (envelope is not null
                        && !envelope.Tombstone
                        && envelope.FormatRevision == 1
                        && envelope.Generation == tag.Generation
                        && envelope.OwnerToken == tag.OwnerToken
                        && envelope.Revision >= tag.Revision)
                    {
                        snapshot = ValidateSnapshot(envelope);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    "LinkMetadata.Hydrate {operation} {errorType} {outcome}",
                    "snapshot",
                    exception.GetType().Name,
                    "rejected");
            }
            return new(model, tag, snapshot);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                "LinkMetadata.Hydrate {operation} {errorType} {outcome}",
                "model",
                exception.GetType().Name,
                "rejected");
            return new(null, null, null);
        }
    }

    /// <summary>
    /// Throws FormatException, which the caller catches, when a list is null, an entry has a
    /// non-positive id or blank view, an (parent, child, link, recycled) key repeats, or a scope is
    /// null, non-positive or duplicated; any exception from ValidateQuerySqlPayload likewise
    /// rejects the snapshot.
    /// </summary>
    private static LinkMetadataCacheSnapshot ValidateSnapshot(LinkMetadataEnvelope envelope)
    {
        if (envelope.Entries is null
            || envelope.LoadedGlobalModes is null
            || envelope.LoadedParents is null
            || envelope.QueriedPairs is null)
        {
            throw new FormatException("Invalid persisted LinkView state.");
        }
        var seen = new HashSet<(int, int, int, bool)>();
        foreach (var entry in envelope.Entries)
        {
            if (entry is null
                || entry.ParentId <= 0
                || entry.ChildId <= 0
                || entry.LinkId <= 0
                || string.IsNullOrWhiteSpace(entry.LinkView)
                || !seen.Add((entry.ParentId, entry.ChildId, entry.LinkId, entry.ShowRecycled)))
            {
                throw new FormatException("Invalid persisted LinkView entry.");
            }
            Communication.Views.ValidateQuerySqlPayload(entry.LinkView);
        }
        if (envelope.LoadedGlobalModes.Distinct().Count() != envelope.LoadedGlobalModes.Length
            || envelope.LoadedParents.Any(scope => scope is null || scope.ParentId <= 0)
            || envelope.QueriedPairs.Any(scope =>
                scope is null || scope.ParentId <= 0 || scope.ChildId <= 0)
            || envelope.LoadedParents.Distinct().Count() != envelope.LoadedParents.Length
            || envelope.QueriedPairs.Distinct().Count() != envelope.QueriedPairs.Length)
        {
            throw new FormatException("Invalid persisted LinkView completeness.");
        }
        return new(
            envelope.Revision,
            envelope.Entries,
            envelope.LoadedGlobalModes,
            envelope.LoadedParents,
            envelope.QueriedPairs);
    }

    /// <summary>
    /// Requires the same capture object still installed and a matching identity; reading the
    /// identity can throw and clear state.
    /// </summary>
    private bool IsCurrentLocked(LinkMetadataCapture capture)
    {
        return ReferenceEquals(_current, capture)
            && Matches(ReadIdentityLocked(), capture.Generation);
    }

    /// <summary>
    /// On failure it drops the capture and refresh handle, bumps the epoch so running builds
    /// abandon, and gives the writer a placeholder generation before rethrowing.
    /// </summary>
    private LinkMetadataIdentity ReadIdentityLocked()
    {
        try
        {
            return _readIdentity();
        }
        catch (Exception exception)
        {
            _current = null;
            _currentPayload = null;
            _refresh = null;
            _writer.ActivateGeneration(PendingGeneration(++_epoch));
            _logger.LogWarning(
                "LinkMetadata.Identity {errorType} {outcome}",
                exception.GetType().Name,
                "unavailable");
            if (exception is LinkMetadataDeploymentChangedException)
            {
                throw;
            }
            throw RetryableFailure();
        }
    }

    /// <summary>
    /// Rebuilds the tag this identity would produce for the generation's epoch, token and hash and
    /// compares with ==, so every identity-derived field must agree.
    /// </summary>
    private static bool Matches(
        LinkMetadataIdentity identity,
        LinkMetadataGenerationTag generation)
    {
        return generation == identity.CreateGeneration(
            generation.Epoch,
            generation.ModelToken,
            generation.ModelContentSha256);
    }

    /// <summary>
    /// Each placeholder carries a new GUID string, so two placeholders with the same epoch still
    /// differ.
    /// </summary>
    private static LinkMetadataGenerationTag PendingGeneration(long epoch)
    {
        return new(1, epoch, "", "", "", "", "", 0, Guid.NewGuid().ToString("N"), "");
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 JSON; callers compare it case-insensitively.
    /// </summary>
    private static string HashModel(string modelJson)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(modelJson)));
    }

    private static LinkMetadataUnavailableException RetryableFailure()
    {
        return new LinkMetadataUnavailableException();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(LinkMetadataCoordinator));
        }
    }

    /// <summary>
    /// Marks disposed and bumps the epoch under _gate so builds return null at their next check. It
    /// waits for the tasks outside _gate, because each build takes _gate in its finally; failures
    /// are only logged. The writer and build gate are disposed after that.
    /// </summary>
    public void Dispose()
    {
        lock (_disposeGate)
        {
            Task[] operations;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _current = null;
                _currentPayload = null;
                _refresh = null;
                _epoch++;
                operations = _operations.ToArray();
            }

            try
            {
                Task.WhenAll(operations).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    "LinkMetadata.Dispose {errorType} {outcome}",
                    exception.GetType().Name,
                    "refreshDrained");
            }
            _writer.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _modelBuildGate.Dispose();
        }
    }

    /// <summary>
    /// All three null means nothing persisted is reusable.
    /// </summary>
    private sealed record HydratedState(
        ClassManager? Model,
        LinkMetadataModelTag? ModelTag,
        LinkMetadataCacheSnapshot? Snapshot);
}
