/*
 * Sends speech-to-text output to an Azure OpenAI chat deployment with a fixed cleanup instruction
 * and returns the model's answer. The constructor catches configuration and client errors instead
 * of throwing and stores them. CleanupAsync then rethrows the stored error on every call, so a
 * switched-off or misconfigured service fails per request rather than at construction.
 */
using System;
using System.ClientModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Azure.AI.OpenAI;
using Azure;
using OpenAI.Chat;

namespace PririDex.Server.WebApi.Services {
    public interface ITextCleanupService {
        Task<string> CleanupAsync(string input, string language, CancellationToken ct);
    }

    public sealed class TextCleanupService : ITextCleanupService {
        private readonly ChatClient _chat;
        private readonly Exception _initializationException;
        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger("TextCleanupService");

        public TextCleanupService(IConfiguration config)
            : this(config, null) {}

        internal TextCleanupService(IConfiguration config, AzureOpenAIClientOptions clientOptions) {
            try {
                // Any value whose upper-cased form begins with T enables the service, for example
                // "true" or "T". A missing key falls back to "FALSE", so an absent key means
                // disabled.
                bool aiEnabled = (config["AzureOpenAI:AiEnabled"] ?? "FALSE").ToUpper().StartsWith("T");
                if (aiEnabled) {
                    string endpoint = config["AzureOpenAI:Endpoint"] ?? throw new Exception("AzureOpenAI:Endpoint missing");
                    string deployment = config["AzureOpenAI:Deployment"] ?? throw new Exception("AzureOpenAI:Deployment missing");
                    string apiKey = config["AzureOpenAI:ApiKey"] ?? throw new Exception("AzureOpenAI:ApiKey missing");
                    // Options passed to the internal constructor win when given; otherwise the
                    // client is pinned to a fixed preview service version.
                    AzureOpenAIClient client = new AzureOpenAIClient(new Uri(endpoint), new AzureKeyCredential(apiKey), clientOptions ?? new AzureOpenAIClientOptions(AzureOpenAIClientOptions.ServiceVersion.V2025_04_01_Preview));
                    _chat = client.GetChatClient(deployment);
                } else {
                    _initializationException = new Exception("Azure OpenAI is not enabled");
                }
            } catch (Exception ex) {
                _initializationException = ex;
            }
        }

        public async Task<string> CleanupAsync(string input, string language, CancellationToken ct) {
			// With a blank language, the prompt asks the model to keep the input's own language.
			string lang = string.IsNullOrWhiteSpace(language) ? "the same language as the input" : language;
			string systemPrompt =
				$"You are a text-cleanup assistant for speech-to-text output. " +
				$"Fix spelling, punctuation and grammar. Preserve meaning, tone and {lang}. " +
				$"Do NOT translate, summarize, add commentary, or answer questions contained in the text. " +
				$"Return ONLY the cleaned text, with no prefix, quotes or explanation.";

			ChatCompletionOptions options = new ChatCompletionOptions {
				Temperature = 0.2f
			};
			if (_chat != null) {
				ClientResult<ChatCompletion> completion = await _chat.CompleteChatAsync(new ChatMessage[] {
					new SystemChatMessage(systemPrompt),
					new UserChatMessage(input)
				}, options, ct);
				// Only the first content part of the completion is returned, with surrounding
				// whitespace trimmed.
				return completion.Value.Content[0].Text.Trim();
			}
			// Initialization errors surface here, at call time. The generic exception below is the
			// fallback when neither a client nor a stored error is present.
			if (_initializationException != null) {
				throw _initializationException;
			}
			throw new Exception("No Chat Service");
        }
    }
}
