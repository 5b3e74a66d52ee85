/*
 * Translates exceptions from the LLM query pipeline into an LlmMappedError that carries an HTTP
 * status, a stable error code and a message. Map tests the exception type with a switch
 * expression, and the first matching arm wins; if any of these exception types derive from one
 * another, the more specific arm must stay above the broader one. Bridge failures also pass on
 * their bridge timing and failure stage, and rate limiting passes on its queue wait. Any other
 * exception maps to null, so the caller has to decide what happens to it.
 */
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmErrorMapper
{
    /// <summary>
    /// Every mapped error of a given kind carries one of these codes, so changing a value changes
    /// the code that error reports.
    /// </summary>
    internal const string InvalidQueryErrorCode = "INVALID_QUERY";
    internal const string AccessDeniedErrorCode = "ACCESS_DENIED";
    internal const string NoLegacyClientErrorCode = "NO_LEGACY_CLIENT";
    internal const string BridgeCallbackTimeoutErrorCode = "BRIDGE_CALLBACK_TIMEOUT";
    internal const string BridgePreparationFailedErrorCode = "BRIDGE_PREPARATION_FAILED";
    internal const string QueryTimeoutErrorCode = "QUERY_TIMEOUT";
    internal const string RateLimitedErrorCode = "RATE_LIMITED";
    internal const string NoClientConnectedErrorCode = "NO_CLIENT_CONNECTED";
    internal const string ClientDeliveryFailedErrorCode = "CLIENT_DELIVERY_FAILED";
    /// <summary>
    /// A fixed message that replaces the validation exception's own message and error list when the
    /// E001/E002 arm is taken.
    /// </summary>
    private const string SelectRightDeniedMessage = "Die Abfrage wurde abgelehnt: Keine ausreichende Select-Berechtigung.";

    /// <summary>
    /// A null result means the exception is not one of the types listed below.
    /// </summary>
    internal static LlmMappedError? Map(Exception exception)
    {
        // A validation exception is decided as a whole. If any single error has code E001 or E002,
        // the result is a 403 with the fixed message, and all other errors are dropped. Otherwise
        // MapValidation builds a 400 with the full list. Where an arm has nothing to fill in, the
        // optional positional arguments are passed as null. Only the rate-limited arm sets the
        // last argument, the queue wait.
        return exception switch
        {
            LlmAuthenticationException authenticationException => new LlmMappedError(
                StatusCodes.Status401Unauthorized,
                authenticationException.ErrorCode,
                authenticationException.Message),
            LlmDiscoveryException discovery => new LlmMappedError(
                discovery.HttpStatus,
                discovery.ErrorCode,
                discovery.Message),
            LlmQueryValidationException validationException =>
                validationException.Errors.Any(error => error.Code is "E001" or "E002")
                    ? new LlmMappedError(
                        StatusCodes.Status403Forbidden,
                        AccessDeniedErrorCode,
                        SelectRightDeniedMessage)
                    : MapValidation(validationException),
            LlmQueryAccessDeniedException accessDeniedException => new LlmMappedError(
                StatusCodes.Status403Forbidden,
                AccessDeniedErrorCode,
                accessDeniedException.Message),
            LlmNoLegacyClientException noLegacyClientException => new LlmMappedError(
                StatusCodes.Status409Conflict,
                NoLegacyClientErrorCode,
                noLegacyClientException.Message,
                null,
                noLegacyClientException.BridgeMs,
                noLegacyClientException.FailureStage),
            LlmBridgeTimeoutException bridgeTimeoutException => new LlmMappedError(
                StatusCodes.Status504GatewayTimeout,
                BridgeCallbackTimeoutErrorCode,
                bridgeTimeoutException.Message,
                null,
                bridgeTimeoutException.BridgeMs,
                bridgeTimeoutException.FailureStage),
            LlmQueryBridgeException bridgeException => new LlmMappedError(
                StatusCodes.Status502BadGateway,
                BridgePreparationFailedErrorCode,
                bridgeException.Message,
                null,
                bridgeException.BridgeMs,
                bridgeException.FailureStage),
            LlmSqlTimeoutException timeoutException => new LlmMappedError(
                StatusCodes.Status504GatewayTimeout,
                QueryTimeoutErrorCode,
                timeoutException.Message),
            LlmNoClientConnectedException noClientConnectedException => new LlmMappedError(
                StatusCodes.Status409Conflict,
                NoClientConnectedErrorCode,
                noClientConnectedException.Message),
            LlmOpenViewDeliveryException deliveryException => new LlmMappedError(
                StatusCodes.Status502BadGateway,
                ClientDeliveryFailedErrorCode,
                deliveryException.Message),
            LlmRateLimitedException rateLimitedException => new LlmMappedError(
                StatusCodes.Status429TooManyRequests,
                RateLimitedErrorCode,
                rateLimitedException.Message,
                null,
                null,
                null,
                rateLimitedException.QueueWaitMs),
            _ => null
        };
    }

    /// <summary>
    /// Builds the 400 INVALID_QUERY result with a fixed message, so the caller sees the individual
    /// problems only in the error list.
    /// </summary>
    private static LlmMappedError MapValidation(LlmQueryValidationException validationException)
    {
        // Each validation error keeps its code, path, message and suggestion, in their original
        // order.
        var errors = validationException.Errors
            .Select(error => new LlmQueryErrorResponse(error.Code, error.Path, error.Message, error.Suggestion))
            .ToArray();
        return new LlmMappedError(
            StatusCodes.Status400BadRequest,
            InvalidQueryErrorCode,
            "Die Abfrage ist ungültig.",
            errors);
    }
}
