/*
 * Serves the /ask endpoint along one of two routes. When a class id is given, the question goes to
 * a new ClassAnswerService with the caller's user token. Otherwise the QueryAnalyzer turns the
 * question into a filter and AnswerService answers it over the document channel. The configuration
 * constructor builds the Azure OpenAI embedding client, the Foundry chat client and the
 * knowledge-base store. Any configuration or construction error is kept in
 * _initializationException and thrown on the first ask rather than at startup. The test
 * constructor sets only the chat model, so only the class route can run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Azure;
using Azure.AI.Inference;
using Azure.AI.OpenAI;
using log4net;
using OpenAI;
using OpenAI.Embeddings;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>Meaning of an Ask result.</summary>
public enum AskOutcome
{
    /// <summary>Sources were retrieved, or no completion was required; <see cref="AskResult.Text"/> is the answer.</summary>
    Answer,

    /// <summary>The classifier requested caller-supplied scope values before retrieval.</summary>
    NeedsConfirmation
}

/// <summary>How an /ask request was resolved inside the server.</summary>
public enum AskRouting
{
    /// <summary>Unscoped question resolved against the indexed document channel.</summary>
    Channel,

    /// <summary>Class-scoped question resolved against compiled view text and Granted-filtered objects.</summary>
    ClassView
}

/// <summary>Server-owned composition of query analysis, retrieval and answering for the /ask endpoint.</summary>
public sealed class AskService : IAskService
{
    /// <summary>
    /// Null when AI is disabled or configuration failed. AskAsync checks for null before each
    /// route.
    /// </summary>
    private readonly QueryAnalyzer _analyzer;
    private readonly Retriever _retriever;
    private readonly IChatModel _chat;
    /// <summary>
    /// Parsed from configuration. It reaches only the class-scoped route.
    /// </summary>
    private readonly double? _vectorMaxDistance;
    private readonly Exception _initializationException;
    private readonly IClassContextRetriever _classRetriever;

    /// <summary>
    /// Used when a request's topK is missing or not positive. A positive AzureOpenAI:TopK setting
    /// overrides it.
    /// </summary>
    private readonly int _defaultTopK = 6;

    private readonly ILog _logger = LogManager.GetLogger(nameof(AskService));

    public AskService(IConfiguration config, IClassContextRetriever classRetriever)
    {
        _classRetriever = classRetriever;
        // Computed outside the try, so it is set even when AI is disabled or later configuration
        // fails.
        _vectorMaxDistance = GetVectorMaxDistance(config);
        try
        {
            var aiEnabled = config["AzureOpenAI:AiEnabled"] ?? "FALSE";
            // Any value starting with "t" in either case enables AI, such as "true" or "T". A
            // missing setting defaults to "FALSE" and stays disabled.
            if (!string.IsNullOrEmpty(aiEnabled) && aiEnabled.ToUpper().StartsWith("T"))
            {
                // A missing required key throws here. The catch below records the exception.
                var endpoint = config["AzureOpenAI:Endpoint"] ?? throw new Exception("AzureOpenAI:Endpoint missing");
                var key = config["AzureOpenAI:ApiKey"] ?? throw new Exception("AzureOpenAI:ApiKey missing");
                var embedDeployment = config["AzureOpenAI:EmbeddingDeployment"] ?? "text-embedding-3-large";
                // Falls back to 1536 when the setting is missing, unparsable or not positive. The
                // same value goes to the embedder and to the store, so request size and stored
                // vectors agree.
                var embedDims = int.TryParse(config["AzureOpenAI:EmbeddingDimensions"], out int ed) && ed > 0 ? ed : 1536;
                var foundryResource = config["AzureOpenAI:FoundryResource"] ?? throw new Exception("AzureOpenAI:FoundryResource missing");
                var foundryKey = config["AzureOpenAI:FoundryApiKey"] ?? throw new Exception("AzureOpenAI:FoundryApiKey missing");
                var chatModel = config["AzureOpenAI:AnswerModel"] ?? "DeepSeek-V4-Pro";
                if (int.TryParse(config["AzureOpenAI:TopK"], out int configuredTopK) && configuredTopK > 0)
                    _defaultTopK = configuredTopK;
                var connectionString = config["SeltavanConfiguration:ConnectionString"]
                    ?? throw new Exception("SeltavanConfiguration:ConnectionString missing");

                var azureClient = new AzureOpenAIClient(new Uri(endpoint), new AzureKeyCredential(key));
                var embeddingClient = azureClient.GetEmbeddingClient(embedDeployment);
                var embedder = new AzureOpenAiEmbedder(embeddingClient, embedDims);

                // The Foundry models endpoint is built from the resource name alone.
                var foundryEndpoint = $"https://{foundryResource}.services.ai.azure.com/models";
                var foundryClient = new ChatCompletionsClient(new Uri(foundryEndpoint), new AzureKeyCredential(foundryKey));
                _chat = new FoundryChatModel(foundryClient, chatModel);

                var store = new KnowledgeBaseStore(connectionString, embedDims);
                // The analyzer and the answer step share one chat model. The analyzer and the
                // retriever share one store.
                _analyzer = new QueryAnalyzer(_chat, store);
                _retriever = new Retriever(embedder, store);
            }
            else
            {
                // The disabled state is recorded as an exception, so asks fail with this message
                // rather than a generic one.
                _initializationException = new Exception("Azure OpenAI is not enabled");
            }
        }
        catch (Exception ex)
        {
            // Any construction failure is caught so the service can still be created. The error
            // surfaces on the first ask.
            _initializationException = ex;
        }
    }

    /// <summary>Test constructor for repository-free class-scoped query execution.</summary>
    internal AskService(IClassContextRetriever classRetriever, IChatModel chat, int defaultTopK = 6,
        double? vectorMaxDistance = null)
    {
        _classRetriever = classRetriever;
        _chat = chat;
        _defaultTopK = defaultTopK;
        _vectorMaxDistance = vectorMaxDistance;
    }

    /// <summary>Answers either the configured global document channel or a caller-owned Class View scope.</summary>
    public async Task<AskResult> AskAsync(string question, string customer, int? topK,
        IReadOnlyList<AskTurn> history = null, int? classId = null, string userToken = null,
        CancellationToken ct = default)
    {
        // Conversational memory for follow-ups ("Wie viele waren es?"); empty turns are dropped.
        var turns = history?
            .Where(t => !string.IsNullOrWhiteSpace(t.Content))
            .Select(t => new ChatTurn(t.Role ?? "user", t.Content))
            .ToArray();
        // Example: topK 0, negative or null falls back to the default, which is 6 unless
        // configured. topK 10 is used as given.
        var take = topK is > 0 ? topK.Value : _defaultTopK;

        if (classId.HasValue)
        {
            // The class route needs only the chat model, not the analyzer or the channel
            // retriever.
            if (_chat is null)
                throw _initializationException ?? new Exception("Ask service is not initialized");
            // Class-scoped retrieval needs the caller's token, so a missing or blank token is
            // rejected before any retrieval.
            if (string.IsNullOrWhiteSpace(userToken))
                throw new InvalidOperationException("Für die Klassensuche fehlt das Benutzer-Token.");

            // Class-scoped questions never touch the global channel store.
            var classAnswer = new ClassAnswerService(_classRetriever, _chat);
            return await classAnswer.AskAsync(question, classId.Value, userToken, take, turns,
                _vectorMaxDistance, ct);
        }

        // The channel route needs all three components. An instance from the test constructor
        // fails here.
        if (_analyzer is null || _retriever is null || _chat is null)
            throw _initializationException ?? new Exception("Ask service is not initialized");

        var filter = await _analyzer.AnalyzeAsync(question, customer, turns, ct);

        var orchestrator = new AnswerService(_retriever, _chat);
        return await orchestrator.AskAsync(filter, question, take, turns, ct);
    }

    internal static double? GetVectorMaxDistance(IConfiguration configuration)
    {
        // Parsed with the invariant culture, so "0.35" reads the same on any server locale. Zero,
        // negative or unparsable values give null.
        return double.TryParse(configuration["AzureOpenAI:VectorMaxDistance"],
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out double maxDistance) && maxDistance > 0
            ? maxDistance
            : null;
    }
}
