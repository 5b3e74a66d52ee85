/*
 * Describes a profile card for a request on behalf of a caller, asynchronously and with
 * cancellation.
 */
using System.ComponentModel.DataAnnotations;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmProfileCardService
{
	Task<LlmDescribeProfileCardResponse> DescribeAsync(
		LlmDescribeProfileCardRequest request,
		LlmCallerContext caller,
		CancellationToken cancellationToken);
}
