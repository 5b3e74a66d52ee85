/*
 * Sends a system prompt, optional prior turns and the user prompt to a chat completions client
 * under a fixed model name. Each reply is capped at 1500 tokens and passed through
 * FoundryText.Clean before it is returned.
 */
using Azure.AI.Inference;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>
/// Azure AI Foundry (OpenAI compatible) chat endpoint.
/// Uses the .NET Azure.AI.Inference SDK - no Python dependency.
/// </summary>
public sealed class FoundryChatModel : IChatModel
{
    private readonly ChatCompletionsClient _client;
    private readonly string _model;

    public FoundryChatModel(ChatCompletionsClient client, string model)
    {
        _client = client;
        _model = model;
    }

    /// <summary>
    /// Forwards with a null history, so only the system and user messages are sent.
    /// </summary>
    public Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken ct = default)
        => CompleteAsync(systemPrompt, userPrompt, null, ct);

    public async Task<string> CompleteAsync(string systemPrompt, string userPrompt, IReadOnlyList<ChatTurn>? history, CancellationToken ct = default)
    {
        var options = new ChatCompletionsOptions { Model = _model, MaxTokens = 1500 };
        options.Messages.Add(new ChatRequestSystemMessage(systemPrompt));
        // Turns with blank content are skipped. A role of "assistant", in any casing, becomes an
        // assistant message; any other role, including null, is sent as a user message.
        if (history != null)
            foreach (var turn in history)
                if (!string.IsNullOrWhiteSpace(turn.Content))
                    options.Messages.Add(string.Equals(turn.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                        ? new ChatRequestAssistantMessage(turn.Content)
                        : new ChatRequestUserMessage(turn.Content));
        options.Messages.Add(new ChatRequestUserMessage(userPrompt));

        var response = await _client.CompleteAsync(options, ct);
        return FoundryText.Clean(response.Value.Content);
    }
}
