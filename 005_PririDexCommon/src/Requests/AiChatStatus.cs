namespace PririDex.Common.Requests
{
    /// <summary>
    /// Classifies the outcome of an AI chat completion request independently
    /// from <see cref="AiChatResponse.Success"/> (transport succeeded), <see cref="AiChatResponse.Content"/>
    /// (the answer text), and <see cref="AiChatResponse.ErrorMessage"/> (diagnostics).
    /// Values match the Seltavan completion manifest vocabulary. A null status on an older
    /// envelope means the legacy interpretation rules apply; on normalized production
    /// responses status is authoritative. Do not mirror this class client-side.
    /// </summary>
    public static class AiChatStatus
    {
        /// <summary>The model answered; <see cref="AiChatResponse.Content"/> is the snapshot-bound answer.</summary>
        public const string Answered = "answered";

        /// <summary>The model asked a clarifying question; <see cref="AiChatResponse.Content"/> is the question.</summary>
        public const string Clarification = "clarification";

        /// <summary>An explicit exact cancel request stopped the current turn.</summary>
        public const string Cancelled = "cancelled";

        /// <summary>No eligible AI route could serve the request; the chat surface hides entirely.</summary>
        public const string Unavailable = "unavailable";

        /// <summary>A daily threshold was reached; <see cref="AiChatResponse.Content"/> is the provider-owned notice.</summary>
        public const string LimitReached = "limit";

        /// <summary>The submitted conversation state is no longer bound to the current published snapshot.</summary>
        public const string Expired = "expired";

        /// <summary>The bounded active-completion gate is full; safe to retry later.</summary>
        public const string Busy = "busy";

        /// <summary>A recognized envelope failed validation (field-level errors in <see cref="AiChatResponse.ValidationErrors"/>).</summary>
        public const string Error = "error";
    }
}
