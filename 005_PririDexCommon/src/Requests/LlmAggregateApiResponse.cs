/*
 * Aggregate API response carrying optional query errors, left out of serialized JSON when null.
 */
namespace PririDex.Common.Requests;

using System.Text.Json.Serialization;

public sealed class LlmAggregateApiResponse : SeltavanApiResponse<LlmAggregateResponse>
{
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyList<LlmQueryErrorResponse>? Errors { get; set; }
}
