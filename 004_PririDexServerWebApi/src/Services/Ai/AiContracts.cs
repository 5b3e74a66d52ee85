using PririDex.Common.Objects;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>A chat-completion model: system prompt, user prompt and optional earlier turns.</summary>
public interface IChatModel
{
    Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken ct = default);
    Task<string> CompleteAsync(string systemPrompt, string userPrompt, IReadOnlyList<ChatTurn>? history, CancellationToken ct = default);
}

/// <summary>Turns text into an embedding vector.</summary>
public interface IEmbedder
{
    Task<float[]> EmbedAsync(string text, CancellationToken ct = default);
}

/// <summary>Splits text into overlapping, hashed chunks.</summary>
public interface ITextChunker
{
    IReadOnlyList<TextChunk> Chunk(string text);
}

/// <summary>The document knowledge base: vocabulary, filtered reads, vector search and threads.</summary>
public interface IKnowledgeBaseStore
{
    Task<FilterVocabulary> GetFilterVocabularyAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RetrievedChunk>> GetByFilterAsync(QueryFilter filter, int limit, CancellationToken ct = default);
    Task<IReadOnlyList<RetrievedChunk>> SearchAsync(QueryFilter filter, float[] queryVector, int k, CancellationToken ct = default);
    Task<IReadOnlyList<RetrievedChunk>> GetThreadAsync(string? customerId, string threadId, CancellationToken ct = default);
}

/// <summary>Vector search over the objects of one class, within the user's rights.</summary>
public interface IClassContextRetriever
{
    Task<IReadOnlyList<RetrievedObject>> RetrieveAsync(string question, int classId, string userToken, int topK, double? maxDistance = null, CancellationToken cancellationToken = default);
    void EnsureSelectRight(int classId, string userToken);
    Task<VectorQueryDefinition> PrepareQueryAsync(string question, int classId, int topK, double? maxDistance = null, CancellationToken cancellationToken = default);
}

/// <summary>The query XML of a class vector search and the columns its view shows.</summary>
public sealed record VectorQueryDefinition(string QueryXml, IReadOnlyList<GridViewColumn> ViewSettings);

/// <summary>Builds the vector search query of a class for an embedded question.</summary>
public interface IVectorQueryXmlBuilder
{
    VectorQueryDefinition Build(int classId, float[] vector, int topK, double? maxDistance);
}

/// <summary>Answers a question from the documents or from one class's objects.</summary>
public interface IAskService
{
    Task<AskResult> AskAsync(string question, string customer, int? topK, IReadOnlyList<AskTurn> history = null, int? classId = null, string userToken = null, CancellationToken ct = default);
}

/// <summary>The AI agent classes of the data model.</summary>
public interface IAiDataModel
{
    AiDataModelState Current { get; }
    int? ResolveLinkClassId(int sourceClassId);
}
