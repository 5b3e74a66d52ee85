/*
 * Runs one aggregate SQL batch on a read-only connection and returns a reader that keeps the
 * connection, command and data reader open for the caller. The SQL is passed through
 * LlmReadOnlySqlGuard.EnsureReadOnly before any connection is created. If a step fails, everything
 * opened so far is disposed. A client timeout is turned into LlmSqlTimeoutException; any other
 * error is rethrown unchanged. On success, disposing the returned reader releases all three
 * objects.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace PririDex.Server.WebApi.Services.Llm;

internal sealed class LlmAggregateSqlBatchRunner : ILlmAggregateSqlBatchRunner
{
    private readonly ILlmDatabaseConnectionFactory _connectionFactory;

    public LlmAggregateSqlBatchRunner(ILlmDatabaseConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    public async Task<ILlmAggregateResultReader> ExecuteAsync(
        LlmAggregateSqlBatch batch,
        int commandTimeoutSeconds,
        CancellationToken cancellationToken)
    {
        LlmReadOnlySqlGuard.EnsureReadOnly(batch.Sql, false, "#llmAgg");

        // These are declared outside the try so both catch blocks can dispose whatever was created
        // before the failure. Either one can still be null when the catch runs.
        SqlConnection? connection = null;
        SqlCommand? command = null;
        try
        {
            connection = _connectionFactory.CreateReadOnlyConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            command = new SqlCommand(batch.Sql, connection)
            {
                CommandTimeout = commandTimeoutSeconds,
            };
            foreach (var parameter in batch.Parameters)
            {
                // Each parameter is added by name and value only, so SqlClient infers the database
                // type from the runtime value.
                command.Parameters.Add(new SqlParameter(parameter.Name, parameter.Value));
            }

            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // From here the returned reader owns the connection, command and data reader, and
            // nothing is disposed in this method.
            return new LlmAggregateSqlDataReader(connection, command, reader);
        }
        catch (SqlException exception) when (IsTimeoutNumber(exception.Number))
        {
            await DisposeFailedCommandAsync(command, connection).ConfigureAwait(false);
            throw new LlmSqlTimeoutException(exception);
        }
        catch
        {
            await DisposeFailedCommandAsync(command, connection).ConfigureAwait(false);
            throw;
        }
    }

    internal static bool IsTimeoutNumber(int number) => number == -2;

    /// <summary>
    /// The command is disposed before the connection it runs on, in the same order the success path
    /// uses.
    /// </summary>
    private static async Task DisposeFailedCommandAsync(SqlCommand? command, SqlConnection? connection)
    {
        if (command is not null)
        {
            await command.DisposeAsync().ConfigureAwait(false);
        }

        if (connection is not null)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }
}

internal sealed class LlmAggregateSqlDataReader : ILlmAggregateResultReader, IAsyncDisposable
{
    private readonly SqlConnection _connection;
    private readonly SqlCommand _command;
    private readonly SqlDataReader _reader;

    public LlmAggregateSqlDataReader(SqlConnection connection, SqlCommand command, SqlDataReader reader)
    {
        _connection = connection;
        _command = command;
        _reader = reader;
    }

    public int FieldCount => _reader.FieldCount;

    public Task<bool> ReadAsync(CancellationToken cancellationToken) => _reader.ReadAsync(cancellationToken);

    public Task<bool> NextResultAsync(CancellationToken cancellationToken)
        => _reader.NextResultAsync(cancellationToken);

    public bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);

    public object GetValue(int ordinal) => _reader.GetValue(ordinal);

    /// <summary>
    /// Disposal goes from the innermost object to the outermost: reader, then command, then
    /// connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _reader.DisposeAsync().ConfigureAwait(false);
        await _command.DisposeAsync().ConfigureAwait(false);
        await _connection.DisposeAsync().ConfigureAwait(false);
    }
}
