/*
 * Hosts the chat service's entry points and shared helpers. SendAsync validates the request, finds
 * or creates a conversation in the store and hands it to RunSendAsync, while CancelAsync and
 * CloseAsync act on a conversation found for the same caller. RunBoundedAsync caps concurrent
 * background work with a semaphore and runs it on the thread pool. ReadScopeBlocking hashes the
 * caller's live rights into the fingerprint compared between turn steps. Failures come back as
 * AiChatResponse values, while cancellation propagates.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Orchestrates one controlled chat turn: validation, model rounds and tool calls.
/// </summary>
internal sealed partial class AiChatService : IAiChatService
{
    /// <summary>
    /// Every log line goes to both log4net and the injected ILogger through WriteLog.
    /// </summary>
    static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AiChatService));
    IOptions<AiChatOptions> optionsSource;
    ILlmAuthService auth;
    ILlmClassRightsProvider classRights;
    IAiChatRowRestrictionSource rowRestrictions;
    ILlmClientResolver clientResolver;
    ISeltavanToolDispatcher dispatcher;
    IAiResponsesClient provider;
    AiProviderLimiter limiter;
    AiChatConversationStore store;
    TimeProvider time;
    const int MaxRequestIdLength = 64;
    const int MaxProviderAttempts = 3;
    readonly ILogger<AiChatService> _log;

    /// <summary>
    /// The literal matches OpenViewToolName; this list is offered whenever the view intent is not
    /// Granted.
    /// </summary>
    static readonly IReadOnlyList<SeltavanToolDefinition> ToolsWithoutView =
        SeltavanToolCatalog.All.Where(tool => tool.Name != "seltavan_open_view").ToArray();

    public AiChatService(
        IOptions<AiChatOptions> options,
        ILlmAuthService auth,
        ILlmClassRightsProvider classRights,
        IAiChatRowRestrictionSource rowRestrictions,
        ILlmClientResolver clientResolver,
        ISeltavanToolDispatcher dispatcher,
        IAiResponsesClient provider,
        AiProviderLimiter limiter,
        AiChatConversationStore store,
        TimeProvider time,
        ILogger<AiChatService>? logger = null)
    {
        this.optionsSource = options;
        this.auth = auth;
        this.classRights = classRights;
        this.rowRestrictions = rowRestrictions;
        this.clientResolver = clientResolver;
        this.dispatcher = dispatcher;
        this.provider = provider;
        this.limiter = limiter;
        this.store = store;
        this.time = time;
        // Without a logger the NullLogger discards the ILogger copy, while log4net still gets
        // every line.
        this._log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<AiChatService>.Instance;
    }

    void WriteLog(bool error, string message)
    {
        if (error)
        {
            Log.Error(message);
            _log.LogError("{Message}", message);
        }
        else
        {
            Log.Info(message);
            _log.LogInformation("{Message}", message);
        }
    }

    /// <summary>
    /// After the null checks, validation runs in a fixed order of availability, request id, empty
    /// message and length. Each failure returns a response, and only OperationCanceledException
    /// leaves this method as an exception.
    /// </summary>
    public async Task<AiChatResponse> SendAsync(
        LlmCallerContext caller,
        AiChatRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(request);
        AiChatOptions settings = this.optionsSource.Value;
        var requestId = request.RequestId ?? "";
        var conversationId = request.ConversationId ?? "";
        try
        {
            if (!settings.IsAvailable)
                return Failure(conversationId, requestId, "unavailable", "CHAT_UNAVAILABLE", UnavailableText);
            // An id of length 0 or over 64 characters is rejected; a null id was already turned
            // into an empty string above.
            if (requestId.Length is > MaxRequestIdLength or 0)
                return Failure(conversationId, requestId, "error", "INVALID_REQUEST", GenericErrorText);
            if (string.IsNullOrWhiteSpace(request.Message))
                return Failure(conversationId, requestId, "error", "EMPTY_MESSAGE", "Bitte geben Sie eine Nachricht ein.");
            if (request.Message.Length > settings.MaxMessageChars)
                return Failure(conversationId, requestId, "error", "MESSAGE_TOO_LONG", $"Die Nachricht ist zu lang (höchstens {settings.MaxMessageChars} Zeichen).");

            AiChatConversation conversation;
            // A given id must name a conversation the store finds for this caller; no id creates a
            // new one, and a refused creation answers TOO_MANY_CONVERSATIONS.
            if (conversationId.Length > 0)
            {
                AiChatConversation? existing = this.store.Find(conversationId, caller);
                if (existing is null)
                    return Failure(conversationId, requestId, "expired", "CONVERSATION_EXPIRED", ExpiredText);
                conversation = existing;
            }
            else
            {
                AiChatConversation? created = this.store.TryCreate(caller, null, null);
                if (created is null)
                    return Failure("", requestId, "busy", "TOO_MANY_CONVERSATIONS", TooManyConversationsText);
                conversation = created;
            }

            return await this.RunSendAsync(conversation, caller, request, settings, cancellationToken).ConfigureAwait(false);
        }
        catch (AiChatTurnException failure)
        {
            // Turn failures that escape RunSendAsync keep their status, code and text.
            return Failure(conversationId, requestId, failure.Status, failure.Code, failure.UserMessage);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this.WriteLog(true, $"AiChat send failed before the turn: {ex.GetType().FullName}{Environment.NewLine}{ex.StackTrace}");
            return Failure(conversationId, requestId, "error", "INTERNAL_ERROR", GenericErrorText);
        }
    }

    /// <summary>
    /// Without a conversation id, or when the store does not find it for this caller, nothing
    /// happens.
    /// </summary>
    public Task CancelAsync(LlmCallerContext caller, AiChatCancelRequest request)
    {
        if (!string.IsNullOrEmpty(request.ConversationId))
        {
            AiChatConversation? conversation = this.store.Find(request.ConversationId, caller);
            conversation?.CancelActive(request.RequestId);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same lookup as CancelAsync; a conversation not found for this caller is left alone.
    /// </summary>
    public Task CloseAsync(LlmCallerContext caller, AiChatCloseRequest request)
    {
        if (!string.IsNullOrEmpty(request.ConversationId))
        {
            AiChatConversation? conversation = this.store.Find(request.ConversationId, caller);
            if (conversation is not null)
                this.store.Remove(conversation);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Per-turn state read and written by the loop methods; the shared conversation fields live on
    /// AiChatConversation under its Gate instead.
    /// </summary>
    private sealed class TurnState
    {
        public required AiChatConversation Conversation { get; init; }
        public required LlmCallerContext Caller { get; init; }
        public required AiChatActiveRequest Active { get; init; }
        public required string RequestId { get; init; }
        public required AiChatViewIntent Intent { get; init; }
        public required IReadOnlyList<SeltavanToolDefinition> Tools { get; init; }
        public required JsonElement[] History { get; init; }
        public required long HistoryBytes { get; init; }
        public required DateTimeOffset Deadline { get; init; }
        public List<JsonElement> NewItems { get; } = [];
        /// <summary>
        /// Running UTF-8 size of NewItems, kept in step by Add and used in the token estimate.
        /// </summary>
        public long NewItemBytes;
        public List<AiChatEvidence> Evidence { get; } = [];
        public AiChatViewOutcome? View;
        public bool ModelContextTruncated;
        public bool ViewConsumed;
        public List<string> ToolNames { get; } = [];
        public int ToolCalls, Rounds;
        public long Tokens, RoundTokens;
        public bool ViewGranted => this.Intent == AiChatViewIntent.Granted;

        public void Add(JsonElement item)
        {
            this.NewItems.Add(item);
            this.NewItemBytes += Encoding.UTF8.GetByteCount(item.GetRawText());
        }
    }

    /// <summary>
    /// Resolves the live client for this token and stores the token only as a hash; no connected
    /// client yields null instead of an error.
    /// </summary>
    async Task<SeltavanOriginBinding?> ResolveOriginAsync(string token, CancellationToken cancellationToken)
    {
        try
        {
            LlmClientCandidate live = await this.clientResolver
                .ResolveLiveForTokenAsync(token, cancellationToken)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            return new SeltavanOriginBinding(live.ClientId, LlmAuthService.HashToken(token));
        }
        catch (LlmNoClientConnectedException)
        {
            return null;
        }
    }

    /// <summary>
    /// At most eight pieces of bounded work run at once across all turns of this service instance.
    /// </summary>
    internal const int MaxBackgroundOperations = 8;
    readonly SemaphoreSlim _operationSlots = new(MaxBackgroundOperations, MaxBackgroundOperations);
    internal static readonly TimeSpan SlotWait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Phases of one bounded step, switched atomically between the pool thread and the waiting
    /// caller.
    /// </summary>
    const int StepPending = 0, StepStarted = 1, StepAbandoned = 2;

    /// <summary>
    /// Runs work on the pool inside one of the shared slots, with preflight checked right before
    /// it. The caller may stop waiting early while the work goes on; onUncertain reports that the
    /// work may have run.
    /// </summary>
    async Task<T> RunBoundedAsync<T>(
        Func<Task<T>> work,
        CancellationToken cancellationToken,
        Action preflight,
        Action? onUncertain = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The fast path takes a free slot without waiting. Otherwise the wait is capped at
        // SlotWait (5 s), and a timeout that is not the caller's own cancellation becomes
        // SERVER_BUSY.
        if (!this._operationSlots.Wait(0))
        {
            using var waitLimit = new CancellationTokenSource(SlotWait, this.time);
            using var waitSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, waitLimit.Token);
            try
            {
                await this._operationSlots.WaitAsync(waitSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AiChatTurnException("busy", "SERVER_BUSY", CapacityText);
            }
        }

        // phase is shared by Start and the catch below, and whichever switches it first decides
        // whether the work runs.
        var phase = new StrongBox<int>(StepPending);
        Task<T> started;
        try
        {
            async Task<T> Start()
            {
                try
                {
                    preflight();
                    // A stop that arrives before the pool starts the work is final.
                    if (Interlocked.CompareExchange(ref phase.Value, StepStarted, StepPending) != StepPending)
                        throw new OperationCanceledException(cancellationToken);
                    return await work().ConfigureAwait(false);
                }
                finally
                {
                    // The slot covers start to finish: released when the work itself
                    // ends, not when a (possibly abandoned) caller stops waiting.
                    this._operationSlots.Release();
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Task.Run gets no token, so a scheduled Start always runs its finally and releases
            // the slot.
            started = Task.Run(Start, CancellationToken.None);
        }
        catch
        {
            // Reached only if Start was never scheduled, so the slot is released here instead.
            this._operationSlots.Release();
            throw;
        }
        // Observes a fault of work whose caller may already have stopped waiting.
        _ = started.ContinueWith(
            task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        try
        {
            return await started.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure of the wait, whether cancellation or a fault of the work, marks the step
            // abandoned. If the caller stops while preflight runs, the phase goes from Pending to
            // Abandoned, Start's compare fails, work never starts and onUncertain is not called.
            // If the stop comes after work started, the exchange returns Started and onUncertain
            // runs.
            if (Interlocked.Exchange(ref phase.Value, StepAbandoned) == StepStarted)
                onUncertain?.Invoke();
            throw;
        }
    }

    /// <summary>
    /// The scope is read through the bounded pool with RevalidateConversation as preflight.
    /// </summary>
    Task<string> ReadScopeAsync(TurnState state, CancellationToken cancellationToken)
        => this.RunBoundedAsync(() => Task.FromResult(ReadScopeBlocking(state.Caller.Token)), cancellationToken,
            () => this.RevalidateConversation(state, cancellationToken));

    /// <summary>
    /// Fingerprints the live rights. A non-admin in groups 7 and 3 with right R on class 12 gives
    /// "user;g3;g7;12:R;rows:V;", where V is the row-restriction revision for those groups, hashed
    /// with SHA-256 as upper-case hex. Groups and classes are sorted, so source order does not
    /// change the hash.
    /// </summary>
    string ReadScopeBlocking(string token)
    {
        ClassRightsResponse? rights = this.classRights.GetLiveRights(token);
        // Missing rights, like a failing revision read, give SCOPE_UNAVAILABLE and fail the turn.
        if (rights is null)
            throw new AiChatTurnException("error", "SCOPE_UNAVAILABLE", GenericErrorText);
        List<int> groups = (rights.Groups ?? []).Select(group => group.Id).Order().ToList();
        var material = new StringBuilder();
        material.Append(rights.IsAdmin ? "admin;" : "user;");
        foreach (int groupId in groups)
            material.Append('g').Append(groupId).Append(';');
        foreach (ClassRightEntry right in rights.Rights.OrderBy(item => item.ClassId))
            material.Append(right.ClassId).Append(':').Append(right.Rights).Append(';');
        try
        {
            material.Append("rows:").Append(this.rowRestrictions.GetRevision(groups)).Append(';');
        }
        catch (Exception ex)
        {
            this.WriteLog(true, $"AiChat row restriction read failed: {ex.GetType().FullName}");
            throw new AiChatTurnException("error", "SCOPE_UNAVAILABLE", GenericErrorText);
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString())));
    }

    /// <summary>
    /// Responses built here carry no view, evidence or truncation flag.
    /// </summary>
    static AiChatResponse Failure(string conversationId, string requestId, string status, string code, string message)
        => new()
        {
            ConversationId = conversationId,
            RequestId = requestId,
            Status = status,
            ErrorCode = code,
            ErrorMessage = message
        };
}
