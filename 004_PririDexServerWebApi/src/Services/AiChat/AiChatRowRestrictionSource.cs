/*
 * Computes a revision string that changes when the row-level rights data for a set of groups
 * changes. GetRevision reads three sources over one connection. Class right conditions and group
 * rows are filtered by the group ids in SQL, while class-rights view definitions are read in full
 * and kept only when their name ends with one of the group ids. Each row becomes a tagged,
 * pipe-separated line. Digest sorts the lines before hashing, so the order in which the database
 * returns rows does not affect the result.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.AiChat;

internal sealed class AiChatRowRestrictionSource : IAiChatRowRestrictionSource
{
    private const int CommandTimeoutSeconds = 15;
    /// <summary>
    /// The {0} placeholder is filled by ReadRows with a parameterised IN list.
    /// </summary>
    private const string ConditionsSql =
        "SELECT \"CLASS_ID\", \"UG_OBJECT_ID\", \"CONDITION_FIELD\", \"CONDITION_VALUE\" " +
        "FROM \"GO_CLASS_RIGHT_CONDITIONS\" " +
        "WHERE \"UG_OBJECT_ID\" IN ({0})";
    private const string ConnectorsSql =
        "SELECT * FROM \"AUTH_GROUPS\" WHERE \"OBJECT_ID\" IN ({0})";
    /// <summary>
    /// Not filtered by group. The escaped underscore in LIKE matches literally, and group matching
    /// happens in code by name suffix.
    /// </summary>
    private const string ViewsSql =
        "SELECT \"VIEW_NAME\", \"VIEW_ID\", \"QUERY\" " +
        "FROM \"GO_VIEW_DEFINITION\" " +
        "WHERE \"VIEW_NAME\" LIKE '$CLSRIGHTS\\_%' ESCAPE '\\'";

    private IConfiguration _configuration;

    public AiChatRowRestrictionSource(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string GetRevision(IReadOnlyList<int> groupIds)
    {
        var lines = new List<string>();
        // With no groups, the result is the digest of an empty line set, and the database is not
        // touched.
        if (groupIds.Count == 0)
        {
            return Digest(lines);
        }

        // A missing connection string becomes empty and is passed on unchanged.
        var connectionString = _configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")
            ?? string.Empty;
        using var connection = ConnectionManager.CreateConnection(connectionString);

        // Suffixes are built with the invariant culture, so group 12 gives "_12".
        var groupSuffixes = groupIds
            .Select(id => "_" + id.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);

        ReadRows(connection, ConditionsSql, groupIds, reader =>
        {
            lines.Add($"c|{Text(reader, "CLASS_ID")}|{Text(reader, "UG_OBJECT_ID")}|" +
                $"{Text(reader, "CONDITION_FIELD")}|{Text(reader, "CONDITION_VALUE")}");
        });
        // Only OBJECT_ID and CN_CONDITION are used from the SELECT *; a missing column reads as
        // empty instead of failing.
        ReadRows(connection, ConnectorsSql, groupIds, reader =>
        {
            lines.Add($"a|{Text(reader, "OBJECT_ID")}|{Text(reader, "CN_CONDITION")}");
        });
        ReadRows(connection, ViewsSql, null, reader =>
        {
            var name = Text(reader, "VIEW_NAME");
            if (!groupSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.Ordinal)))
            {
                return;
            }

            // The view query is hashed separately, so the line stays short but still changes
            // whenever the query text changes.
            lines.Add($"v|{name}|{Text(reader, "VIEW_ID")}|" +
                Convert.ToHexString(SHA256.HashData(Bytes(reader, "QUERY"))));
        });

        return Digest(lines);
    }

    /// <summary>
    /// Lines are sorted ordinally and joined with newlines before SHA-256. The result is 64
    /// uppercase hex characters.
    /// </summary>
    internal static string Digest(IEnumerable<string> lines)
    {
        var canonical = string.Join("\n", lines.Order(StringComparer.Ordinal));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// With groupIds, the template's {0} is replaced by the IN clause and its parameters are
    /// attached. With null, the template runs unchanged and no parameters are added.
    /// </summary>
    private static void ReadRows(
        IDbConnection connection,
        string sqlTemplate,
        IReadOnlyList<int>? groupIds,
        Action<IDataRecord> onRow)
    {
        var parameters = new System.Collections.ArrayList();
        var sql = sqlTemplate;
        if (groupIds is not null)
        {
            var (inClause, groupParameters) = DatamodelService.BuildIntInList(groupIds);
            parameters = groupParameters;
            sql = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                sqlTemplate,
                inClause);
        }

        using var command = ConnectionManager.CreateCommandObject(
            connection,
            ConnectionManager.GetProvider(),
            sql);
        // Each of the three queries gets its own 15-second timeout.
        command.CommandTimeout = CommandTimeoutSeconds;
        foreach (IDataParameter parameter in parameters)
        {
            command.Parameters.Add(parameter);
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            onRow(reader);
        }
    }

    /// <summary>
    /// Column lookup ignores case and returns -1 when the column is absent, which Text and Bytes
    /// treat like NULL.
    /// </summary>
    private static int Ordinal(IDataRecord record, string name)
    {
        for (var i = 0; i < record.FieldCount; i++)
        {
            if (string.Equals(record.GetName(i), name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A missing column or a NULL gives an empty string, so such rows still produce a line.
    /// </summary>
    private static string Text(IDataRecord record, string name)
    {
        var ord = Ordinal(record, name);
        return ord >= 0 && !record.IsDBNull(ord)
            ? Convert.ToString(record.GetValue(ord), System.Globalization.CultureInfo.InvariantCulture) ?? ""
            : "";
    }

    /// <summary>
    /// Binary values are returned as stored; any other type is converted to invariant text and
    /// UTF-8 encoded.
    /// </summary>
    private static byte[] Bytes(IDataRecord record, string name)
    {
        var ord = Ordinal(record, name);
        if (ord < 0 || record.IsDBNull(ord))
        {
            return Array.Empty<byte>();
        }

        var value = record.GetValue(ord);
        return value as byte[] ??
            Encoding.UTF8.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
    }
}
