/*
 * Asks to open a view from a raw JSON query, optionally named.
 */
namespace PririDex.Common.Requests;

using System.Text.Json;

public sealed record LlmOpenViewRequest(
	string Token,
	JsonElement Query,
	string? ViewName = null);
