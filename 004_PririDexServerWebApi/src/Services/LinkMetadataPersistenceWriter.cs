/*
 * Serializes link-metadata snapshots and tombstones onto one background loop that writes them to
 * the store under increasing revision numbers. Callers first activate a generation and then
 * enqueue snapshots. Only the newest pending snapshot is kept, while tombstones queue as barriers
 * that start a new epoch and are written before any pending snapshot. Acceptance state (epoch,
 * generation, persisted state revision, pending snapshot, model token) is shared under one lock
 * between callers and the loop. Each write takes the next revision above a floor read from the
 * store, and a rejected write rereads that floor and retries once.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PririDex.Server.WebApi.Services;

internal sealed class LinkMetadataPersistenceWriter : IAsyncDisposable
{
   private readonly LinkMetadataStore _store;
   private readonly ILogger _logger;
   private readonly Task _writerTask;
   /// <summary>
   /// Random per-instance token stamped into every model tag and envelope this writer produces.
   /// </summary>
   private readonly string _ownerToken = Guid.NewGuid().ToString("N");
   /// <summary>
   /// Holds at most one snapshot; a newer one replaces it, so intermediate snapshots may never be
   /// written.
   /// </summary>
   private LinkMetadataWriteRequest? _pendingSnapshot;
   private bool _stopping;
   private LinkMetadataGenerationTag? _acceptedGeneration;
   /// <summary>
   /// -1 means nothing accepted yet, so any epoch of zero or more counts as newer; the state
   /// revision likewise resets to -1 so any revision passes in a new epoch.
   /// </summary>
   private long _acceptedEpoch = -1;
   private long _acceptedStateRevision = -1;
   /// <summary>
   /// Last revision handed out; Interlocked.Increment yields the next, so a store whose highest
   /// revision is 41 gets 42 on the first write.
   /// </summary>
   private long _nextRevision;
   private bool _revisionFloorKnown;
   /// <summary>
   /// Model token last written in the current epoch; while it matches the request's token,
   /// TryPersist skips rewriting the model.
   /// </summary>
   private string? _persistedModelToken;
   private readonly object _queueLock = new();
   /// <summary>
   /// Counts wakeups: one per enqueue and one at disposal, so the loop makes one pass per signal.
   /// </summary>
   private readonly SemaphoreSlim _signal = new(0);
   private readonly Queue<LinkMetadataWriteRequest> _barriers = new();
   internal LinkMetadataPersistenceWriter(LinkMetadataStore store, ILogger? logger = null)
   {
      _store = store;
      _logger = logger ?? NullLogger.Instance;
      // On failure the floor is retried before the first write instead of trusting the value read
      // here.
      _revisionFloorKnown = _store.TryReadHighestRevision(out _nextRevision);
      if (!_revisionFloorKnown)
         _logger.LogWarning("LinkMetadata.Persistence.Read {operation} {outcome} {errorCategory}", "durableRead", "unavailable", "localStore");
      _writerTask = Task.Run(WriteAsync);
   }
   /// <summary>
   /// Accepts a strictly newer epoch, resetting acceptance state and dropping any pending snapshot,
   /// or the already accepted tag again with no change. Rejects older epochs, a non-equal tag at
   /// the current epoch, and any call once disposal began.
   /// </summary>
   internal bool ActivateGeneration(LinkMetadataGenerationTag generation)
   {
      ArgumentNullException.ThrowIfNull(generation);
      lock (_queueLock)
      {
         if (_stopping || generation.Epoch < _acceptedEpoch || (generation.Epoch == _acceptedEpoch && _acceptedGeneration != generation))
            return false;
         if (generation.Epoch > _acceptedEpoch)
         {
            _acceptedEpoch = generation.Epoch;
            _acceptedGeneration = generation;
            _acceptedStateRevision = -1;
            _pendingSnapshot = null;
            _persistedModelToken = null;
         }
         return true;
      }
   }
   /// <summary>
   /// Requires the generation to be the accepted one and the snapshot's state revision above the
   /// last persisted one. It still signals and returns true when an older snapshot loses to the
   /// pending one: pending revision 7 plus enqueued 5 in the same epoch keeps 7.
   /// </summary>
   internal bool EnqueueSnapshot(LinkMetadataCacheSnapshot snapshot, LinkMetadataGenerationTag generation, LinkMetadataModelPayload modelPayload)
   {
      ArgumentNullException.ThrowIfNull(snapshot);
      ArgumentNullException.ThrowIfNull(generation);
      ArgumentNullException.ThrowIfNull(modelPayload);
      lock (_queueLock)
      {
         if (_stopping || generation.Epoch != _acceptedEpoch || _acceptedGeneration != generation || snapshot.StateRevision <= _acceptedStateRevision)
            return false;
         if (_pendingSnapshot is null || IsNewer(snapshot, generation, _pendingSnapshot))
            _pendingSnapshot = LinkMetadataWriteRequest.CreateSnapshot(snapshot.Copy(), generation, modelPayload);
         _signal.Release();
         return true;
      }
   }
   /// <summary>
   /// Needs an epoch strictly above the accepted one and takes over acceptance like
   /// ActivateGeneration. Rejection comes back as a faulted task rather than a throw; otherwise the
   /// task ends when the tombstone is written or fails.
   /// </summary>
   internal Task EnqueueTombstoneAsync(LinkMetadataGenerationTag generation)
   {
      ArgumentNullException.ThrowIfNull(generation);
      var request = LinkMetadataWriteRequest.CreateTombstone(generation);
      lock (_queueLock)
      {
         if (_stopping || generation.Epoch <= _acceptedEpoch)
         {
            request.Completion!.TrySetException(new InvalidOperationException("The tombstone epoch is not newer."));
            return request.Completion.Task;
         }
         _acceptedEpoch = generation.Epoch;
         _acceptedGeneration = generation;
         _acceptedStateRevision = -1;
         _pendingSnapshot = null;
         _persistedModelToken = null;
         _barriers.Enqueue(request);
         _signal.Release();
      }
      return request.Completion!.Task;
   }

   /// <summary>
   /// Barriers are taken before the pending snapshot; a wake can find nothing because an earlier
   /// pass already took the snapshot. The loop exits only when stopping and nothing was taken, and
   /// writes run outside the lock so enqueuers are not blocked by store I/O.
   /// </summary>
   private async Task WriteAsync()
   {
      while (true)
      {
         await _signal.WaitAsync().ConfigureAwait(false);
         LinkMetadataWriteRequest? request;
         lock (_queueLock)
         {
            if (_barriers.Count > 0)
               request = _barriers.Dequeue();
            else
            {
               request = _pendingSnapshot;
               _pendingSnapshot = null;
            }
            if (request is null && _stopping)
               break;
         }
         if (request is not null)
            WriteOne(request);
      }
   }

   private void WriteOne(LinkMetadataWriteRequest request)
   {
      var stopwatch = Stopwatch.StartNew();
      try
      {
         lock (_queueLock)
         {
            // A tombstone or newer activation since enqueueing, or an already persisted revision,
            // makes this snapshot stale, so it is dropped as superseded.
            if (request.Snapshot is not null &&
                (request.Generation.Epoch != _acceptedEpoch ||
                 _acceptedGeneration != request.Generation ||
                 request.Snapshot.StateRevision <= _acceptedStateRevision))
            {
               request.Completion?.TrySetResult();
               _logger.LogInformation("LinkMetadata.Persistence.Write {operation} {epoch} {outcome}", "snapshot", request.Generation.Epoch, "superseded");
               return;
            }
         }
         if (!_revisionFloorKnown)
            TryRefreshRevisionFloor();
         long revision = Interlocked.Increment(ref _nextRevision);
         if (!TryPersist(request, revision, out string? rejectionMessage))
         {
            // Without the lease, or after disposal, a retry cannot succeed, so the write fails at
            // once.
            if (!_store.CanPersist)
               throw new IOException(rejectionMessage);
            _logger.LogWarning("LinkMetadata.Persistence.Write {operation} {epoch} {revision} {outcome} {errorCategory}", request.Snapshot is null ? "tombstone" : "snapshot", request.Generation.Epoch, revision, "revisionRejected", "localStore");
            _revisionFloorKnown = false;
            // The rejection may mean the store holds a higher revision; the floor is reread and
            // the write retried once with a fresh revision.
            if (!TryRefreshRevisionFloor())
               throw new IOException(rejectionMessage);
            revision = Interlocked.Increment(ref _nextRevision);
            if (!TryPersist(request, revision, out rejectionMessage))
            {
               _revisionFloorKnown = false;
               throw new IOException(rejectionMessage);
            }
         }
         _revisionFloorKnown = true;
         if (request.Snapshot is { } persistedSnapshot)
            lock (_queueLock)
            {
               // Records progress only if no tombstone moved the epoch meanwhile, so that
               // tombstone's reset to -1 survives.
               if (request.Generation.Epoch == _acceptedEpoch)
               {
                  _acceptedStateRevision = persistedSnapshot.StateRevision;
                  _persistedModelToken = request.Generation.ModelToken;
               }
            }
         request.Completion?.TrySetResult();
         _logger.LogInformation("LinkMetadata.Persistence.Write {operation} {epoch} {revision} {durationMs} {outcome}", request.Snapshot is null ? "tombstone" : "snapshot", request.Generation.Epoch, revision, stopwatch.ElapsedMilliseconds, "persisted");
      }
      catch (Exception exception)
      {
         // Only tombstones carry a completion; failures are logged and the loop continues with the
         // next request.
         request.Completion?.TrySetException(exception);
         _logger.LogWarning("LinkMetadata.Persistence.Write {operation} {epoch} {durationMs} {outcome} {errorType} {errorCategory}", request.Snapshot is null ? "tombstone" : "snapshot", request.Generation.Epoch, stopwatch.ElapsedMilliseconds, "failed", exception.GetType().Name, "localStore");
      }
   }
   /// <summary>
   /// Takes the maximum so revisions never go backwards: with _nextRevision 50 and a stored 45 it
   /// stays 50 and the next write uses 51.
   /// </summary>
   private bool TryRefreshRevisionFloor()
   {
      if (!_store.TryReadHighestRevision(out long durable))
      {
         _logger.LogWarning("LinkMetadata.Persistence.Read {operation} {outcome} {errorCategory}", "durableRevisionFloor", "unavailable", "localStore");
         return false;
      }
      _nextRevision = Math.Max(_nextRevision, durable);
      _revisionFloorKnown = true;
      _logger.LogInformation("LinkMetadata.Persistence.Read {operation} {revision} {outcome}", "durableRevisionFloor", _nextRevision, "recovered");
      return true;
   }
   /// <summary>
   /// All writes of one request share the revision: a tombstone writes an invalidation tag, a
   /// snapshot writes the model only when its token differs, then either writes an envelope. The
   /// message names the refused step.
   /// </summary>
   private bool TryPersist(LinkMetadataWriteRequest request, long revision, out string? rejectionMessage)
   {
      var tag = new LinkMetadataModelTag(1, revision, _ownerToken, request.Generation, request.Snapshot is null);
      if (request.Snapshot is null)
      {
         string tombstone = JsonSerializer.Serialize(tag);
         if (!_store.TryWriteModelInvalidation(tombstone, revision))
         {
            rejectionMessage = "Link metadata invalidation was not admitted.";
            return false;
         }
      }
      else if (_persistedModelToken != request.Generation.ModelToken)
      {
         string model = JsonSerializer.Serialize(tag);
         if (!_store.TryWriteModel(request.ModelPayload!.ModelKey, request.ModelPayload.ModelJson, model, revision))
         {
            rejectionMessage = "Link metadata model write was not admitted.";
            return false;
         }
      }
      // A tombstone's envelope comes from an empty snapshot flagged true.
      var envelope = request.Snapshot is null
         ? EmptySnapshot().CreateEnvelope(request.Generation, revision, _ownerToken, true)
         : request.Snapshot.CreateEnvelope(request.Generation, revision, _ownerToken, false);
      string json = JsonSerializer.Serialize(envelope.Copy());
      rejectionMessage = "Link metadata envelope write was not admitted.";
      return _store.TryWriteEnvelope(json, revision);
   }
   /// <summary>
   /// Newer means a higher epoch, or the same epoch with a higher state revision; the
   /// null-forgiving access holds because pending requests are always snapshots.
   /// </summary>
   private static bool IsNewer(LinkMetadataCacheSnapshot snapshot, LinkMetadataGenerationTag generation, LinkMetadataWriteRequest pending)
      => generation.Epoch > pending.Generation.Epoch ||
         (generation.Epoch == pending.Generation.Epoch && snapshot.StateRevision > pending.Snapshot!.StateRevision);
   private static LinkMetadataCacheSnapshot EmptySnapshot()
      => new(0, [], [], [], []);
   /// <summary>
   /// A null Snapshot marks a tombstone, and only tombstones get a completion source; asynchronous
   /// continuations keep awaiting code off the writer loop.
   /// </summary>
   private sealed class LinkMetadataWriteRequest
   {
      private LinkMetadataWriteRequest(LinkMetadataCacheSnapshot? snapshot, LinkMetadataGenerationTag generation, LinkMetadataModelPayload? modelPayload, TaskCompletionSource? completion)
      {
         Snapshot = snapshot;
         Generation = generation;
         ModelPayload = modelPayload;
         Completion = completion;
      }
      internal LinkMetadataCacheSnapshot? Snapshot { get; }
      internal LinkMetadataGenerationTag Generation { get; }
      internal LinkMetadataModelPayload? ModelPayload { get; }
      internal TaskCompletionSource? Completion { get; }
      internal static LinkMetadataWriteRequest CreateSnapshot(LinkMetadataCacheSnapshot snapshot, LinkMetadataGenerationTag generation, LinkMetadataModelPayload modelPayload)
         => new(snapshot, generation, modelPayload, null);

      internal static LinkMetadataWriteRequest CreateTombstone(LinkMetadataGenerationTag generation)
         => new(null, generation, null, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
   }
   /// <summary>
   /// Setting the flag under the lock stops new work being accepted; the loop is awaited before the
   /// store's lease and the semaphore are disposed.
   /// </summary>
   public async ValueTask DisposeAsync()
   {
      lock (_queueLock)
      {
         _stopping = true;
         _signal.Release();
      }
      await _writerTask.ConfigureAwait(false);
      _store.Dispose();
      _signal.Dispose();
   }
}
