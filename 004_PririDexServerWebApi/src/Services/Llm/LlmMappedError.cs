/*
 * Carries an error mapped for the LLM API: an HTTP status, an error code and a message, plus
 * optional per-query errors and details on bridge timing and failure stage.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.Llm;

internal sealed record LlmMappedError(int HttpStatus, string ErrorCode, string Message, IReadOnlyList<LlmQueryErrorResponse>? Errors = null, long? BridgeMs = null, string? BridgeFailureStage = null, long? QueueWaitMs = null);
