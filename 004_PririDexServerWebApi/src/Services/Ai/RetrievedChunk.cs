using System;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>
/// One chunk returned from retrieval, with enough metadata to render as inline citation
/// (sender, date, thread) and to let the user open the source message.
/// </summary>
public sealed record RetrievedChunk(
    long ChunkId,
    string DocumentId,
    string? ThreadId,
    DateTime? MessageDate,
    string? Sender,
    string SourceType,
    string? SectionTitle,
    string? ContextHeader,
    string ChunkText,
    double Distance);
