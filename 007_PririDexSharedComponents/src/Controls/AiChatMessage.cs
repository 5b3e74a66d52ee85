using System;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// One rendered chat turn. This is UI state only.
/// </summary>
public sealed class AiChatMessage
{
    /// <summary>Stable row identity. Lets the typing row be removed without ambiguity.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Operator login, or the literal "assistant".</summary>
    public string? AuthorId { get; set; }

    /// <summary>Display name shown above the bubble; falls back to <see cref="AuthorId"/>.</summary>
    public string? AuthorName { get; set; }

    /// <summary>
    /// Raw text the operator typed, or the assistant's plain answer.
    /// </summary>
    public string? Text { get; set; }

    /// <summary>Already sanitized HTML (assistant turns).</summary>
    public string Html { get; set; } = string.Empty;

    /// <summary>Local wall-clock time.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>True only for the client-side "working" row shown while waiting for a response.</summary>
    public bool IsTyping { get; set; }
}
