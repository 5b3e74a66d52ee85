/*
 * Request and response types for reconciling the vector data of one source class. Each object
 * sends its chunk hashes in order, along with a flag for deleting orphans. The response returns
 * one row per chunk with its index, hash, vector-data object id and whether it was created, then
 * the ids of deleted vector-data objects and an optional error message.
 */
namespace PririDex.Common.Requests;

public class VectorDataEnsureRequest : SeltavanApiRequest
{
    public int SourceClassId { get; set; }

    public bool DeleteOrphans { get; set; }

    public List<VectorDataObjectChunks> Objects { get; set; } = [];
}

public class VectorDataObjectChunks
{
    public int SourceObjectId { get; set; }

    public List<string> ChunkHashesOrdered { get; set; } = [];
}

public class VectorDataEnsureResponse
{
    public List<VectorDataEnsureRow> Rows { get; set; } = [];

    public List<int> DeletedVectorDataObjectIds { get; set; } = [];

    public string? ErrorMessage { get; set; }
}

public class VectorDataEnsureRow
{
    public int SourceObjectId { get; set; }
    public int ChunkIndex { get; set; }
    public string ChunkHash { get; set; } = null!;
    public int VectorDataObjectId { get; set; }
    public bool Created { get; set; }
}
