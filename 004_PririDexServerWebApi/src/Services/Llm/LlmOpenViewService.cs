/*
 * Sends a prepared LLM query to a connected client session as an MdiFrameOpenView message so that
 * the client opens it as a view. Each OpenAsync first prepares the query through the query
 * service. OpenPreparedAsync then enters the admission gate for the caller's token, picks the
 * target client, builds a unique view name and hands the request to the transport. The transport
 * opens a short-lived SeltavanClientClient for each send, with a configurable timeout. It turns
 * failures into LlmOpenViewDeliveryException and marks the outcome uncertain once sending has
 * begun. View names share one last-timestamp field, guarded by a lock.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.SignalRClient;

namespace PririDex.Server.WebApi.Services.Llm;

internal sealed class LlmOpenViewTransport : ILlmOpenViewTransport
{
    /// <summary>
    /// Also used when the configured value is zero or negative.
    /// </summary>
    private const double DefaultDeliveryTimeoutSeconds = 5.0;
    private readonly IConfiguration _configuration;
    private readonly TimeSpan _deliveryTimeout;

    /// <summary>
    /// Cancellation counts as a delivery failure when sending had started or when the caller did
    /// not cancel (the delivery timeout fired). Only a caller cancellation before the send is
    /// passed on as plain cancellation. For example, (true, false) gives false, (false, false)
    /// gives true and (true, true) gives true.
    /// </summary>
    internal static bool IsDeliveryFailure(bool callerCancelled, bool sendStarted) =>
        sendStarted || !callerCancelled;

    public LlmOpenViewTransport(IConfiguration configuration)
    {
        _configuration = configuration;
        // A configured value of -1, for example, falls back to 5 seconds.
        var seconds = configuration.GetValue("SeltavanConfiguration:LlmApi:OpenViewDeliveryTimeoutSeconds", DefaultDeliveryTimeoutSeconds);
        _deliveryTimeout = TimeSpan.FromSeconds(seconds > 0 ? seconds : DefaultDeliveryTimeoutSeconds);
    }

    public async Task SendAsync(LlmClientCandidate candidate, MdiFrameOpenViewRequest request, CancellationToken cancellationToken)
    {
        // This check sits outside the try, so an already cancelled caller gets a plain
        // OperationCanceledException and no client is created.
        cancellationToken.ThrowIfCancellationRequested();
        // The linked token fires on caller cancellation or after the delivery timeout. It covers
        // both Init and the send.
        using var deliveryCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deliveryCancellation.CancelAfter(_deliveryTimeout);
        SeltavanClientClient client;
        // A new client for every send, closed in the finally block.
        client = new SeltavanClientClient(_configuration);
        bool sendStarted = false;
        try
        {
            await client.Init(candidate.SessionToken, "Server", client.ClientId, deliveryCancellation.Token);
            // Checked again in case the timeout fired while Init returned without throwing.
            deliveryCancellation.Token.ThrowIfCancellationRequested();
            // Thrown with the outcome not uncertain. The LlmOpenViewDeliveryException catch below
            // rethrows it without wrapping it again.
            if (!client.IsConnected)
                throw new LlmOpenViewDeliveryException();

            var header = new SeltavanClientHeader
            {
                Sender = client.ClientId,
                Recipient = candidate.ClientId,
                Method = "MdiFrameOpenView",
                Token = candidate.SessionToken
            };
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new TypeConverter() }
            };
            var body = JsonSerializer.Serialize(request, options);
            // Set before the send, so from here on any failure is reported as uncertain because
            // the message may already have reached the client.
            sendStarted = true;
            await client.SendMessageToClientOrThrow(header, body, deliveryCancellation.Token);
            // A timeout that fires after the send still counts as a delivery failure, because
            // sendStarted is true.
            deliveryCancellation.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException exception) when (IsDeliveryFailure(cancellationToken.IsCancellationRequested, sendStarted))
        {
            throw new LlmOpenViewDeliveryException(exception, sendStarted);
        }
        catch (OperationCanceledException)
        {
            // Reached only when the caller cancelled before sending started.
            throw;
        }
        catch (LlmOpenViewDeliveryException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any other error, including failures inside Init, becomes a delivery exception that
            // records whether sending had started.
            throw new LlmOpenViewDeliveryException(exception, sendStarted);
        }
        finally
        {
            // Errors from Close are swallowed so that they can't replace the exception that is
            // already propagating.
            try { client.Close(); } catch { }
        }
    }
}

internal sealed class LlmOpenViewService : ILlmOpenViewService
{
    private readonly ILlmQueryService _queryService;
    private readonly ILlmClientResolver _clientResolver;
    private readonly ILlmQueryAdmissionGate _admissionGate;
    private readonly ILlmOpenViewTransport _transport;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards _lastViewTimestamp. Its MinValue start means the first name uses the current time.
    /// </summary>
    private readonly object _viewNameLock = new();
    private DateTimeOffset _lastViewTimestamp = DateTimeOffset.MinValue;

    public LlmOpenViewService(
        ILlmQueryService queryService,
        ILlmClientResolver clientResolver,
        ILlmQueryAdmissionGate admissionGate,
        ILlmOpenViewTransport transport,
        TimeProvider timeProvider)
    {
        _queryService = queryService;
        _clientResolver = clientResolver;
        _admissionGate = admissionGate;
        _transport = transport;
        _timeProvider = timeProvider;
    }

    public async Task<LlmOpenViewResult> OpenAsync(LlmOpenViewRequest request, CancellationToken cancellationToken = default)
    {
        // This overload has no caller context, so the token and identity come from the request
        // itself.
        var queryRequest = new LlmExecuteQueryRequest(request.Token, request.Query);
        var prepared = await _queryService.PrepareAsync(queryRequest, cancellationToken);
        return await OpenPreparedAsync(prepared, request.ViewName, null, cancellationToken);
    }

    public async Task<LlmOpenViewResult> OpenAsync(LlmCallerContext caller, LlmOpenViewRequest request, CancellationToken cancellationToken = default) =>
        await OpenAsync(caller, request, null, cancellationToken);

    public async Task<LlmOpenViewResult> OpenAsync(LlmCallerContext caller, LlmOpenViewRequest request, SeltavanOriginBinding? origin, CancellationToken cancellationToken = default)
    {
        var queryRequest = new LlmExecuteQueryRequest(caller.Token, request.Query);
        var prepared = await _queryService.PrepareAsync(caller, queryRequest, cancellationToken);
        return await OpenPreparedAsync(prepared, request.ViewName, origin, cancellationToken);
    }

    private async Task<LlmOpenViewResult> OpenPreparedAsync(LlmPreparedQuery prepared, string? requestedViewName, SeltavanOriginBinding? origin, CancellationToken cancellationToken)
    {
        // The admission is held until this method returns, covering both client resolution and the
        // send. Its queue wait goes into the telemetry.
        await using var admission = await _admissionGate.EnterAsync(prepared.Caller.Token, cancellationToken);
        // Without an origin, any live client of the user is taken. With an origin, only the client
        // bound to the caller's token qualifies.
        var candidate = origin is null
            ? await _clientResolver.ResolveLiveAsync(prepared.Caller.UserId, cancellationToken)
            : await ResolveBoundClientAsync(prepared.Caller, origin, cancellationToken);
        var viewName = CreateUniqueViewName(requestedViewName);
        var request = new MdiFrameOpenViewRequest
        {
            ViewQuery = prepared.Definition.QueryXml,
            ViewName = viewName,
            ViewType = 1,
            AsyncLoading = true,
            ViewSettings = prepared.Definition.ViewSettings,
            ViewSettingsObject = prepared.Definition.ViewSettingsObject
        };

        // Transport exceptions propagate from here, so no result is built for a failed delivery.
        await _transport.SendAsync(candidate, request, cancellationToken);
        // The telemetry uses only the queue wait and the fetch limit from this call and passes
        // zeros for the other numeric values.
        return new LlmOpenViewResult(
            CreateResponse(viewName, prepared.Definition.Resolution),
            prepared.Caller.UserName,
            prepared.Definition.Resolution.ReferencedClassIds,
            LlmQueryService.CreateTelemetryData(
                admission.QueueWaitMs,
                0,
                0,
                prepared.Definition,
                prepared.Definition.FetchPlan.Limit,
                0));
    }

    private async Task<LlmClientCandidate> ResolveBoundClientAsync(
        LlmCallerContext caller,
        SeltavanOriginBinding origin,
        CancellationToken cancellationToken)
    {
        // A binding made under a different token is reported as no client connected, not as a
        // separate error.
        if (!string.Equals(origin.TokenHash, LlmAuthService.HashToken(caller.Token), StringComparison.Ordinal))
            throw new LlmNoClientConnectedException();

        var candidate = await _clientResolver.ResolveLiveForTokenAsync(caller.Token, cancellationToken);
        // The live client for the token must be exactly the bound client. Any other client counts
        // as not connected.
        if (!string.Equals(candidate.ClientId, origin.ClientId, StringComparison.Ordinal))
            throw new LlmNoClientConnectedException();
        return candidate;
    }

    private static LlmOpenViewResponse CreateResponse(
        string viewName,
        LlmQueryResolution resolution)
    {
        // A missing record state is reported as mode "default" with both flags false. The warning
        // list is always empty.
        var recordState = resolution.RecordState ?? new LlmResolvedRecordState("default", false, false);
        return new LlmOpenViewResponse(
            viewName,
            new LlmQueryResolvedRecordState(recordState.Mode, recordState.OnlyNewestVersion, recordState.OnlyValid),
            Array.Empty<LlmQueryResolvedWarning>());
    }

    private string CreateUniqueViewName(string? requestedName)
    {
        // A blank name falls back to "LLM-Sicht"; any other name is trimmed.
        var baseName = string.IsNullOrWhiteSpace(requestedName) ? "LLM-Sicht" : requestedName.Trim();
        lock (_viewNameLock)
        {
            var now = _timeProvider.GetLocalNow();
            var offset = now.Offset;
            // The time is cut to whole seconds, keeping the local offset.
            var timestamp = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds()).ToOffset(offset);
            // Keeps names unique even within one second or when the clock goes back. For example,
            // calls at 10:15:30.2 and 10:15:30.7 get suffixes ending in 101530 and 101531.
            if (timestamp <= _lastViewTimestamp)
                timestamp = _lastViewTimestamp.AddSeconds(1);
            _lastViewTimestamp = timestamp;
            return baseName + " #" + timestamp.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>
/// OutcomeUncertain is true when the send had already started, so the client may still have opened
/// the view.
/// </summary>
internal sealed class LlmOpenViewDeliveryException(
    Exception? innerException = null,
    bool outcomeUncertain = false) : Exception("Die Sicht konnte nicht an den verbundenen Client übertragen werden.", innerException)
{
    internal bool OutcomeUncertain { get; } = outcomeUncertain;
}
