/*
 * Splits text into overlapping chunks of at most the configured size (default 1500 characters,
 * overlap 200). Each cut is placed at a natural break in the second half of the window when one
 * exists. Every chunk carries its index and a SHA-256 hash of its text.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace PririDex.Server.WebApi.Services.Ai;

public sealed record TextChunk(int Index, string Text, string Hash);

public sealed class TextChunker : ITextChunker
{
    /// <summary>
    /// Prefixed to the text before hashing, so changing it changes every chunk hash.
    /// </summary>
    private const string BuilderVersion = "v1|";

    private readonly int _chunkSize;
    private readonly int _overlap;

    public TextChunker(IConfiguration configuration)
        : this(configuration.GetValue<int>("AzureOpenAI:VectorChunkSize", 1500), configuration.GetValue<int>("AzureOpenAI:VectorChunkOverlap", 200))
    {
    }

    public TextChunker(int chunkSize, int overlap)
    {
        if (chunkSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(chunkSize), "Chunk size must be positive.");
        // The overlap must be smaller than the chunk size, or the next start would never move past
        // the previous one.
        if (overlap < 0 || overlap >= chunkSize)
            throw new ArgumentOutOfRangeException(nameof(overlap), "Overlap must be non-negative and smaller than chunk size.");
        _chunkSize = chunkSize;
        _overlap = overlap;
    }

    public IReadOnlyList<TextChunk> Chunk(string text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<TextChunk>();
        // Turns CRLF and lone CR into LF, so the blank-line search only has to look for "\n\n".
        string normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var chunks = new List<TextChunk>();
        for (int start = 0; start < normalized.Length;)
        {
            int maximumEnd = Math.Min(start + _chunkSize, normalized.Length);
            // The final window reaches the end of the text and is taken whole without searching
            // for a break.
            int end = maximumEnd == normalized.Length ? maximumEnd : FindPreferredEnd(normalized, start, maximumEnd);
            string value = normalized[start..end];
            chunks.Add(new TextChunk(chunks.Count, value, CalculateHash(value)));
            if (end == normalized.Length) break;
            // The next chunk starts one overlap back from the cut: size 1500, overlap 200, a cut
            // at 1400 gives 1200. If that would not advance, the chunk starts at the cut with no
            // overlap.
            int next = end - _overlap;
            start = next > start ? next : end;
        }
        return chunks;
    }

    /// <summary>
    /// Searches backward from the window end down to just below its middle (start 0, end 1500:
    /// indices 1499 to 749). It first looks for a blank line, then '.', '!' or '?' followed by
    /// whitespace or the text end, then any whitespace. It cuts after the match, or hard at
    /// maximumEnd if none is found.
    /// </summary>
    private static int FindPreferredEnd(string text, int start, int maximumEnd)
    {
        int middle = start + ((maximumEnd - start) / 2);
        int minimum = Math.Max(start, middle - 1);
        for (int i = maximumEnd - 1; i >= minimum; i--)
            if (text[i] == '\n' && i > start && text[i - 1] == '\n') return i + 1;
        for (int i = maximumEnd - 1; i >= minimum; i--)
            if (text[i] is '.' or '!' or '?')
                if (i + 1 == text.Length || char.IsWhiteSpace(text[i + 1])) return i + 1;
        for (int i = maximumEnd - 1; i >= minimum; i--)
            if (char.IsWhiteSpace(text[i])) return i + 1;
        return maximumEnd;
    }

    private static string CalculateHash(string chunkText)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BuilderVersion + chunkText)));
}
