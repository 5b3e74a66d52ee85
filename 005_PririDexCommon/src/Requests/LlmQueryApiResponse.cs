namespace PririDex.Common.Requests;

using System.Text.Json.Serialization;

public sealed class LlmQueryApiResponse : SeltavanApiResponse<LlmQueryResponse>
{
	/// <summary>
	/// Omitted from the JSON when null, so clients see no errors field rather than null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyList<LlmQueryErrorResponse>? Errors { get; set; }
}

public sealed class LlmOpenViewApiResponse : SeltavanApiResponse<LlmOpenViewResponse>
{
	/// <summary>
	/// Omitted from the JSON when null, so clients see no errors field rather than null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyList<LlmQueryErrorResponse>? Errors { get; set; }
}
