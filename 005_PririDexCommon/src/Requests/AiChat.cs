/*
 * Message shapes for an AI chat exchange. The request types send a message, cancel a request or
 * close a conversation, and each extends SeltavanApiRequest. The response carries a status, an
 * answer or error, an optional view outcome, and evidence entries that describe tool results.
 */
namespace PririDex.Common.Requests;

public class AiChatRequest : SeltavanApiRequest
{
    public string Message { get; set; } = "";
    public string? ConversationId { get; set; }
    /// <summary>
    /// RequestId is nullable but starts as an empty string, so it serializes as "" unless a caller
    /// sets it to null.
    /// </summary>
    public string? RequestId { get; set; } = "";
}

public class AiChatCancelRequest : SeltavanApiRequest
{
    public string ConversationId { get; set; } = "";
    public string? RequestId { get; set; }
}

public class AiChatCloseRequest : SeltavanApiRequest
{
    public string ConversationId { get; set; } = "";
}

public class AiChatResponse
{
    public string ConversationId { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Answer { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public AiChatViewOutcome? View { get; set; }
    public bool ModelContextTruncated { get; set; }

    /// <summary>
    /// A newly constructed response starts with an empty evidence list.
    /// </summary>
    public List<AiChatEvidence> Evidence { get; set; } = new();
}

public class AiChatEvidence
{
    public string Tool { get; set; } = "";
    public string? ClassName { get; set; }
    public int? ClassId { get; set; }
    public long? Count { get; set; }
    public List<string> Identifiers { get; set; } = new();
    public bool Truncated { get; set; }
}

public class AiChatViewOutcome
{
    public string Outcome { get; set; } = "";
    public string? Title { get; set; }
}
