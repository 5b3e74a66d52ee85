/*
 * Runs engine SQL as one bounded page and shapes the rows for JSON output. ExecuteAsync builds the
 * bounded command, binds its parameters on a read-only connection and hands the reader to
 * MapRowsAsync. MapRowsAsync labels columns from the view settings, converts each value to a
 * JSON-friendly form, sums a rough payload size and flags truncation when the extra fetched row
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Objects;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed class LlmQuerySqlExecutor : ILlmQuerySqlExecutor
{
    private readonly ILlmDatabaseConnectionFactory _connectionFactory;
    private readonly IConfiguration _configuration;

    public LlmQuerySqlExecutor(ILlmDatabaseConnectionFactory connectionFactory, IConfiguration configuration)
    {
        _connectionFactory = connectionFactory;
        _configuration = configuration;
    }

    public async Task<LlmQueryDataPage> ExecuteAsync(
        string engineSql,
        LlmQueryDefinition definition,
        int offset,
        int maxRows,
        CancellationToken cancellationToken)
    {
        // Validation and the read-only check happen here, before any connection is opened.
        var bounded = LlmQuerySqlBuilder.Build(engineSql, definition.FetchPlan, offset, maxRows);
        try
        {
            await using var connection = _connectionFactory.CreateReadOnlyConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = new SqlCommand(bounded.CommandText, connection)
            {
                CommandTimeout = Math.Max(1, _configuration.GetValue("SeltavanConfiguration:LlmApi:QueryTimeoutSeconds", 30)),
            };
            command.Parameters.Add(new SqlParameter("@llmFetchRows", SqlDbType.Int) { Value = bounded.FetchRows });
            // Only the OFFSET/FETCH form contains @llmOffset; the TOP form needs just
            // @llmFetchRows.
            if (bounded.CommandText.Contains("@llmOffset", StringComparison.Ordinal))
            {
                command.Parameters.Add(new SqlParameter("@llmOffset", SqlDbType.Int) { Value = bounded.Offset });
            }

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            return await MapRowsAsync(reader, definition.ViewSettings, maxRows, cancellationToken);
        }
        catch (SqlException ex) when (ex.Number == -2)
        {
            // Error number -2 is the SqlClient command timeout, surfaced as its own exception
            // type.
            throw new LlmSqlTimeoutException(ex);
        }
    }

    /// <summary>
    /// Reader columns are matched to view settings by field name, ignoring case; a match supplies
    /// the name, the display text (falling back to ColName) and the type, otherwise the reader's
    /// own name and field type are used.
    /// </summary>
    internal static async Task<LlmQueryDataPage> MapRowsAsync(
        DbDataReader reader,
        IReadOnlyList<GridViewColumn> viewSettings,
        int maxRows,
        CancellationToken cancellationToken = default)
    {
        var columns = new List<LlmQueryResultColumn>(reader.FieldCount);
        for (var index = 0; index < reader.FieldCount; index++)
        {
            var readerName = reader.GetName(index);
            var viewColumn = viewSettings.FirstOrDefault(item =>
                String.Equals(item.FieldName, readerName, StringComparison.OrdinalIgnoreCase));
            var type = viewColumn?.ColumnType ?? reader.GetFieldType(index);
            columns.Add(new LlmQueryResultColumn(
                viewColumn?.ColName ?? readerName,
                viewColumn?.Display ?? viewColumn?.ColName ?? readerName,
                GetTypeName(type)));
        }

        var rows = new List<object?[]>(maxRows);
        var approximatePayloadBytes = 0L;
        var truncated = false;
        while (await reader.ReadAsync(cancellationToken))
        {
            // The reader is fed maxRows + 1 rows, so the first row past maxRows only sets
            // truncated and is never stored.
            if (rows.Count == maxRows)
            {
                truncated = true;
                break;
            }

            var row = new object?[reader.FieldCount];
            for (var index = 0; index < reader.FieldCount; index++)
            {
                var value = reader.IsDBNull(index) ? null : ToJsonValue(reader.GetValue(index));
                row[index] = value;
                // Nulls are counted too; the running total is checked so it cannot silently wrap.
                approximatePayloadBytes = checked(approximatePayloadBytes + EstimatePayloadBytes(value));
            }

            rows.Add(row);
        }

        return new LlmQueryDataPage(columns, rows, truncated, approximatePayloadBytes);
    }

    /// <summary>
    /// Rough serialized size: strings by UTF-8 byte count, fixed widths for primitives and dates, 0
    /// for anything else; values from ToJsonValue always fall in the listed cases.
    /// </summary>
    private static long EstimatePayloadBytes(object? value) => value switch
    {
        null => 4,
        string text => System.Text.Encoding.UTF8.GetByteCount(text),
        bool => 5,
        byte or short or int => 11,
        long => 20,
        float or double => 24,
        decimal => 31,
        DateTime or DateTimeOffset => 35,
        _ => 0,
    };

    /// <summary>
    /// Nullable types are unwrapped first, so int? gives "integer"; any type not listed, such as
    /// Guid, reports "string".
    /// </summary>
    private static string GetTypeName(Type type) =>
        Nullable.GetUnderlyingType(type) is { } underlying ? GetTypeName(underlying)
        : type == typeof(Boolean) ? "boolean"
        : type == typeof(DateTime) || type == typeof(DateTimeOffset) ? "dateTime"
        : type == typeof(byte[]) ? "binary"
        : type == typeof(Byte) || type == typeof(Int16) || type == typeof(Int32) ? "integer"
        : type == typeof(Int64) ? "long"
        : type == typeof(Single) || type == typeof(Double) ? "double"
        : type == typeof(Decimal) ? "decimal"
        : "string";

    /// <summary>
    /// Primitives and dates pass through unchanged; Guid uses the hyphenated D form, TimeSpan the
    /// invariant c form, byte[] becomes Base64, and anything else its invariant string, or empty if
    /// that is null.
    /// </summary>
    private static object ToJsonValue(object value) => value switch
    {
        string or bool or
        byte or short or int or long or
        float or double or decimal or
        DateTime or DateTimeOffset => value,
        Guid guid => guid.ToString("D", CultureInfo.InvariantCulture),
        TimeSpan timeSpan => timeSpan.ToString("c", CultureInfo.InvariantCulture),
        char c => c.ToString(),
        byte[] bytes => Convert.ToBase64String(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? String.Empty,
    };
}
