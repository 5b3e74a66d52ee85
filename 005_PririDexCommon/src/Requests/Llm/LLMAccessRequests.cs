namespace PririDex.Common.Requests.Llm
{
    /// <summary>
    /// Request to issue a short-lived LLM API handoff token for an authenticated web session.
    /// </summary>
    /// <param name="Token">User session token issued by PririDex.Auth.</param>
    public sealed record LlmSessionTokenRequest(
        string Token)
    {
        public override string ToString() => "LlmSessionTokenRequest { Token = [redacted] }";
    }

    /// <summary>
    /// Request to create a label-bound LLM API key under the supplied user session.
    /// </summary>
    /// <param name="Token">User session token issued by PririDex.Auth.</param>
    /// <param name="Label">Requester or consumer label stored with the key.</param>
    /// <param name="LifetimeDays">Optional lifetime in days; omitted keys are permanent.</param>
    public sealed record LlmCreateApiKeyRequest(
        string Token,
        string Label,
        int? LifetimeDays)
    {
        /// <summary>
        /// Only the token is sensitive, but Label and LifetimeDays are left out of the printed form
        /// too.
        /// </summary>
        public override string ToString() => "LlmCreateApiKeyRequest { Token = [redacted] }";
    }

    /// <summary>
    /// Request to revoke an API key as a child of the authenticated user session.
    /// </summary>
    public sealed record LlmRevokeApiKeyRequest(
        string Token,
        int KeyId)
    {
        /// <summary>
        /// KeyId only selects which key to revoke and holds no secret, so it stays visible for
        /// tracing while the token is hidden.
        /// </summary>
        public override string ToString() => $"{nameof(LlmRevokeApiKeyRequest)} {{ Token = [redacted], KeyId = {KeyId} }}";
    }

    /// <summary>
    /// Request carrying an LLM API key through authenticate/data-path calls.
    /// </summary>
    public sealed record LlmApiTokenRequest(
        string Token)
    {
        /// <summary>
        /// Here Token holds the API key itself rather than a session token, and it is hidden in the
        /// same way.
        /// </summary>
        public override string ToString() => "LlmApiTokenRequest { Token = [redacted] }";
    }
}
