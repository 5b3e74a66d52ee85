/*
 * Runs one chat turn from start to finish. RunSendAsync admits the request on the conversation,
 * snapshots its stored history and builds a TurnState. ExecuteTurnAsync turns every outcome into a
 * response and a log line. RunLoopAsync alternates provider calls with tool calls until the model
 * answers without tools. Each provider call and tool call is preceded by GuardAsync or
 * RevalidateBeforeTool, which recheck cancellation, session, client origin, conversation state and
 * the rights fingerprint, and expire the turn on a change. Items produced during the turn pile up
 * in TurnState.NewItems, and only the user message is copied into the conversation history, when
 * CommitTurn succeeds under Gate.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Services.Llm;

internal sealed partial class AiChatService
{
    async Task<AiChatResponse> RunSendAsync(
        AiChatConversation conversation,
        LlmCallerContext caller,
        AiChatRequest request,
        AiChatOptions settings,
        CancellationToken callerToken)
    {
        // local is handed to TryBegin with the request id, and its token is one of the three
        // sources of linked, so cancelling it stops the turn just like a caller abort or the
        // deadline.
        var local = new CancellationTokenSource();
        // The timer runs on the injected TimeProvider, so a fake clock controls when it fires;
        // ExecuteTurnAsync checks this source to tell a timeout apart from a stop.
        using var deadline = new CancellationTokenSource(
            TimeSpan.FromSeconds(settings.TurnTimeoutSeconds), this.time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            callerToken, local.Token, deadline.Token);

        // Only the four rejection results below are handled; any other value continues with active
        // set. These early returns come before the try block, so the finally that clears Active
        // runs only for a turn that actually began.
        AiChatBeginResult begin = conversation.TryBegin(request.RequestId, local, this.time.GetUtcNow(), out AiChatActiveRequest? active);
        switch (begin)
        {
            case AiChatBeginResult.Closed:
                return Failure(conversation.Id, request.RequestId, "expired", "CONVERSATION_EXPIRED", ExpiredText);
            case AiChatBeginResult.Duplicate:
                return Failure(conversation.Id, request.RequestId, "error", "DUPLICATE_REQUEST", DuplicateText);
            case AiChatBeginResult.Busy:
                return Failure(conversation.Id, request.RequestId, "busy", "BUSY", BusyText);
            case AiChatBeginResult.Full:
                return Failure(conversation.Id, request.RequestId, "limit", "CONVERSATION_LIMIT", ConversationLimitText);
        }

        // Read only when a turn is genuinely beginning.
        AiChatViewIntent viewIntent = AiChatViewIntentPolicy.Evaluate(request.Message);

        JsonElement[] history;
        long historyBytes;
        // The stored history is copied under Gate so a concurrent commit cannot change the list
        // while this turn builds its provider requests; HistoryBytes feeds the token estimate.
        lock (conversation.Gate)
        {
            history = conversation.History.ToArray();
            historyBytes = conversation.ContextBytes;
        }

        // Only a Granted intent offers the open-view tool, and ExecuteToolAsync refuses it for
        // other intents even if the model calls it. Deadline repeats the timer's length as an
        // absolute time for the limiter and the retry check.
        var state = new TurnState
        {
            Conversation = conversation,
            Caller = caller,
            Active = active,
            RequestId = request.RequestId,
            Intent = viewIntent,
            Tools = viewIntent == AiChatViewIntent.Granted ? SeltavanToolCatalog.All : ToolsWithoutView,
            History = history,
            HistoryBytes = historyBytes,
            Deadline = this.time.GetUtcNow() + TimeSpan.FromSeconds(settings.TurnTimeoutSeconds)
        };
        // The user message becomes the first new item, which CommitTurn relies on when it stores
        // it.
        state.Add(JsonSerializer.SerializeToElement(new { role = "user", content = request.Message }));

        try
        {
            AiChatResponse result = await this.ExecuteTurnAsync(state, settings, callerToken, deadline, linked.Token).ConfigureAwait(false);
            // GuardAsync binds the conversation on its first passing check, so a conversation
            // still unbound here never got an origin and is not kept.
            if (!conversation.IsBound)
            {
                // No origin could be bound: remove the unbound conversation.
                this.store.Remove(conversation);
                // The blank id tells the client there is no conversation to continue, since the
                // store no longer holds it.
                result.ConversationId = "";
            }
            return result;
        }
        finally
        {
            // Runs for every begun turn, success or failure, so Active is never left set after
            // this method returns and LastActivityUtc marks the end of the turn.
            lock (conversation.Gate)
            {
                conversation.Active = null;
                conversation.LastActivityUtc = this.time.GetUtcNow();
            }
        }
    }

    /// <summary>
    /// Maps every way a turn can end to one AiChatResponse and writes a single summary log line
    /// with status, code, rounds, tool names, tokens and elapsed milliseconds. Turn failures keep
    /// their own status, code and text, cancellations are classified, and any other exception
    /// becomes INTERNAL_ERROR with its stack trace logged.
    /// </summary>
    async Task<AiChatResponse> ExecuteTurnAsync(
        TurnState state,
        AiChatOptions settings,
        CancellationToken callerToken,
        CancellationTokenSource deadline,
        CancellationToken ct)
    {
        var started = this.time.GetTimestamp();
        var logCode = "ok";
        AiChatResponse result;
        try
        {
            result = await this.RunLoopAsync(state, settings, ct).ConfigureAwait(false);
            // The answer is kept only when the exchange commits; once a stop or
            // deadline has won, the turn is discarded.
            CommitTurn(state, settings, callerToken, ct);
        }
        catch (AiChatTurnException failure)
        {
            logCode = failure.Code;
            // An expired turn also drops the conversation from the store; other failures keep it
            // for further prompts.
            if (failure.Status == "expired")
                this.store.Remove(state.Conversation);
            result = FailureOf(state, failure.Status, failure.Code, failure.UserMessage);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is attributed in order: a deadline counts only when neither the caller
            // nor the active request was stopped; then a closed conversation counts as expiry
            // unless the user cancelled; anything else is CANCELLED without a message. The
            // OperationCanceledException thrown by CommitTurn is classified here too.
            if (deadline.IsCancellationRequested && !callerToken.IsCancellationRequested && !state.Active!.Cancellation.IsCancellationRequested)
            {
                logCode = "DEADLINE";
                // If the open-view call was started but not seen to finish, View is unknown and
                // the text asks the user to check the client before retrying.
                result = FailureOf(state, "error", logCode,
                    state.View?.Outcome == "unknown" ? DeadlineViewUnknownText : DeadlineText);
            }
            else if (state.Conversation.IsClosed && !state.Active!.UserCancelled)
            {
                logCode = "CONVERSATION_EXPIRED";
                result = FailureOf(state, "expired", logCode, ExpiredText);
            }
            else
            {
                logCode = "CANCELLED";
                result = FailureOf(state, "cancelled", logCode);
            }
        }
        catch (Exception ex)
        {
            logCode = "INTERNAL_ERROR";
            this.WriteLog(true, $"AiChat turn crashed: {ex.GetType().FullName}{Environment.NewLine}{ex.StackTrace}");
            result = FailureOf(state, "error", logCode, GenericErrorText);
        }
        this.WriteLog(false, $"AiChat turn finished: status={result.Status} code={logCode} rounds={state.Rounds} tools=[{string.Join(",", state.ToolNames)}] " +
            $"tokens={state.Tokens} ms={(long)this.time.GetElapsedTime(started).TotalMilliseconds}");
        return result;
    }

    /// <summary>
    /// Each round sends everything so far to the provider and appends all output items to NewItems.
    /// It then either finishes with an answer, or runs every requested function call and appends
    /// its output for the next round. Running out of rounds ends in TURN_LIMIT.
    /// </summary>
    async Task<AiChatResponse> RunLoopAsync(TurnState state, AiChatOptions settings, CancellationToken ct)
    {
        for (var round = 1; round <= settings.MaxRoundsPerTurn; round++)
        {
            state.Rounds = round;
            StopIfCancelled(state, ct);
            // The last round withdraws the tools so the model must answer with what
            // it has instead of burning its budget on one more tool call.
            bool finalRound = round > 1 && round == settings.MaxRoundsPerTurn;
            // round > 1 keeps tools when only one round is allowed. With MaxRoundsPerTurn = 4,
            // rounds 1 to 3 offer tools and round 4 is final; if the model still returns function
            // calls there, they run and the loop then ends in TURN_LIMIT.
            AiResponsesResult reply = await this.CallProviderAsync(state, finalRound, ct).ConfigureAwait(false);

            // RoundTokens is kept separately for the per-tool log line; Tokens is the turn total.
            state.RoundTokens = reply.Usage.InputTokens + reply.Usage.OutputTokens;
            state.Tokens += state.RoundTokens;

            foreach (JsonElement item in reply.OutputItems)
                state.Add(item);

            if (!reply.IsCompleted)
                throw new AiChatTurnException("error", "PROVIDER_INCOMPLETE", GenericErrorText);
            if (reply.Refusal is not null)
                throw new AiChatTurnException("error", "PROVIDER_REFUSAL", GenericErrorText);

            if (reply.FunctionCalls.Count == 0)
            {
                // A clarification turn may legitimately end with bare (or no) text:
                // the clarification note is appended when the answer is built.
                if (string.IsNullOrWhiteSpace(reply.OutputText) && state.Intent != AiChatViewIntent.Ambiguous)
                    throw new AiChatTurnException("error", "EMPTY_ANSWER", GenericErrorText);
                // The guard runs once more before the answer is built, so a session, origin or
                // scope change during the last provider call still expires the turn.
                await this.GuardAsync(state, ct).ConfigureAwait(false);
                return BuildAnswer(state, reply.OutputText);
            }

            // Tool output shares one byte budget per round. With MaxRoundToolResultBytes 60000 and
            // MaxToolResultBytes 40000, the first call may return 40000 bytes; if it returns
            // 35000, the second gets at most 25000. The budget never drops below zero.
            int roundBudget = settings.MaxRoundToolResultBytes;
            foreach (AiFunctionCall call in reply.FunctionCalls)
            {
                // ToolCalls counts across all rounds of the turn, and the check comes before the
                // guard, so a call over the limit is never executed.
                if (state.ToolCalls >= settings.MaxToolCallsPerTurn)
                    throw new AiChatTurnException("limit", "TURN_LIMIT", TurnLimitText);
                await this.GuardAsync(state, ct).ConfigureAwait(false);
                // The counter rises before the tool runs, so a failing tool still uses up one
                // call.
                state.ToolCalls++;
                string output = await this.ExecuteToolAsync(state, call, Math.Min(settings.MaxToolResultBytes, roundBudget), ct).ConfigureAwait(false);
                roundBudget = Math.Max(0, roundBudget - Encoding.UTF8.GetByteCount(output));
                // The output is paired with the model's call id so the next request can match each
                // result to its call.
                state.Add(JsonSerializer.SerializeToElement(new
                {
                    type = "function_call_output",
                    call_id = call.CallId,
                    output
                }));
            }
        }
        throw new AiChatTurnException("limit", "TURN_LIMIT", TurnLimitText);
    }

    /// <summary>
    /// Builds one provider request from the stored history plus this turn's new items. It retries
    /// failed calls up to MaxProviderAttempts, holding a limiter lease for each attempt.
    /// </summary>
    async Task<AiResponsesResult> CallProviderAsync(TurnState state, bool finalRound, CancellationToken ct)
    {
        string instructions = state.Intent == AiChatViewIntent.Ambiguous ? Instructions + "\n" + AmbiguousViewInstruction : Instructions;
        if (finalRound)
            instructions += "\n" + FinalRoundInstruction;
        var request = new AiResponsesRequest(
            instructions,
            [.. state.History, .. state.NewItems],
            state.Tools,
            finalRound);
        // This sums character lengths of tool names, descriptions and schema JSON, not UTF-8
        // bytes.
        long requestBytes = state.Tools.Sum(tool => tool.Name.Length + tool.Description.Length + tool.InputSchema.GetRawText().Length);
        // A byte estimate of the tokens the call will use.
        long estimate = Math.Max(5_700, (Instructions.Length + state.HistoryBytes + state.NewItemBytes + requestBytes) / 4);
        for (var attempt = 1; ; attempt++)
        {
            AiProviderLease lease;
            try
            {
                // The limiter gets the estimate and the turn deadline; a capacity failure from it
                // becomes PROVIDER_CAPACITY with no retry.
                lease = await this.limiter.AcquireAsync(estimate, state.Deadline, ct).ConfigureAwait(false);
            }
            catch (AiProviderCapacityException)
            {
                throw new AiChatTurnException("error", "PROVIDER_CAPACITY", CapacityText);
            }
            AiResponsesException ex;
            try
            {
                // The guard runs inside the lease and on every attempt, so a retry after a backoff
                // still rechecks session, origin and rights.
                await this.GuardAsync(state, ct).ConfigureAwait(false);
                // WaitAsync stops waiting on cancellation even if the client call does not return;
                // lease.Complete then reports the real token usage in place of the estimate.
                AiResponsesResult result = await this.provider.CreateAsync(request, ct).WaitAsync(ct).ConfigureAwait(false);
                lease.Complete(result.Usage.InputTokens + result.Usage.OutputTokens);
                return result;
            }
            catch (AiResponsesException failure)
            {
                ex = failure;
            }
            finally
            {
                // The lease is disposed on success and on failure, including when the guard or a
                // cancellation throws.
                lease.Dispose();
            }
            // Authorization failures and a missing configuration are not retried and report the
            // assistant as unavailable.
            if (ex.StatusCode is 401 or 403 || ex.ErrorType == "not_configured")
                throw new AiChatTurnException("unavailable", "PROVIDER_UNAUTHORIZED", UnavailableText);
            // Without Retry-After the backoff doubles: 1 s after attempt 1, 2 s after attempt 2,
            // and attempt 3 is the last since MaxProviderAttempts is 3. A retry is also refused
            // when its wait would pass the turn deadline, and a final 429 is reported as
            // PROVIDER_RATE_LIMITED.
            TimeSpan delay = ex.RetryAfter ?? TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
            if (!ex.IsRetryable || attempt >= MaxProviderAttempts || this.time.GetUtcNow() + delay > state.Deadline)
            {
                var code = ex.StatusCode == 429 ? "PROVIDER_RATE_LIMITED" : "PROVIDER_ERROR";
                throw new AiChatTurnException("error", code, GenericErrorText);
            }
            // The delay runs on the injected clock and the linked token, so a stop or deadline
            // cuts the backoff short.
            await Task.Delay(delay, this.time, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs one function call and returns its JSON trimmed to maxBytes, recording the tool name,
    /// view outcome, truncation flag and evidence on the turn state.
    /// </summary>
    async Task<string> ExecuteToolAsync(TurnState state, AiFunctionCall call, int maxBytes, CancellationToken ct)
    {
        var started = this.time.GetTimestamp();
        // Names outside the catalog are logged as unknown_tool, so only catalog names reach the
        // logs; dispatch still gets the raw name.
        var toolName = SafeToolName(call.Name);
        state.ToolNames.Add(toolName);
        SeltavanToolResult result;
        // The open-view tool passes extra gates; every other tool is dispatched directly.
        if (call.Name != OpenViewToolName)
        {
            result = await this.DispatchAsync(state, call, onUncertain: null, ct).ConfigureAwait(false);
        }
        else if (!state.ViewGranted || state.ViewConsumed)
        {
            // A refused open-view call is not an exception: the synthetic 403 result goes back to
            // the model as tool output, and a second open-view call in the same turn is refused
            // the same way.
            result = Synthetic(call.Name, "403", "TOOL_NOT_OFFERED", "Das Werkzeug steht in dieser Anfrage nicht zur Verfügung.");
        }
        else
        {
            // Marked consumed before dispatch, so even a failed or abandoned attempt allows no
            // second try in this turn.
            state.ViewConsumed = true;
            if (state.Conversation.Origin is null)
            {
                result = Synthetic(call.Name, "409", "NO_CLIENT_CONNECTED", "Kein verbundenes CalmeLor-Hauptfenster gefunden.",
                    new SeltavanToolViewOutcome("noClient"));
            }
            else
            {
                // onUncertain runs only when the dispatch had started and then was abandoned or
                // failed, marking the view outcome unknown for the deadline message.
                result = await this.DispatchAsync(state, call,
                    () => state.View = new AiChatViewOutcome { Outcome = "unknown" }, ct).ConfigureAwait(false);
            }
        }
        // A view outcome from the result replaces any earlier one, including unknown.
        if (result.View is { } viewOutcome)
            state.View = new AiChatViewOutcome { Outcome = viewOutcome.Outcome, Title = viewOutcome.Title };
        var raw = result.Payload.GetRawText();
        AiTrimmedToolResult trimmed = AiToolResultTrimmer.Fit(raw, maxBytes, call.Name);
        this.WriteLog(false, $"AiChat tool: round={state.Rounds} tool={toolName} result={(result.Success ? "ok" : result.ErrorCode ?? "error")} " +
            $"bytes={Encoding.UTF8.GetByteCount(raw)}->{Encoding.UTF8.GetByteCount(trimmed.Json)} truncated={trimmed.Truncated} " +
            $"ms={(long)this.time.GetElapsedTime(started).TotalMilliseconds} roundTokens={state.RoundTokens}");
        // Only trimming of query or aggregate results sets the flag the client sees, and it stays
        // set for the rest of the turn.
        state.ModelContextTruncated |= trimmed.Truncated && (call.Name == QueryToolName || call.Name == AggregateToolName);
        // Evidence is dropped when the result was too large to pass to the model.
        if (result.Evidence is not null && !trimmed.TooLarge)
            AddEvidence(state.Evidence, result.Evidence);
        return trimmed.Json;
    }

    /// <summary>
    /// Runs the dispatcher through RunBoundedAsync with RevalidateBeforeTool as preflight, so the
    /// rights check happens on the pool thread right before the tool starts.
    /// </summary>
    Task<SeltavanToolResult> DispatchAsync(TurnState state, AiFunctionCall call, Action? onUncertain, CancellationToken ct)
    {
        var invocation = new SeltavanToolInvocation(call.Name, call.Arguments, state.Conversation.Origin!);
        return this.RunBoundedAsync(() => this.dispatcher.ExecuteAsync(state.Caller, invocation, ct), ct,
            () => this.RevalidateBeforeTool(state, ct), onUncertain);
    }

    static string SafeToolName(string name)
        => KnownToolNames.Contains(name) ? name : "unknown_tool";

    static SeltavanToolResult Synthetic(string tool, string status, string code, string message, SeltavanToolViewOutcome? view = null)
        => new(false, tool,
            System.Text.Json.JsonSerializer.SerializeToElement(new JsonObject
            {
                ["statusCode"] = status,
                ["errorCode"] = code,
                ["errorMessage"] = message
            }),
            ErrorCode: code, ErrorMessage: message, View: view);

    /// <summary>
    /// Keeps at most the first 20 identifiers and skips an entry equal in every field to one
    /// already listed, so repeating a tool call adds no duplicate evidence.
    /// </summary>
    static void AddEvidence(List<AiChatEvidence> target, SeltavanToolEvidence evidence)
    {
        var identifiers = evidence.Identifiers.Take(20).ToList();
        if (target.Any(item =>
            item.Tool == evidence.Tool &&
            item.ClassId == evidence.ClassId &&
            item.ClassName == evidence.ClassName &&
            item.Count == evidence.Count &&
            item.Truncated == evidence.Truncated &&
            item.Identifiers.SequenceEqual(identifiers)))
            return;
        target.Add(new AiChatEvidence
        {
            Tool = evidence.Tool,
            ClassId = evidence.ClassId,
            ClassName = evidence.ClassName,
            Count = evidence.Count,
            Truncated = evidence.Truncated,
            Identifiers = identifiers
        });
    }

    /// <summary>
    /// For an ambiguous view intent the answer becomes a clarification: the model text, if any,
    /// then a blank line and a fixed German question offering to open the result as a view; empty
    /// text yields just the question.
    /// </summary>
    static AiChatResponse BuildAnswer(TurnState state, string text)
    {
        bool clarification = state.Intent == AiChatViewIntent.Ambiguous;
        return new AiChatResponse
        {
            ConversationId = state.Conversation.Id,
            RequestId = state.RequestId,
            Status = clarification ? "clarification" : "answered",
            Answer = clarification
                ? (string.IsNullOrWhiteSpace(text) ? "" : text.TrimEnd() + "\n\n")
                  + "Soll ich das Ergebnis als Sicht öffnen? Dann schreiben Sie bitte: \"Öffne das als Sicht\"."
                : text,
            Evidence = state.Evidence,
            View = state.View,
            ModelContextTruncated = state.ModelContextTruncated
        };
    }

    /// <summary>
    /// Failures after a turn began still carry the view outcome and truncation flag, but no
    /// evidence.
    /// </summary>
    static AiChatResponse FailureOf(TurnState state, string status, string? code = null, string? message = null)
        => new()
        {
            ConversationId = state.Conversation.Id,
            RequestId = state.RequestId,
            Status = status,
            ErrorCode = code,
            ErrorMessage = message,
            View = state.View,
            ModelContextTruncated = state.ModelContextTruncated
        };

    /// <summary>
    /// Only the user message is added to the stored history; answers and tool items of the turn are
    /// not kept.
    /// </summary>
    static void CommitTurn(TurnState state, AiChatOptions settings, CancellationToken callerToken, CancellationToken ct)
    {
        AiChatConversation conversation = state.Conversation;
        lock (conversation.Gate)
        {
            // A stop or expiry that arrived in the meantime discards the answer.
            if (conversation.IsClosed || state.Active!.Cancellation.IsCancellationRequested
                || callerToken.IsCancellationRequested)
                throw new OperationCanceledException(ct);
            // The linked token is checked under the lock too, so a deadline that fired after the
            // last round also discards the answer.
            ct.ThrowIfCancellationRequested();
            conversation.CompletedTurns++;
            JsonElement user = state.NewItems[0]; // Add() put the user message first
            long userBytes = Encoding.UTF8.GetByteCount(user.GetRawText());
            // CompletedTurns rises first, so with MaxCompletedTurns 10 the tenth commit marks the
            // conversation full; the same happens when this message would push ContextBytes past
            // MaxContextBytes. A full conversation has its history cleared and this message is not
            // stored, yet the current answer is still returned.
            if (conversation.CompletedTurns >= settings.MaxCompletedTurns
                || conversation.ContextBytes + userBytes > settings.MaxContextBytes)
            {
                // The model context does not grow past its limits; a full chat
                // refuses further prompts.
                conversation.IsFull = true;
                conversation.History.Clear();
                conversation.ContextBytes = 0;
                return;
            }
            conversation.History.Add(user);
            conversation.ContextBytes += userBytes;
        }
    }

    /// <summary>
    /// Checks both the linked turn token and the active request's own cancellation source.
    /// </summary>
    static void StopIfCancelled(TurnState state, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        state.Active!.Cancellation.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Local checks come first, then the scope read and, for an unbound conversation, the origin
    /// lookup, which both await. The conversation is revalidated after those waits, before binding
    /// or comparing. The first pass binds the origin with the scope fingerprint; later passes
    /// expire the turn when the fingerprint differs.
    /// </summary>
    async Task GuardAsync(TurnState state, CancellationToken ct)
    {
        AiChatConversation conversation = state.Conversation;
        var token = state.Caller.Token;
        StopIfCancelled(state, ct);
        this.ValidateSessionAndOrigin(conversation, token);
        string scope = await this.ReadScopeAsync(state, ct).ConfigureAwait(false);
        SeltavanOriginBinding? origin = conversation.IsBound ? null : await this.ResolveOriginAsync(token, ct).ConfigureAwait(false);
        this.RevalidateConversation(state, ct);
        if (!conversation.IsBound)
        {
            conversation.Bind(origin!, scope);
        }
        else if (scope != conversation.ScopeFingerprint)
        {
            Expire("SCOPE_CHANGED", ScopeChangedText);
        }
    }

    void RevalidateConversation(TurnState state, CancellationToken ct)
    {
        AiChatConversation conversation = state.Conversation;
        StopIfCancelled(state, ct);
        this.ValidateSessionAndOrigin(conversation, state.Caller.Token);
        bool closed;
        // The closed flag is read under Gate, as the other writers of conversation state use it.
        lock (conversation.Gate)
            closed = conversation.IsClosed;
        if (closed)
            Expire("CONVERSATION_EXPIRED", ExpiredText);
    }

    /// <summary>
    /// Runs as preflight inside the pool slot: it reads the scope synchronously, revalidates before
    /// and after that read, then expires unless the conversation is bound with the same
    /// fingerprint.
    /// </summary>
    void RevalidateBeforeTool(TurnState state, CancellationToken ct)
    {
        AiChatConversation conversation = state.Conversation;
        this.RevalidateConversation(state, ct);
        string scope = this.ReadScopeBlocking(state.Caller.Token);
        this.RevalidateConversation(state, ct);
        if (!conversation.IsBound || scope != conversation.ScopeFingerprint)
            Expire("SCOPE_CHANGED", ScopeChangedText);
    }

    /// <summary>
    /// A session the auth service rejects and an origin the store no longer accepts both expire the
    /// turn.
    /// </summary>
    void ValidateSessionAndOrigin(AiChatConversation conversation, string token)
    {
        try
        {
            this.auth.ValidateSessionCaller(token);
        }
        catch (LlmAuthenticationException)
        {
            Expire("TOKEN_EXPIRED", ExpiredText);
        }
        if (!this.store.IsOriginAcceptable(conversation))
            Expire("ORIGIN_LOST", ExpiredText);
    }

    /// <summary>
    /// Always throws; callers use it to end the current step.
    /// </summary>
    static void Expire(string code, string message)
        => throw new AiChatTurnException("expired", code, message);

    /// <summary>
    /// Ordinal set of catalog tool names used by SafeToolName for logging.
    /// </summary>
    static readonly HashSet<string> KnownToolNames = SeltavanToolCatalog.All
        .Select(tool => tool.Name).ToHashSet(StringComparer.Ordinal);
}
