/*
 * Wraps an OpenAI EmbeddingClient so IEmbedder callers get one float array per text. Every request
 * asks for the dimension count fixed at construction.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenAI.Embeddings;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>Server adapter from OpenAI embeddings to the AI server's float vector model.</summary>
public sealed class AzureOpenAiEmbedder : IEmbedder
{
    private readonly EmbeddingClient _client;
    private readonly EmbeddingGenerationOptions _options;

    public AzureOpenAiEmbedder(EmbeddingClient client, int dimensions)
    {
        _client = client;
        // The dimension count is set once. AskService passes the same count to the knowledge-base
        // store.
        _options = new EmbeddingGenerationOptions { Dimensions = dimensions };
    }

    public async Task<float[]> EmbedAsync(string text, CancellationToken ct = default)
    {
        var response = await _client.GenerateEmbeddingAsync(text, _options, ct);
        // ToArray copies the response vector into a new array owned by the caller.
        return response.Value.ToFloats().ToArray();
    }
}
