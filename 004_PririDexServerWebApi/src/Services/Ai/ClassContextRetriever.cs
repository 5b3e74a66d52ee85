/*
 * Answers a question against one class by embedding the question into a vector query, checking the
 * user's select right first, having the query turned into SQL by a rights-aware client call, and
 * running that SQL against the configured database. RetrieveAsync fixes the order: token check,
 * rights check, query building, SQL rewriting, execution. The rewriting step sends the query as
 * Base64 JSON inside XML and reads Base64 SQL back out of the reply. MapRowsAsync then turns the
 * result columns into one RetrievedObject per object id, keeping each object's nearest row, and
 * sorts them by distance.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using log4net;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>Thrown when the user lacks select rights on the searched class.</summary>
public sealed class ClassAccessDeniedException : InvalidOperationException
{
    public ClassAccessDeniedException(string message) : base(message) { }
}

/// <summary>
/// Loads vectors directly from the customer class table.
/// Select rights are checked (query rewriting) before any vector table is read.
/// </summary>
public sealed class ClassContextRetriever : IClassContextRetriever
{
    private readonly IConfiguration _configuration;
    private readonly IEmbedder _embedder;
    private readonly IVectorQueryXmlBuilder _queryBuilder;
    private readonly ILog _logger = LogManager.GetLogger("ClassContextRetriever");
    private readonly JsonSerializerOptions _serializerOptions = StandardSerializerOptions.GetOptions();

    /// <summary>
    /// All three dependencies are stored as given; none is checked for null here.
    /// </summary>
    public ClassContextRetriever(IConfiguration configuration, IEmbedder embedder, IVectorQueryXmlBuilder queryBuilder)
    {
        _configuration = configuration;
        _embedder = embedder;
        _queryBuilder = queryBuilder;
    }

    /// <summary>
    /// The rights check runs before embedding, so a denied user never triggers an embedding call or
    /// a database read. The rewritten SQL, not the raw query XML, is what gets executed.
    /// </summary>
    public async Task<IReadOnlyList<RetrievedObject>> RetrieveAsync(
        string question,
        int classId,
        string userToken,
        int topK,
        double? maxDistance = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userToken))
            throw new ArgumentException("User token is required.", nameof(userToken));

        EnsureSelectRight(classId, userToken);

        var definition = await PrepareQueryAsync(question, classId, topK, maxDistance, cancellationToken);
        var rightsCheckedSql = await GetRightsCheckedSqlAsync(definition, userToken, cancellationToken);
        return await ExecuteAsync(rightsCheckedSql, definition, classId, cancellationToken);
    }

    /// <summary>
    /// Public so callers can check rights on their own. A null rights result is treated as a
    /// denial, not as permission, and either failure raises ClassAccessDeniedException.
    /// </summary>
    public void EnsureSelectRight(int classId, string userToken)
    {
        var rights = DatamodelService.GetClassRights(_configuration, userToken, true)
            ?? throw new ClassAccessDeniedException("Die Vektorsuche wurde abgelehnt: Die Klassenrechte konnten nicht geprüft werden.");

        if (!ClassRightsAuthorization.HasSelectRight(rights, classId))
            throw new ClassAccessDeniedException($"Die Vektorsuche wurde abgelehnt: Keine Select-Berechtigung für Klasse {classId}.");
    }

    public async Task<VectorQueryDefinition> PrepareQueryAsync(
        string question,
        int classId,
        int topK,
        double? maxDistance = null,
        CancellationToken cancellationToken = default)
    {
        var vector = await _embedder.EmbedAsync(question, cancellationToken);
        return _queryBuilder.Build(classId, vector, topK, maxDistance);
    }

    /// <summary>
    /// Task.Run wraps the synchronous client call. The token is honoured only before the work
    /// starts and at the first check inside it, not while the call is running.
    /// </summary>
    private Task<string> GetRightsCheckedSqlAsync(VectorQueryDefinition definition, string userToken, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var request = new OpenViewAdvancedDtsRequest
            {
                Token = userToken,
                ViewName = "AiVectorSearch",
                ViewQuery = definition.QueryXml,
                ViewSettings = definition.ViewSettings.ToList()
            };

            // The request travels as JSON, then Base64, then XML-escaped text. Base64 output
            // cannot contain XML-special characters, so the escaping only guards the envelope.
            var requestJson = JsonSerializer.Serialize(request, _serializerOptions);
            var base64RequestJson = Convert.ToBase64String(Encoding.UTF8.GetBytes(requestJson));
            var inputXml = "<GETVIEWQUERYSQL>" + SecurityElement.Escape(base64RequestJson) + "</GETVIEWQUERYSQL>";

            string callerError = string.Empty;
            var resultXml = ClientCom.HandleXMLDocument(
                _logger,
                _configuration,
                inputXml,
                userToken,
                string.Empty,
                (string?)null,
                ref callerError);

            // When the first call returns exactly this marker, the request is sent again through
            // the longer overload. Its result replaces the first one, and both calls share the
            // same error variable.
            if (resultXml == "</NOCLIENT>")
            {
                resultXml = ClientCom.HandleXMLDocument(
                    _logger,
                    _configuration,
                    inputXml,
                    userToken,
                    " /DUMMY",
                    string.Empty,
                    "FALSE",
                    ref callerError,
                    30);
            }

            // Any error text from either call aborts the search, even if some XML came back.
            if (!string.IsNullOrWhiteSpace(callerError))
                throw new InvalidOperationException("Die Vektorsuche wurde abgelehnt: " + callerError);

            // Malformed reply XML makes LoadXml throw. A missing or blank SQL node is reported as
            // a preparation failure instead.
            var document = new XmlDocument();
            document.LoadXml(resultXml);
            var sqlNode = document.SelectSingleNode("/QUERYSQL/SQL");
            if (sqlNode == null || string.IsNullOrWhiteSpace(sqlNode.InnerText))
                throw new InvalidOperationException("Die Vektorsuche konnte nicht vorbereitet werden.");

            return Encoding.UTF8.GetString(Convert.FromBase64String(sqlNode.InnerText));
        }, cancellationToken);
    }

    private async Task<IReadOnlyList<RetrievedObject>> ExecuteAsync(string sql, VectorQueryDefinition definition, int classId, CancellationToken cancellationToken)
    {
        // The configuration key must be present; a missing value throws before any connection is
        // opened.
        var connectionString = _configuration["SeltavanConfiguration:ConnectionString"]
            ?? throw new InvalidOperationException("SeltavanConfiguration:ConnectionString missing");

        await using var connection = new SqlConnection(Communication.ConnectionManager.ApplyEncryptPolicy(connectionString));
        await connection.OpenAsync(cancellationToken);

        // The SQL from the rewriting step is executed as is, with no parameters added here. The
        // reader, command and connection stay open until mapping finishes.
        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await MapRowsAsync(reader, definition, classId, cancellationToken);
    }

    internal static async Task<IReadOnlyList<RetrievedObject>> MapRowsAsync(DbDataReader reader, VectorQueryDefinition definition, int classId, CancellationToken cancellationToken = default)
    {
        // Column names map to ordinals case-insensitively. Two result columns whose names differ
        // only in case would make ToDictionary throw.
        var ordinals = Enumerable.Range(0, reader.FieldCount)
            .ToDictionary(index => reader.GetName(index), index => index, StringComparer.OrdinalIgnoreCase);

        // Candidates are tried in order and Any stops at the first hit, so objectIdOrdinal keeps
        // that match. With classId 12 and a primary class 7 in the query XML, the tries are
        // K12_OBJECT_ID, K7_OBJECT_ID, then OBJECT_ID.
        var objectIdCandidates = new List<string> { $"K{classId}_OBJECT_ID" };
        var primaryClassId = XElement.Parse(definition.QueryXml)
            .Element("ResultClasses")?.Elements("CLASS")
            .FirstOrDefault(item => string.Equals((string?)item.Attribute("ISPRIMARY"), "TRUE", StringComparison.OrdinalIgnoreCase))
            ?.Attribute("CLASS_ID")?.Value;
        if (!string.IsNullOrWhiteSpace(primaryClassId))
            objectIdCandidates.Add($"K{primaryClassId}_OBJECT_ID");
        objectIdCandidates.Add("OBJECT_ID");

        var objectIdOrdinal = -1;
        if (!objectIdCandidates.Any(name => ordinals.TryGetValue(name, out objectIdOrdinal)) ||
            !ordinals.TryGetValue("VECTOR_DISTANCE", out var distanceOrdinal))
        {
            throw new InvalidOperationException("Die Vektorsuche lieferte keine Objekt-ID oder Distanz.");
        }

        // If several settings are named GO_SUMMARY, the last one wins. Its ordinal is looked up by
        // FieldName, and -1 means there is no summary.
        var summaryColumn = definition.ViewSettings.LastOrDefault(column =>
            string.Equals(column.ColName, "GO_SUMMARY", StringComparison.OrdinalIgnoreCase));
        var summaryOrdinal = summaryColumn != null && ordinals.TryGetValue(summaryColumn.FieldName, out var summaryFieldOrdinal)
            ? summaryFieldOrdinal
            : -1;

        // When a summary column exists, every column of its ClassId is left out of the display
        // values. Columns with a blank ColName, or missing from the result set, are dropped too.
        var displayFields = definition.ViewSettings
            .Where(column => (summaryColumn == null || column.ClassId != summaryColumn.ClassId) &&
                              !string.IsNullOrWhiteSpace(column.ColName))
            .Select(column => (
                Column: column,
                Found: ordinals.TryGetValue(column.FieldName, out var ordinal),
                Ordinal: ordinal))
            .Where(item => item.Found)
            .ToArray();

        var results = new Dictionary<int, RetrievedObject>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // The id and the distance are parsed with the invariant culture. The display values
            // below use the current culture instead.
            var objectId = Convert.ToInt32(reader.GetValue(objectIdOrdinal), CultureInfo.InvariantCulture);
            var distance = Convert.ToDouble(reader.GetValue(distanceOrdinal), CultureInfo.InvariantCulture);
            // Only the nearest row per object is kept. Rows for object 5 at 0.4, 0.2 and 0.3 keep
            // 0.2. On equal distances the first row stays.
            if (results.TryGetValue(objectId, out var existing) && existing.Distance <= distance)
                continue;

            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in displayFields)
            {
                // Settings sharing a label overwrite each other, so the last one processed wins.
                var label = field.Column.Display ?? field.Column.ColName;
                values[label] = reader.IsDBNull(field.Ordinal)
                    ? null
                    : Convert.ToString(reader.GetValue(field.Ordinal), CultureInfo.CurrentCulture);
            }

            // The display name falls back to "Objekt {id}" when every display value is blank or
            // null.
            var displayName = values.Values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? $"Objekt {objectId}";
            var summary = summaryOrdinal >= 0 && !reader.IsDBNull(summaryOrdinal)
                ? Convert.ToString(reader.GetValue(summaryOrdinal), CultureInfo.CurrentCulture)
                : null;

            results[objectId] = new RetrievedObject(objectId, classId, displayName, distance, summary, values);
        }

        // Results come back in ascending distance order, with one entry per object id.
        return results.Values.OrderBy(item => item.Distance).ToArray();
    }
}
