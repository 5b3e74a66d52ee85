/*
 * Ensures a SQL Server table of per-class add restrictions exists, creating it with a primary key
 * on CLASS_ID when OBJECT_ID finds no user table of that name. The provisioner reads the
 * connection string from configuration, passes it through ConnectionManager.ApplyEncryptPolicy,
 * opens a connection for the single call and runs the batch. The hosted initializer calls the
 * provisioner once at host start. It rethrows only cancellation caused by the host's token and
 * logs every other failure, so startup continues without the table.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.ClassLocks;

/// <summary>
/// Creates the runtime lock table if it is still missing.
/// </summary>
public sealed class ClassLockSchemaProvisioner : IClassLockSchemaProvisioner {
    /// <summary>
    /// The IF guard makes the batch idempotent: when the table already exists nothing runs, so
    /// repeated startups or repeated calls are harmless.
    /// </summary>
    internal const string EnsureSchemaSql = """
        IF OBJECT_ID(N'dbo.GO_CLASS_ADD_RESTRICTIONS', N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.GO_CLASS_ADD_RESTRICTIONS
            (
                CLASS_ID NUMERIC(10,0) NOT NULL
                    CONSTRAINT PK_GO_CLASS_ADD_RESTRICTIONS PRIMARY KEY,
                FORBID_ADD_AS_COPY VARCHAR(2) NULL,
                FORBID_NEW_MENU VARCHAR(2) NULL
            );
        END;
        """;

    private readonly IConfiguration _configuration;

    public ClassLockSchemaProvisioner (IConfiguration configuration) {
        _configuration = configuration;
    }

    public async Task EnsureSchemaAsync (CancellationToken cancellationToken) {
        // A missing key throws here before any connection is opened; when called from the
        // initializer, this surfaces as the logged error rather than a startup failure.
        string connectionString = _configuration["SeltavanConfiguration:ConnectionString"]
            ?? throw new InvalidOperationException ("SeltavanConfiguration:ConnectionString is missing.");
        await using SqlConnection connection = new SqlConnection (ConnectionManager.ApplyEncryptPolicy (connectionString));
        await connection.OpenAsync (cancellationToken);
        await using SqlCommand command = connection.CreateCommand ();
        command.CommandText = EnsureSchemaSql;
        await command.ExecuteNonQueryAsync (cancellationToken);
    }
}

/// <summary>
/// Startup warm-up. Provisioning failures are visible in logs but do not tear
/// down the application.
/// </summary>
public sealed class ClassLockSchemaInitializer : IHostedService {
    private readonly IClassLockSchemaProvisioner _provisioner;
    private readonly ILogger<ClassLockSchemaInitializer> _logger;

    public ClassLockSchemaInitializer (
        IClassLockSchemaProvisioner provisioner,
        ILogger<ClassLockSchemaInitializer> logger) {
        _provisioner = provisioner;
        _logger = logger;
    }

    public async Task StartAsync (CancellationToken cancellationToken) {
        // Cancellation is rethrown only when this start token was cancelled; an
        // OperationCanceledException raised for any other reason falls through to the general
        // catch and is only logged.
        try {
            await _provisioner.EnsureSchemaAsync (cancellationToken);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (Exception ex) {
            _logger.LogError (
                ex,
                "GO_CLASS_ADD_RESTRICTIONS could not be initialized. Class creation locks stay inactive until the table exists.");
        }
    }

    /// <summary>
    /// Nothing needs releasing at stop, because the provisioner disposes its connection and command
    /// within each call.
    /// </summary>
    public Task StopAsync (CancellationToken cancellationToken) {
        return Task.CompletedTask;
    }
}
