/*
 * Creates the table GO_TREE_LINKS_EMPTY when it is absent and runs that creation from a hosted
 * service at host start. ViewDialogSchemaInitializer calls the provisioner, which opens a
 * connection from the configured connection string. It then executes one SQL batch that checks for
 * the table, takes a lock, checks again and creates the table inside a transaction.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.ViewDialogs {
    /// <summary>
    /// Creates the dedicated view-dialog table when it does not exist yet.
    ///
    /// The empty table mirrors only GO_TREE_LINKS.USER_ID and GO_TREE_LINKS.VIEW.
    /// </summary>
    public sealed class ViewDialogSchemaProvisioner : IViewDialogSchemaProvisioner {
        /// <summary>
        /// The first existence check skips all locking when the table is already there.
        /// sp_getapplock, owned by the transaction, serializes concurrent initializers across
        /// connections and is released at commit or rollback. A negative result (timeout after 15
        /// s, cancellation, deadlock or error) aborts with error 51000. The second check inside the
        /// lock keeps one instance from recreating a table another has just built. SELECT TOP (0)
        /// INTO copies only the USER_ID and VIEW column definitions, with no rows. The composite
        /// primary key then rejects duplicate pairs.
        /// </summary>
        internal const string EnsureSchemaSql = """
IF OBJECT_ID(N'dbo.GO_TREE_LINKS_EMPTY', N'U') IS NOT NULL
    RETURN;

SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRANSACTION;
    DECLARE @lockResult INT;
    EXEC @lockResult = sys.sp_getapplock
        @Resource = N'PririDex.GO_TREE_LINKS_EMPTY.Schema',
        @LockMode = N'Exclusive',
        @LockOwner = N'Transaction',
        @LockTimeout = 15000;
    IF @lockResult < 0
        THROW 51000, 'Could not acquire the view-dialog schema initialization lock.', 1;

    IF OBJECT_ID(N'dbo.GO_TREE_LINKS_EMPTY', N'U') IS NULL
    BEGIN
        IF OBJECT_ID(N'dbo.GO_TREE_LINKS', N'U') IS NULL
            THROW 51001, 'GO_TREE_LINKS is required to initialize the view-dialog schema.', 1;

        SELECT TOP (0) [USER_ID], [VIEW]
        INTO dbo.GO_TREE_LINKS_EMPTY
        FROM dbo.GO_TREE_LINKS;
        ALTER TABLE dbo.GO_TREE_LINKS_EMPTY
            ADD CONSTRAINT PK_GO_TREE_LINKS_EMPTY PRIMARY KEY ([USER_ID], [VIEW]);
    END;
    COMMIT TRANSACTION;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
    THROW;
END CATCH;
""";

        private readonly IConfiguration _configuration;

        public ViewDialogSchemaProvisioner(IConfiguration configuration) {
            _configuration = configuration;
        }

        public async Task EnsureSchemaAsync(CancellationToken cancellationToken) {
            // A missing connection string fails fast with InvalidOperationException, which the
            // initializer logs.
            string connectionString = _configuration["SeltavanConfiguration:ConnectionString"]
                ?? throw new System.InvalidOperationException("SeltavanConfiguration:ConnectionString is missing.");
            await using SqlConnection connection = new SqlConnection(
                ConnectionManager.ApplyEncryptPolicy(connectionString));
            await connection.OpenAsync(cancellationToken);
            await using SqlCommand command = connection.CreateCommand();
            command.CommandText = EnsureSchemaSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// One idempotent initialization per host start. Failures are logged instead of stopping the API.
    /// </summary>
    public sealed class ViewDialogSchemaInitializer : IHostedService {
        private readonly IViewDialogSchemaProvisioner _provisioner;
        private readonly ILogger<ViewDialogSchemaInitializer> _logger;

        public ViewDialogSchemaInitializer(
            IViewDialogSchemaProvisioner provisioner,
            ILogger<ViewDialogSchemaInitializer> logger) {
            _provisioner = provisioner;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken) {
            try {
                await _provisioner.EnsureSchemaAsync(cancellationToken);
            } catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            } catch (System.Exception exception) {
                _logger.LogError(exception,
                    "GO_TREE_LINKS_EMPTY could not be initialized. View-dialog saving remains subject to the schema check.");
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) {
            return Task.CompletedTask;
        }
    }
}
