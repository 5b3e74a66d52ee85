/*
 * Exposes a POST-only HTTP surface under "llm" for managing LLM API keys and for schema,
 * profile-card, lookup, query, open-view and aggregate calls, delegating the work to injected
 * services. Every action opens a telemetry scope first, then most check through GetSurfaceFailure
 * that the API is enabled and available before doing anything else. Key management and setup
 * status authenticate with a session token, the discovery endpoints validate an API token, and
 * Query, OpenView and Aggregate hand the whole request to their service. Known exceptions become a
 * 4xx or 5xx response with an error code, and any other exception is recorded on the telemetry
 * scope and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Requests;
using PririDex.Common.Requests.Llm;
using PririDex.Server.WebApi.Services.Llm;
namespace PririDex.Server.WebApi.Controllers;

[ApiController]
[Route("llm")]
public sealed class LlmController : ControllerBase
{
    /// <summary>
    /// Error code strings written to the ErrorCode field of failure bodies. This controller sets
    /// DISABLED, UNAVAILABLE, VALIDATION_ERROR and KEY_NOT_FOUND_OR_FORBIDDEN itself; codes taken
    /// from exceptions or from LlmErrorMapper are passed through as they come.
    /// </summary>
    public const string DisabledErrorCode = "DISABLED";
    public const string UnavailableErrorCode = "UNAVAILABLE";
    public const string ValidationErrorCode = "VALIDATION_ERROR";
    public const string KeyNotFoundOrForbiddenErrorCode = "KEY_NOT_FOUND_OR_FORBIDDEN";
    public const string InvalidQueryErrorCode = "INVALID_QUERY";
    public const string AccessDeniedErrorCode = "ACCESS_DENIED";
    public const string BridgeTimeoutErrorCode = "BRIDGE_TIMEOUT";
    public const string NoLegacyClientErrorCode = "NO_LEGACY_CLIENT";
    public const string BridgeCallbackTimeoutErrorCode = "BRIDGE_CALLBACK_TIMEOUT";
    public const string BridgePreparationFailedErrorCode = "BRIDGE_PREPARATION_FAILED";
    public const string QueryTimeoutErrorCode = "QUERY_TIMEOUT";
    public const string RateLimitedErrorCode = "RATE_LIMITED";
    public const string NoClientConnectedErrorCode = "NO_CLIENT_CONNECTED";
    public const string ClientDeliveryFailedErrorCode = "CLIENT_DELIVERY_FAILED";
    private readonly IConfiguration _configuration;
    private readonly LlmApiAvailability _availability;
    private readonly ILlmAuthService _authService;
    private readonly ILlmApiKeyStore _keyStore;
    private readonly ILlmSchemaService _schemaService;
    private readonly ILlmProfileCardService _profileCardService;
    private readonly ILlmLookupService _lookupService;
    private readonly ILlmQueryService _queryService;
    /// <summary>
    /// The only optional dependency; when it is null the Aggregate action throws an
    /// InvalidOperationException on its first call instead of failing when the controller is
    /// constructed.
    /// </summary>
    private readonly ILlmAggregateService? _aggregateService;
    private readonly ILlmClientResolver _clientResolver;
    private readonly ILlmOpenViewService _openViewService;

    /// <summary>
    /// Stores the injected services; aggregateService defaults to null so the controller can be
    /// built without an aggregate service.
    /// </summary>
    public LlmController(
        IConfiguration configuration,
        LlmApiAvailability availability,
        ILlmAuthService authService,
        ILlmApiKeyStore keyStore,
        ILlmSchemaService schemaService,
        ILlmProfileCardService profileCardService,
        ILlmLookupService lookupService,
        ILlmQueryService queryService,
        ILlmClientResolver clientResolver,
        ILlmOpenViewService openViewService,
        ILlmAggregateService? aggregateService = null)
    {
        _configuration = configuration;
        _availability = availability;
        _authService = authService;
        _keyStore = keyStore;
        _schemaService = schemaService;
        _profileCardService = profileCardService;
        _lookupService = lookupService;
        _queryService = queryService;
        _aggregateService = aggregateService;
        _clientResolver = clientResolver;
        _openViewService = openViewService;
    }

    /// <summary>
    /// Unlike the other actions this one skips GetSurfaceFailure, so a client can read the enabled
    /// and available state even when the API is switched off.
    /// </summary>
    [HttpPost("GetSetupStatus")]
    public IActionResult GetSetupStatus([FromBody] LlmSessionTokenRequest request)
    {
        using var telemetry = StartTelemetry("setup_status", nameof(GetSetupStatus));
        try
        {
            // A missing token is passed on as an empty string, so the auth service decides how
            // that fails instead of receiving null.
            var caller = _authService.ValidateSession(request.Token ?? string.Empty);
            telemetry.SetUser(caller.UserName);
            // A missing Enabled setting counts as true, the same default GetSurfaceFailure uses.
            var enabled = _configuration.GetValue(
                "SeltavanConfiguration:LlmApi:Enabled",
                true);
            // Availability only counts when the API is enabled: disabled always reports
            // serviceAvailable as false.
            var serviceAvailable = enabled && _availability.IsAvailable;
            var lifetimeDays = _configuration.GetValue(
                "SeltavanConfiguration:LlmApi:ApiKeyLifetimeDays",
                90);
            // UNAVAILABLE is reported only for an enabled but unavailable API; a disabled API gets
            // a null failure code, because the enabled flag already tells the client why.
            var failureCode = enabled && !serviceAvailable
                ? UnavailableErrorCode
                : null;
            // One item counted and never truncated, the pattern for actions returning a single
            // object.
            telemetry.Complete(1, false);
            return Success(new LlmSetupStatusResponse(
                enabled,
                serviceAvailable,
                lifetimeDays,
                failureCode));
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            // Authentication failures become 401 with the exception's own error code and message.
            return Failure<LlmSetupStatusResponse>(401, exception.ErrorCode, exception.Message);
        }
        catch (Exception exception)
        {
            // Any other exception is recorded on the telemetry scope and rethrown, so the normal
            // pipeline error handling still applies.
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("CreateApiKey")]
    public async Task<IActionResult> CreateApiKey(
        [FromBody] LlmCreateApiKeyRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry("create_key", nameof(CreateApiKey));
        // A non-null result is a ready 503 response whose failure is already recorded on the
        // telemetry scope, so the action returns it untouched.
        var unavailable = GetSurfaceFailure<LlmMintedApiKey>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            // The session is validated here only to get the user name for telemetry; MintAsync
            // receives the raw token again and does its own work with it.
            var caller = _authService.ValidateSession(request.Token ?? string.Empty);
            telemetry.SetUser(caller.UserName);
            // Label and LifetimeDays go to the auth service unchecked; range checks happen there
            // and show up as the ArgumentOutOfRangeException handled below.
            var response = await _authService.MintAsync(
                request.Token ?? string.Empty,
                request.Label ?? string.Empty,
                request.LifetimeDays,
                cancellationToken);
            telemetry.Complete(1, false);
            return Success(response);
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<LlmMintedApiKey>(401, exception.ErrorCode, exception.Message);
        }
        catch (ArgumentOutOfRangeException exception)
        {
            // Any ArgumentOutOfRangeException in the try block, for example an unaccepted
            // lifetime, becomes a 400 VALIDATION_ERROR carrying the exception message.
            telemetry.Fail(ValidationErrorCode);
            return Failure<LlmMintedApiKey>(400, ValidationErrorCode, exception.Message);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("ListApiKeys")]
    public async Task<IActionResult> ListApiKeys(
        [FromBody] LlmSessionTokenRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry("list_keys", nameof(ListApiKeys));
        var unavailable = GetSurfaceFailure<IReadOnlyList<LlmApiKeyInfo>>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            var caller = _authService.ValidateSession(request.Token ?? string.Empty);
            telemetry.SetUser(caller.UserName);
            // Keys are listed by the user id resolved from the session, so the result covers only
            // the caller's keys.
            var keys = await _keyStore.ListByUserAsync(caller.UserId, cancellationToken);
            // The telemetry count is the number of keys returned, which is zero for a user without
            // keys.
            telemetry.Complete(keys.Count, false);
            return Success(keys);
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<IReadOnlyList<LlmApiKeyInfo>>(401, exception.ErrorCode, exception.Message);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("RevokeApiKey")]
    public async Task<IActionResult> RevokeApiKey(
        [FromBody] LlmRevokeApiKeyRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry("revoke_key", nameof(RevokeApiKey));
        var unavailable = GetSurfaceFailure<bool>(telemetry);
        if (unavailable is not null)
            return unavailable;

        // The id is checked before the session token, so a non-positive KeyId gets a 400 even when
        // the token is invalid.
        if (request.KeyId <= 0)
        {
            telemetry.Fail(ValidationErrorCode);
            return Failure<bool>(400, ValidationErrorCode,
                "KeyId muss größer als 0 sein.");
        }

        try
        {
            var caller = _authService.ValidateSession(request.Token ?? string.Empty);
            telemetry.SetUser(caller.UserName);
            // The caller's user id goes with the key id so the store can refuse keys belonging to
            // someone else.
            var revoked = await _keyStore.RevokeAsync(
                request.KeyId,
                caller.UserId,
                cancellationToken);
            // A false result stands for either an unknown key or one the caller may not revoke;
            // both get the same 403 so the response does not reveal whether the key exists.
            if (!revoked)
            {
                telemetry.Fail(KeyNotFoundOrForbiddenErrorCode);
                return Failure<bool>(403, KeyNotFoundOrForbiddenErrorCode,
                    "Der API-Schlüssel wurde nicht gefunden oder darf nicht widerrufen werden.");
            }
            telemetry.Complete(1, false);
            return Success(true);
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<bool>(401, exception.ErrorCode, exception.Message);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("WhoAmI")]
    public async Task<IActionResult> WhoAmI(
        [FromBody] LlmApiTokenRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry("whoami", nameof(WhoAmI));
        var unavailable = GetSurfaceFailure<LlmWhoAmIResponse>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            // API-token endpoints use the asynchronous ValidateAsync, unlike the session-token key
            // endpoints above.
            var caller = await _authService.ValidateAsync(
                request.Token ?? string.Empty,
                cancellationToken);
            telemetry.SetUser(caller.UserName);
            // The description of the caller is built from the validated caller and the client
            // resolver.
            var response = await LlmWhoAmI.DescribeAsync(
                caller,
                _clientResolver,
                cancellationToken);
            telemetry.Complete(1, false);
            return Success(response);
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<LlmWhoAmIResponse>(401, exception.ErrorCode, exception.Message);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("DescribeSchema")]
    public async Task<IActionResult> DescribeSchema(
        [FromBody] LlmDescribeSchemaRequest request,
        CancellationToken cancellationToken)
    {
        // The requested class ids go into telemetry from the start, so they are present on
        // success, on a mapped failure and on a rethrown exception.
        using var telemetry = StartTelemetry("describe_schema", nameof(DescribeSchema), request.ClassIds);
        var unavailable = GetSurfaceFailure<LlmDescribeSchemaResponse>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            var caller = await _authService.ValidateAsync(
                request.Token ?? string.Empty,
                cancellationToken);
            telemetry.SetUser(caller.UserName);
            // The schema service receives the token taken from the validated caller, not the raw
            // request token.
            var response = _schemaService.Describe(request, caller.Token);
            // The count is the number of classes described.
            telemetry.Complete(response.Classes.Count, false);
            return Success(response);
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<LlmDescribeSchemaResponse>(401, exception.ErrorCode, exception.Message);
        }
        catch (LlmDiscoveryException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<LlmDescribeSchemaResponse>(exception.HttpStatus, exception.ErrorCode, exception.Message);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception, request.ClassIds);
            throw;
        }
    }

    [HttpPost("DescribeProfileCard")]
    public async Task<IActionResult> DescribeProfileCard(
        [FromBody] LlmDescribeProfileCardRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry(
            "describe_profilecard",
            nameof(DescribeProfileCard));
        var unavailable = GetSurfaceFailure<LlmDescribeProfileCardResponse>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            var caller = await _authService.ValidateAsync(
                request.Token ?? string.Empty,
                cancellationToken);
            telemetry.SetUser(caller.UserName);
            var response = await _profileCardService.DescribeAsync(
                request,
                caller,
                cancellationToken);
            // The class id is only known once the card is resolved, so telemetry gets it after the
            // call instead of at StartTelemetry.
            telemetry.SetClassIds(new[] { response.ClassId });
            // The count is the total number of controls across all tabs; tabs with 3 and 5
            // controls record 8.
            telemetry.Complete(
                response.Tabs.Sum(tab => tab.Controls.Count),
                false);
            return Success(response);
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<LlmDescribeProfileCardResponse>(401, exception.ErrorCode, exception.Message);
        }
        catch (LlmDiscoveryException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<LlmDescribeProfileCardResponse>(
                exception.HttpStatus,
                exception.ErrorCode,
                exception.Message);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("GetLookupValues")]
    public async Task<IActionResult> GetLookupValues(
        [FromBody] LlmGetLookupValuesRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry(
            "lookup_values",
            nameof(GetLookupValues));
        var unavailable = GetSurfaceFailure<IReadOnlyList<LlmLookupValue>>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            var caller = await _authService.ValidateAsync(
                request.Token ?? string.Empty,
                cancellationToken);
            telemetry.SetUser(caller.UserName);
            // The response carries a class id and a list of values; only the values go back to the
            // client, while the class id is kept for telemetry.
            var response = _lookupService.GetValues(request, caller.Token);
            telemetry.SetClassIds(new[] { response.ClassId });
            // The count is the number of lookup values returned.
            telemetry.Complete(response.Values.Count, false);
            return Success(response.Values);
        }
        catch (LlmAuthenticationException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<IReadOnlyList<LlmLookupValue>>(
                401,
                exception.ErrorCode,
                exception.Message);
        }
        catch (LlmDiscoveryException exception)
        {
            telemetry.Fail(exception.ErrorCode);
            return Failure<IReadOnlyList<LlmLookupValue>>(
                exception.HttpStatus,
                exception.ErrorCode,
                exception.Message);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("Query")]
    public async Task<IActionResult> Query(
        [FromBody] LlmExecuteQueryRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry("query", nameof(Query));
        var unavailable = GetSurfaceFailure<LlmQueryResponse>(telemetry);
        if (unavailable is not null)
            return unavailable;

        // No token is validated here; the query service handles authentication, so the user name
        // and class ids reach telemetry only from a successful result.
        try
        {
            var result = await _queryService.ExecuteAsync(request, cancellationToken);
            telemetry.SetUser(result.UserName);
            telemetry.SetClassIds(result.ClassIds);
            telemetry.SetQueryDetails(result.Telemetry);
            // Row count and the truncated flag come from the response, so telemetry shows when a
            // result was cut.
            telemetry.Complete(result.Response.RowCount, result.Response.Truncated);
            // Query results use LlmQueryApiResponse instead of the generic SeltavanApiResponse,
            // which lets failures also return a list of errors.
            return Ok(new LlmQueryApiResponse
            {
                StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
                Response = result.Response
            });
        }
        catch (Exception exception) when (LlmErrorMapper.Map(exception) is { } mapped)
        {
            // Bridge and queue timings from the mapped error are attached before the failure is
            // recorded.
            ReportFailure(telemetry, mapped);
            return QueryFailure(
                mapped.HttpStatus,
                mapped.ErrorCode,
                mapped.Message,
                mapped.Errors);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("OpenView")]
    public async Task<IActionResult> OpenView(
        [FromBody] LlmOpenViewRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry("open_view", nameof(OpenView));
        var unavailable = GetSurfaceFailure<LlmOpenViewResponse>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            // Like Query, authentication happens inside the open-view service, and the user name
            // comes from its result.
            var result = await _openViewService.OpenAsync(request, cancellationToken);
            telemetry.SetUser(result.UserName);
            telemetry.SetClassIds(result.ClassIds);
            telemetry.SetQueryDetails(result.Telemetry);
            // Opening a view counts as a single item that is never truncated.
            telemetry.Complete(1, false);
            return Ok(new LlmOpenViewApiResponse
            {
                StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
                Response = result.Response
            });
        }
        catch (Exception exception) when (LlmErrorMapper.Map(exception) is { } mapped)
        {
            ReportFailure(telemetry, mapped);
            return OpenViewFailure(
                mapped.HttpStatus,
                mapped.ErrorCode,
                mapped.Message,
                mapped.Errors);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    [HttpPost("Aggregate")]
    public async Task<IActionResult> Aggregate(
        [FromBody] LlmExecuteAggregateRequest request,
        CancellationToken cancellationToken)
    {
        using var telemetry = StartTelemetry("aggregate", nameof(Aggregate));
        var unavailable = GetSurfaceFailure<LlmAggregateResponse>(telemetry);
        if (unavailable is not null)
            return unavailable;

        try
        {
            // A missing aggregate service throws inside the try, so it goes through the same
            // LlmErrorMapper filter as any other failure.
            var result = await (_aggregateService
                ?? throw new InvalidOperationException(
                    "Aggregate service is not registered."))
                .ExecuteAsync(request, cancellationToken);
            telemetry.SetUser(result.UserName);
            telemetry.SetClassIds(result.ClassIds);
            telemetry.SetQueryDetails(result.Telemetry);
            // The count adds the rows of all groups to the number of bucket counts; groups of 4
            // and 6 rows with 2 bucket counts record 12.
            telemetry.Complete(
                result.Response.Groups.Sum(group => group.Rows.Count) +
                    result.Response.BucketCounts.Count,
                result.Response.Groups.Any(group => group.Truncated));
            return Ok(new LlmAggregateApiResponse
            {
                StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
                Response = result.Response
            });
        }
        catch (Exception exception) when (LlmErrorMapper.Map(exception) is { } mapped)
        {
            ReportFailure(telemetry, mapped);
            return AggregateFailure(
                mapped.HttpStatus,
                mapped.ErrorCode,
                mapped.Message,
                mapped.Errors);
        }
        catch (Exception exception)
        {
            telemetry.RecordException(exception);
            throw;
        }
    }

    /// <summary>
    /// Reads the client description from the X-Seltavan-Llm-Client header. When the action runs
    /// without an HttpContext, as a directly constructed controller would, the client falls back to
    /// LlmClientInfo.Unknown instead of throwing.
    /// </summary>
    private LlmServerTelemetry.LlmOperationScope StartTelemetry(
        string operation,
        string endpoint,
        IEnumerable<int>? classIds = null)
    {
        var client = ControllerContext.HttpContext is { } context
            ? LlmClientInfoParser.Parse(context.Request.Headers["X-Seltavan-Llm-Client"])
            : LlmClientInfo.Unknown;
        // The class ids may be null; actions that learn them later set them through SetClassIds.
        return LlmServerTelemetry.Start(operation, endpoint, classIds, client);
    }

    /// <summary>
    /// Adds the mapped error's details to the telemetry scope and then marks the scope as failed
    /// with the mapped error code.
    /// </summary>
    private static void ReportFailure(
        LlmServerTelemetry.LlmOperationScope telemetry,
        LlmMappedError mapped)
    {
        // Bridge timing is recorded only when both the duration and the failing stage are present;
        // either one alone is dropped.
        if (mapped.BridgeMs is { } bridgeMs &&
            mapped.BridgeFailureStage is { } stage)
            telemetry.SetBridgeFailure(bridgeMs, stage);
        // Queue wait is recorded on its own, whether or not bridge data is present.
        if (mapped.QueueWaitMs is { } queueWaitMs)
            telemetry.SetQueueWait(queueWaitMs);
        // Fail is called after the details are set, so a failure is always recorded even when the
        // mapped error carries no timings.
        telemetry.Fail(mapped.ErrorCode);
    }

    /// <summary>
    /// Returns a 503 failure when the API is disabled or unavailable, and null when the action may
    /// go on; T only picks the response wrapper type so the body matches the action's success
    /// shape.
    /// </summary>
    private IActionResult? GetSurfaceFailure<T>(LlmServerTelemetry.LlmOperationScope telemetry)
    {
        var enabled = _configuration.GetValue(
            "SeltavanConfiguration:LlmApi:Enabled",
            true);
        // Disabled is checked first, so a disabled installation reports DISABLED even when the
        // service is also unavailable.
        if (!enabled)
        {
            telemetry.Fail(DisabledErrorCode);
            return Failure<T>(503, DisabledErrorCode, "Die LLM-API ist für diese Installation deaktiviert.");
        }
        // Availability comes from the shared LlmApiAvailability object, read again on every
        // request.
        if (!_availability.IsAvailable)
        {
            telemetry.Fail(UnavailableErrorCode);
            return Failure<T>(503, UnavailableErrorCode, "Die LLM-API ist derzeit nicht verfügbar.");
        }
        return null;
    }

    /// <summary>
    /// Wraps a result in SeltavanApiResponse with HTTP 200 and the same status written as text in
    /// the body.
    /// </summary>
    private IActionResult Success<T>(T response) => Ok(new SeltavanApiResponse<T>
    {
        StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
        Response = response
    });

    /// <summary>
    /// Sets the real HTTP status and writes the same number as invariant-culture text in the body,
    /// so the body status always equals the HTTP status.
    /// </summary>
    private IActionResult Failure<T>(int httpStatus, string errorCode, string message) =>
        StatusCode(httpStatus, new SeltavanApiResponse<T>
        {
            StatusCode = httpStatus.ToString(CultureInfo.InvariantCulture),
            ErrorCode = errorCode,
            ErrorMessage = message
        });

    /// <summary>
    /// Failure body for Query; Errors stays null unless the mapped error supplies detailed entries.
    /// </summary>
    private IActionResult QueryFailure(
        int httpStatus,
        string errorCode,
        string message,
        IReadOnlyList<LlmQueryErrorResponse>? errors = null) => StatusCode(httpStatus, new LlmQueryApiResponse
        {
            StatusCode = httpStatus.ToString(CultureInfo.InvariantCulture),
            ErrorCode = errorCode,
            ErrorMessage = message,
            Errors = errors
        });

    /// <summary>
    /// Same failure shape as QueryFailure, using the open-view response type.
    /// </summary>
    private IActionResult OpenViewFailure(
        int httpStatus,
        string errorCode,
        string message,
        IReadOnlyList<LlmQueryErrorResponse>? errors = null) => StatusCode(httpStatus, new LlmOpenViewApiResponse
        {
            StatusCode = httpStatus.ToString(CultureInfo.InvariantCulture),
            ErrorCode = errorCode,
            ErrorMessage = message,
            Errors = errors
        });

    /// <summary>
    /// Same failure shape as QueryFailure, using the aggregate response type.
    /// </summary>
    private IActionResult AggregateFailure(
        int httpStatus,
        string errorCode,
        string message,
        IReadOnlyList<LlmQueryErrorResponse>? errors = null) => StatusCode(httpStatus, new LlmAggregateApiResponse
        {
            StatusCode = httpStatus.ToString(CultureInfo.InvariantCulture),
            ErrorCode = errorCode,
            ErrorMessage = message,
            Errors = errors
        });
}
