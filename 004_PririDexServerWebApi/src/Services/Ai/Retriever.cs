namespace PririDex.Server.WebApi.Services.Ai;

public sealed class Retriever
{
    private readonly IEmbedder _embedder;
    private readonly IKnowledgeBaseStore _store;

    public Retriever(IEmbedder embedder, IKnowledgeBaseStore store)
    {
        _embedder = embedder;
        _store = store;
    }

    /// Above this many chunks for one filter, loading everything would flood the
    /// context window — fall back to semantic ranking.
    private const int LoadAllCap = 150;

    public async Task<IReadOnlyList<RetrievedChunk>> RetrieveAsync(QueryFilter filter, string question, int k, CancellationToken ct = default)
    {
        // Without a specific filter, or with more than LoadAllCap matches, semantic search runs
        // with the same filter.
        if (filter.HasSpecificFilter)
        {
            // Structured filter → exact lookup. Similarity ranking defeats a filter
            // (it keeps only the k most textually similar chunks), so there is no
            // threshold: every matching chunk is the right answer.
            var loaded = await _store.GetByFilterAsync(filter, LoadAllCap + 1, ct);
            if (loaded.Count <= LoadAllCap) return loaded;
            // Too many matches — fall through to semantic search.
        }

        var qVec = await _embedder.EmbedAsync(question, ct);
        var hits = await _store.SearchAsync(filter, qVec, k, ct);

        // Reassemble: thread-chunks are expanded back into their full, ordered
        // threads; standalone chunks merge in by distance order. De-duplicates
        // threads that more than one hit belongs to.
        var ordered = new List<RetrievedChunk>();
        var standalone = new List<RetrievedChunk>();
        var seenThreads = new HashSet<string>();

        foreach (var hit in hits)
        {
            if (hit.ThreadId is { } threadId)
            {
                // Each thread is expanded at most once, in the position of its best-ranked hit.
                if (seenThreads.Add(threadId))
                    ordered.AddRange(await _store.GetThreadAsync(filter.Customer, threadId, ct));
            }
            else
            {
                standalone.Add(hit);
            }
        }

        // Standalone chunks always come after all expanded threads, keeping their distance order
        // among themselves.
        ordered.AddRange(standalone);
        return ordered;
    }
}
