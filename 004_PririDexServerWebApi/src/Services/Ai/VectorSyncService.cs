/*
 * Positional records carry vector-sync data: a stored chunk, a candidate source object with its
 * modification date, and a candidate list plus count.
 */
namespace PririDex.Server.WebApi.Services.Ai;
public sealed record StoredVectorChunk(int SourceObjectId, int VectorDataObjectId, string ChunkHash, int ChunkIndex);
public sealed record VectorSourceCandidate(int ObjectId, DateTime ModificationDate);
public sealed record VectorSourceCandidateBatch(IReadOnlyList<VectorSourceCandidate> Items, int TotalCount);
