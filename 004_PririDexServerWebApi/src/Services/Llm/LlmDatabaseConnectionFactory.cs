using Microsoft.Data.SqlClient;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Opens connections for LLM work; the encrypt policy is applied to both the normal and the
/// read-only connection strings.
/// </summary>
public sealed class LlmDatabaseConnectionFactory : ILlmDatabaseConnectionFactory
{
    private const string ReadOnlyConnectionStringKey = "SeltavanConfiguration:LlmReadOnlyConnectionString";
    private readonly IConfiguration _configuration;

    public LlmDatabaseConnectionFactory(IConfiguration configuration) => _configuration = configuration;

    public SqlConnection CreateConnection()
        => new(ConnectionManager.ApplyEncryptPolicy(
            _configuration["SeltavanConfiguration:ConnectionString"] ?? throw new InvalidOperationException("SeltavanConfiguration:ConnectionString is missing.")));

    /// <summary>
    /// The warning when no dedicated read-only LLM login is configured;
    /// null when <see cref="ReadOnlyConnectionStringKey"/> is set.
    /// </summary>
    public static string? GetMissingReadOnlyLoginWarning(IConfiguration configuration)
        => string.IsNullOrWhiteSpace(configuration[ReadOnlyConnectionStringKey])
            ? "SeltavanConfiguration:LlmReadOnlyConnectionString is not set: LLM and AI engine SQL runs on the application database login. Set a read-only login to remove the write surface (see docs/observability/llm-api.md)."
            : null;

    /// <summary>
    /// A connection for user-initiated LLM queries: the dedicated read-only login when
    /// SeltavanConfiguration:LlmReadOnlyConnectionString is configured, otherwise exactly
    /// <see cref="CreateConnection"/> (backwards-compatible fallback).
    /// </summary>
    public SqlConnection CreateReadOnlyConnection()
    {
        // When the key is empty or whitespace, this silently falls back to the full application
        // login, which can write; GetMissingReadOnlyLoginWarning reports that case.
        var connectionString = _configuration[ReadOnlyConnectionStringKey];
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return CreateConnection();
        }

        return new SqlConnection(ConnectionManager.ApplyEncryptPolicy(connectionString));
    }
}
