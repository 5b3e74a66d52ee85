/*
 * Creates the API key table at host startup and records the outcome in the shared
 * LlmApiAvailability. The initializer calls the provisioner once in StartAsync, then marks
 * availability on success. On any exception it marks it unavailable and reports the failure to
 * telemetry. It does not rethrow, so the host keeps starting even when the schema step fails.
 */
namespace PririDex.Server.WebApi.Services.Llm
{
    public sealed class LlmApiKeySchemaProvisioner(ILlmDatabaseConnectionFactory connectionFactory) : ILlmApiKeySchemaProvisioner
    {
        /// <summary>
        /// The script runs only when the table is missing, so it can run on every start; an
        /// existing table is left as it is and never altered. TOKEN_HASH is unique and CHAR(64),
        /// and the index on user plus CREATED DESC matches the per-user listing order.
        /// </summary>
        internal const string EnsureSchemaSql = """
IF OBJECT_ID(N'dbo.GO_LLM_API_KEY', N'U') IS NULL
BEGIN
	CREATE TABLE dbo.GO_LLM_API_KEY
	(
		OBJECT_ID INT IDENTITY(1,1) NOT NULL
			CONSTRAINT PK_GO_LLM_API_KEY PRIMARY KEY,
		USR_OBJECT_ID INT NOT NULL,
		LABEL NVARCHAR(200) NOT NULL,
		TOKEN_HASH CHAR(64) NOT NULL,
		CREATED DATETIME2(7) NOT NULL,
		EXPIRES DATETIME2(7) NOT NULL,
		REVOKED BIT NOT NULL
			CONSTRAINT DF_GO_LLM_API_KEY_REVOKED DEFAULT (0),
		LAST_USED DATETIME2(7) NULL,
		CONSTRAINT UQ_GO_LLM_API_KEY_TOKEN_HASH UNIQUE (TOKEN_HASH)
	);

	CREATE INDEX IX_GO_LLM_API_KEY_USER
		ON dbo.GO_LLM_API_KEY (USR_OBJECT_ID, CREATED DESC);
END;
""";

        public async Task EnsureSchemaAsync(CancellationToken cancellationToken)
        {
            await using var connection = connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = EnsureSchemaSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    public sealed class LlmApiKeySchemaInitializer(
        ILlmApiKeySchemaProvisioner provisioner,
        LlmApiAvailability availability) : Microsoft.Extensions.Hosting.IHostedService
    {
        internal const string SchemaUnavailableErrorCode = "SCHEMA_UNAVAILABLE";

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // The using block disposes telemetry on both paths, after Complete or Fail.
            using var telemetry = LlmServerTelemetry.Start(
                "key_schema",
                nameof(LlmApiKeySchemaInitializer));

            try
            {
                await provisioner.EnsureSchemaAsync(cancellationToken);
                availability.MarkAvailable();
                telemetry.Complete(1);
            }
            catch (Exception exception)
            {
                // The reason names the table rather than the exception text, and the exception
                // goes only to Capture.
                availability.MarkUnavailable("GO_LLM_API_KEY could not be initialized.");
                telemetry.Fail(SchemaUnavailableErrorCode);
                LlmServerTelemetry.Capture(
                    exception,
                    "key_schema");
            }
        }

        /// <summary>
        /// Nothing is started that needs stopping, so shutdown does no work.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
