using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmSchemaService
{
	/// <summary>
	/// Returns one authenticated caller's schema projection, including
	/// recursive self-reference cross-column names and effective rights.
	/// </summary>
	LlmDescribeSchemaResponse Describe(
		LlmDescribeSchemaRequest request,
		string token);
}
