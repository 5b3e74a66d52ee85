using Microsoft.Data.SqlClient;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmDatabaseConnectionFactory
{
	/// <summary>
	/// Opens the server's Seltavan database without exposing Web.config
	/// connection details through the AI-tool API or model output.
	/// </summary>
	Microsoft.Data.SqlClient.SqlConnection CreateConnection();

	/// <summary>
	/// Narrow-principal connection for the two no-write execution paths: LLM
	/// queries and the internal updatable-AQL wrapper. Every other call site keeps
	/// <see cref="CreateConnection"/>.
	/// </summary>
	Microsoft.Data.SqlClient.SqlConnection CreateReadOnlyConnection();
}
