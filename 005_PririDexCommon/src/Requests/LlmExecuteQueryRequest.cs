/*
 * Runs a raw JSON query under a token, optionally paging rows.
 */
namespace PririDex.Common.Requests;

using System.Text.Json;

public sealed record LlmExecuteQueryRequest(
	string Token,
	JsonElement Query,
	int? MaxRows = null,
	int? Offset = null);
