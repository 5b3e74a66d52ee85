/*
 * Checks that four SQL Server tables used by the view dialogs exist, have the expected primary
 * keys, and that the marker table's two columns match the corresponding columns of the links
 * table. Read runs one catalog query through a command from the factory, and ReadMetadata groups
 * the result rows into one builder per table. Evaluate then applies its checks in a fixed order
 * and returns the first failure as an Invalid status, or Ready. Exceptions caught by
 * IsProviderReadFailure become a ReadFailure status instead of propagating. Evaluate is public and
 * static, so it can check metadata built without a database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Linq;

namespace PririDex.Infrastructure.ViewDialogs;

/// <summary>
/// Reads schema metadata through a factory that returns a fresh command
/// for each attempt. The command is always disposed after the read.
/// </summary>
public sealed class ViewDialogSchemaProbe(Func<IDbCommand> freshCommandFactory)
{
    /// <summary>
    /// Applied to each command before execution.
    /// </summary>
    public const int CommandTimeoutSeconds = 30;

    /// <summary>
    /// Builders are created only for these names, and Evaluate requires each to exist. They must
    /// match the Targets list in MetadataQuery, because ReadMetadata throws DataException on any
    /// other table name, and Read turns that into a read failure.
    /// </summary>
    private static readonly string[] RequiredTableNames =
    [
        "GO_TREE_LINKS",
        "GO_TREE_LINKS_EMPTY",
        "GO_TREEVIEW_SETTINGS",
        "GO_USER_SETTINGS",
    ];

    /// <summary>
    /// The left joins keep at least one row per target: a missing table gives TableExists 0 with
    /// null column fields, and an existing table gives one row per column. KeyOrdinal is the
    /// column's position in the primary key, or 0 when the column is outside it or there is no
    /// primary key. Ordering by TargetOrder, then column_id, keeps each table's rows together.
    /// </summary>
    private const string MetadataQuery = """

WITH Targets (TargetOrder, TableName) AS
(
    SELECT 1, N'GO_TREE_LINKS'
    UNION ALL SELECT 2, N'GO_TREE_LINKS_EMPTY'
    UNION ALL SELECT 3, N'GO_TREEVIEW_SETTINGS'
    UNION ALL SELECT 4, N'GO_USER_SETTINGS'
)
SELECT
    targets.TableName,
    CASE WHEN tables.object_id IS NULL THEN CONVERT(bit, 0) ELSE CONVERT(bit, 1) END AS TableExists,
    columns.name AS ColumnName,
    columns.is_nullable AS IsNullable,
    types.name AS SqlType,
    columns.system_type_id AS SystemTypeId,
    columns.max_length AS MaxLength,
    columns.precision AS NumericPrecision,
    columns.scale AS NumericScale,
    ISNULL(indexColumns.key_ordinal, 0) AS KeyOrdinal
FROM Targets AS targets
LEFT JOIN sys.tables AS tables
    ON tables.object_id = OBJECT_ID(targets.TableName, N'U')
LEFT JOIN sys.columns AS columns
    ON columns.object_id = tables.object_id
LEFT JOIN sys.types AS types
    ON types.user_type_id = columns.user_type_id
   AND types.system_type_id = columns.system_type_id
LEFT JOIN sys.indexes AS primaryKeys
    ON primaryKeys.object_id = tables.object_id
   AND primaryKeys.is_primary_key = 1
LEFT JOIN sys.index_columns AS indexColumns
    ON indexColumns.object_id = primaryKeys.object_id
   AND indexColumns.index_id = primaryKeys.index_id
   AND indexColumns.column_id = columns.column_id
ORDER BY targets.TargetOrder, columns.column_id;
""";

    private readonly Func<IDbCommand> _freshCommandFactory = freshCommandFactory
        ?? throw new ArgumentNullException(nameof(freshCommandFactory));

    public ViewDialogSchemaStatus Read()
    {
        try
        {
            // A null command throws InvalidOperationException, which the filter below catches, so
            // Read returns ReadFailure. The command is disposed when the try block exits.
            using var command = _freshCommandFactory()
                ?? throw new InvalidOperationException("The schema command factory returned no command.");
            command.CommandText = MetadataQuery;
            command.CommandTimeout = CommandTimeoutSeconds;

            // ReadMetadata consumes every row before Evaluate runs, and the reader is disposed
            // before the command because using declarations dispose in reverse order.
            using var reader = command.ExecuteReader();
            return Evaluate(ReadMetadata(reader));
        }
        catch (Exception exception) when (IsProviderReadFailure(exception))
        {
            // No partial metadata is evaluated after a failure, so MarkerTableExists is reported
            // as false here.
            return ViewDialogSchemaStatus.ReadFailure();
        }
    }

    /// <summary>
    /// Every Invalid status carries markerTableExists, so callers learn whether the marker table
    /// exists even when another check fails. Checks run in this order: null or duplicate entries,
    /// required tables present, primary keys, then the marker columns.
    /// </summary>
    public static ViewDialogSchemaStatus Evaluate(IEnumerable<ViewDialogSchemaTableMetadata> metadata)
    {
        if (metadata is null)
        {
            throw new ArgumentNullException(nameof(metadata));
        }

        // Materialised once, so a lazy sequence is enumerated only a single time.
        var metadataList = metadata.ToList();
        // Names are compared case-insensitively, so entries named "go_tree_links" and
        // "GO_TREE_LINKS" count as a duplicate.
        var tables = new Dictionary<string, ViewDialogSchemaTableMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in metadataList)
        {
            if (table is null)
            {
                return ViewDialogSchemaStatus.Invalid("SCHEMA_METADATA_NULL_TABLE");
            }
            if (tables.ContainsKey(table.TableName))
            {
                return ViewDialogSchemaStatus.Invalid("SCHEMA_METADATA_DUPLICATE_TABLE");
            }
            tables.Add(table.TableName, table);
        }
        // Computed before the existence loop so the flag is still reported when some other
        // required table is missing.
        var markerTableExists = tables.TryGetValue("GO_TREE_LINKS_EMPTY", out var emptyMarkerTable) && emptyMarkerTable.Exists;

        // The order of RequiredTableNames decides which missing table is named first. Extra tables
        // in the metadata are ignored.
        foreach (var tableName in RequiredTableNames)
        {
            if (!tables.TryGetValue(tableName, out var table) || !table.Exists)
            {
                return ViewDialogSchemaStatus.Invalid($"SCHEMA_TABLE_MISSING:{tableName}", markerTableExists);
            }
        }

        // Direct indexing cannot fail here because the loop above proved that every required name
        // is present.
        var standardLinks = tables["GO_TREE_LINKS"];
        var emptyMarker = tables["GO_TREE_LINKS_EMPTY"];
        var settings = tables["GO_TREEVIEW_SETTINGS"];
        var userSettings = tables["GO_USER_SETTINGS"];
        // Key order does not matter; ValidatePrimaryKey compares sets.
        var primaryKeyStatus = ValidatePrimaryKey(standardLinks, ["USER_ID", "VIEW", "CLASS_ID"], markerTableExists);
        if (primaryKeyStatus is not null)
        {
            return primaryKeyStatus;
        }
        primaryKeyStatus = ValidatePrimaryKey(emptyMarker, ["USER_ID", "VIEW"], markerTableExists);
        if (primaryKeyStatus is not null)
        {
            return primaryKeyStatus;
        }
        primaryKeyStatus = ValidatePrimaryKey(settings, ["USER", "VIEW", "CLASS_ID"], markerTableExists);
        if (primaryKeyStatus is not null)
        {
            return primaryKeyStatus;
        }
        primaryKeyStatus = ValidatePrimaryKey(userSettings, ["USER_ID", "APPLICATION", "SECTION", "KEY"], markerTableExists);
        if (primaryKeyStatus is not null)
        {
            return primaryKeyStatus;
        }

        // The marker must have exactly two columns, each named USER_ID or VIEW. For example,
        // USER_ID, VIEW, CREATED fails on the count.
        if (emptyMarker.Columns.Count != 2 || emptyMarker.Columns.Any(column =>
            !string.Equals(column.Name, "USER_ID", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(column.Name, "VIEW", StringComparison.OrdinalIgnoreCase)))
        {
            return ViewDialogSchemaStatus.Invalid("SCHEMA_MARKER_COLUMNS_INVALID", markerTableExists);
        }

        var standardUser = FindColumn(standardLinks, "USER_ID");
        var standardView = FindColumn(standardLinks, "VIEW");
        var markerUser = FindColumn(emptyMarker, "USER_ID");
        var markerView = FindColumn(emptyMarker, "VIEW");
        if (standardUser is null || standardView is null || markerUser is null || markerView is null)
        {
            return ViewDialogSchemaStatus.Invalid("SCHEMA_MARKER_COLUMNS_MISSING", markerTableExists);
        }
        // Marker columns must be non-nullable and match the links columns in type, length,
        // precision and scale. The links columns' nullability is not compared.
        if (markerUser.IsNullable || markerView.IsNullable
            || ColumnsDiffer(standardUser, markerUser) || ColumnsDiffer(standardView, markerView))
        {
            return ViewDialogSchemaStatus.Invalid("SCHEMA_MARKER_COLUMNS_MISMATCH", markerTableExists);
        }

        // Ready reports MarkerTableExists as true, which holds here because the marker table
        // passed every check.
        return ViewDialogSchemaStatus.Ready();
    }

    /// <summary>
    /// Column ordinals are resolved once by name before any row is read.
    /// </summary>
    private static IReadOnlyList<ViewDialogSchemaTableMetadata> ReadMetadata(IDataReader reader)
    {
        var tableOrdinal = reader.GetOrdinal("TableName");
        var existsOrdinal = reader.GetOrdinal("TableExists");
        var columnNameOrdinal = reader.GetOrdinal("ColumnName");
        var nullableOrdinal = reader.GetOrdinal("IsNullable");
        var sqlTypeOrdinal = reader.GetOrdinal("SqlType");
        var typeIdOrdinal = reader.GetOrdinal("SystemTypeId");
        var maxLengthOrdinal = reader.GetOrdinal("MaxLength");
        var precisionOrdinal = reader.GetOrdinal("NumericPrecision");
        var scaleOrdinal = reader.GetOrdinal("NumericScale");
        var keyOrdinal = reader.GetOrdinal("KeyOrdinal");

        // Builders for every required table exist before any row arrives, so a table with no rows
        // still yields metadata with Exists false and no columns.
        var builders = RequiredTableNames.ToDictionary(
            name => name,
            name => new TableBuilder(name),
            StringComparer.OrdinalIgnoreCase);

        while (reader.Read())
        {
            // A null table name becomes an empty string, matches no builder, and ends in the
            // unknown-table exception.
            var tableName = Convert.ToString(reader.GetValue(tableOrdinal), CultureInfo.InvariantCulture) ?? string.Empty;
            if (!builders.TryGetValue(tableName, out var builder))
            {
                throw new DataException("The metadata query returned an unknown table.");
            }
            // Overwritten on each row, but all rows for one table carry the same TableExists
            // value.
            builder.Exists = reader.GetBoolean(existsOrdinal);

            // A null column name marks a missing table, or one with no columns, so no column is
            // added for that row.
            if (reader.IsDBNull(columnNameOrdinal))
            {
                continue;
            }

            var columnName = Convert.ToString(reader.GetValue(columnNameOrdinal), CultureInfo.InvariantCulture) ?? string.Empty;
            var sqlType = Convert.ToString(reader.GetValue(sqlTypeOrdinal), CultureInfo.InvariantCulture) ?? string.Empty;
            var column = new ViewDialogSchemaColumnMetadata(
                columnName,
                sqlType,
                Convert.ToInt32(reader.GetValue(typeIdOrdinal), CultureInfo.InvariantCulture),
                Convert.ToInt32(reader.GetValue(maxLengthOrdinal), CultureInfo.InvariantCulture),
                Convert.ToByte(reader.GetValue(precisionOrdinal), CultureInfo.InvariantCulture),
                Convert.ToByte(reader.GetValue(scaleOrdinal), CultureInfo.InvariantCulture),
                reader.GetBoolean(nullableOrdinal));
            builder.Columns.Add(column);

            // KeyOrdinal 0 means the column is outside the primary key. For example, a key on
            // (USER_ID, VIEW) gives those columns 1 and 2.
            var keyPosition = Convert.ToInt32(reader.GetValue(keyOrdinal), CultureInfo.InvariantCulture);
            if (keyPosition > 0)
            {
                builder.Keys.Add(new KeyColumn(keyPosition, column.Name));
            }
        }

        // Returns one entry for each required table.
        return builders.Values
            .Select(builder => builder.ToMetadata())
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Returns null when the key matches; otherwise returns an Invalid status. A table with no
    /// columns is reported as missing columns before keys are compared. The key passes only with
    /// equal counts, no case-insensitive duplicates on either side, and equal sets. For example,
    /// actual [USER_ID, VIEW, view] against expected [USER_ID, VIEW, CLASS_ID] has count 3 on both
    /// sides, but its set has only 2 entries, so it fails.
    /// </summary>
    private static ViewDialogSchemaStatus? ValidatePrimaryKey(
        ViewDialogSchemaTableMetadata table,
        IReadOnlyList<string> expected,
        bool markerTableExists)
    {
        if (table.Columns.Count == 0)
        {
            return ViewDialogSchemaStatus.Invalid($"SCHEMA_COLUMNS_MISSING:{table.TableName}", markerTableExists);
        }

        var actual = table.PrimaryKeyColumns.ToList();
        var actualSet = new HashSet<string>(actual, StringComparer.OrdinalIgnoreCase);
        var expectedSet = new HashSet<string>(expected, StringComparer.OrdinalIgnoreCase);
        if (actual.Count != expected.Count || actualSet.Count != actual.Count
            || expectedSet.Count != expected.Count || !actualSet.SetEquals(expectedSet))
        {
            return ViewDialogSchemaStatus.Invalid($"SCHEMA_PRIMARY_KEY_INVALID:{table.TableName}", markerTableExists);
        }
        return null;
    }

    /// <summary>
    /// Returns null when no column matches; SingleOrDefault throws if two columns match
    /// case-insensitively.
    /// </summary>
    private static ViewDialogSchemaColumnMetadata? FindColumn(ViewDialogSchemaTableMetadata table, string name)
    {
        return table.Columns.SingleOrDefault(column =>
            string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Nullability is not part of this comparison; Evaluate checks it separately for the marker
    /// columns.
    /// </summary>
    private static bool ColumnsDiffer(
        ViewDialogSchemaColumnMetadata left,
        ViewDialogSchemaColumnMetadata right)
    {
        return !AreSqlTypesEquivalent(left, right)
            || left.MaxLength != right.MaxLength
            || left.Precision != right.Precision
            || left.Scale != right.Scale;
    }

    /// <summary>
    /// Equal type names also need equal system type ids. Otherwise only decimal and numeric count
    /// as equivalent, in either order. For example, decimal(18,2) and numeric(18,2) pass here, and
    /// ColumnsDiffer still compares their precision and scale.
    /// </summary>
    private static bool AreSqlTypesEquivalent(
        ViewDialogSchemaColumnMetadata left,
        ViewDialogSchemaColumnMetadata right)
    {
        if (string.Equals(left.SqlType, right.SqlType, StringComparison.OrdinalIgnoreCase))
        {
            return left.SystemTypeId == right.SystemTypeId;
        }

        var leftIsDecimalFamily = string.Equals(left.SqlType, "decimal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(left.SqlType, "numeric", StringComparison.OrdinalIgnoreCase);
        var rightIsDecimalFamily = string.Equals(right.SqlType, "decimal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(right.SqlType, "numeric", StringComparison.OrdinalIgnoreCase);
        return leftIsDecimalFamily && rightIsDecimalFamily;
    }

    /// <summary>
    /// DataException and InvalidOperationException both derive from SystemException, so any
    /// SystemException-derived exception raised during the read, including one from the Convert
    /// calls, becomes a read failure.
    /// </summary>
    private static bool IsProviderReadFailure(Exception exception)
    {
        return exception is DataException or InvalidOperationException or SystemException;
    }

    /// <summary>
    /// Collects one table's existence flag, columns and key positions while rows stream in;
    /// ToMetadata turns them into the immutable metadata.
    /// </summary>
    private sealed class TableBuilder(string tableName)
    {
        public string TableName { get; } = tableName;
        public bool Exists { get; set; }
        public List<ViewDialogSchemaColumnMetadata> Columns { get; } = [];
        public List<KeyColumn> Keys { get; } = [];

        public ViewDialogSchemaTableMetadata ToMetadata()
        {
            // Sorting by ordinal lists the key columns in declared key order.
            var primaryKey = Keys
                .OrderBy(key => key.Ordinal)
                .Select(key => key.Name);
            return new ViewDialogSchemaTableMetadata(TableName, Exists, Columns, primaryKey);
        }
    }

    /// <summary>
    /// Pairs a column name with its position in the primary key.
    /// </summary>
    private sealed class KeyColumn(int ordinal, string name)
    {
        public int Ordinal { get; } = ordinal;
        public string Name { get; } = name;
    }
}

/// <summary>One strict metadata row; SqlType and numeric facets are retained.</summary>
public sealed class ViewDialogSchemaColumnMetadata
{
    /// <summary>
    /// Name and sqlType must not be null; the numeric facets are stored exactly as given.
    /// </summary>
    public ViewDialogSchemaColumnMetadata(
        string name,
        string sqlType,
        int systemTypeId,
        int maxLength,
        byte precision,
        byte scale,
        bool isNullable)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        SqlType = sqlType ?? throw new ArgumentNullException(nameof(sqlType));
        SystemTypeId = systemTypeId;
        MaxLength = maxLength;
        Precision = precision;
        Scale = scale;
        IsNullable = isNullable;
    }

    public string Name { get; }
    public string SqlType { get; }
    public int SystemTypeId { get; }
    public int MaxLength { get; }
    public byte Precision { get; }
    public byte Scale { get; }
    public bool IsNullable { get; }
}

/// <summary>
/// The constructor copies columns and key names into read-only lists, rejecting null columns and
/// null or empty key names.
/// </summary>
public sealed class ViewDialogSchemaTableMetadata
{
    public ViewDialogSchemaTableMetadata(
        string tableName,
        bool exists,
        IEnumerable<ViewDialogSchemaColumnMetadata> columns,
        IEnumerable<string> primaryKeyColumns)
    {
        TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
        if (columns is null)
        {
            throw new ArgumentNullException(nameof(columns));
        }
        if (primaryKeyColumns is null)
        {
            throw new ArgumentNullException(nameof(primaryKeyColumns));
        }
        // Copied into lists, so later changes to the source sequences do not affect this object.
        var columnList = columns.ToList();
        if (columnList.Any(column => column is null))
        {
            throw new ArgumentException("Columns cannot contain null items.", nameof(columns));
        }
        var keyList = primaryKeyColumns.ToList();
        if (keyList.Any(string.IsNullOrEmpty))
        {
            throw new ArgumentException("Key columns cannot be empty.", nameof(primaryKeyColumns));
        }

        Exists = exists;
        Columns = columnList.AsReadOnly();
        PrimaryKeyColumns = keyList.AsReadOnly();
    }

    public string TableName { get; }
    public bool Exists { get; }
    public IReadOnlyList<ViewDialogSchemaColumnMetadata> Columns { get; }
    public IReadOnlyList<string> PrimaryKeyColumns { get; }
}

/// <summary>Immutable outcome of a schema check.</summary>
public sealed class ViewDialogSchemaStatus
{
    /// <summary>
    /// The constructor is private, so statuses come only from the three factory methods below.
    /// </summary>
    private ViewDialogSchemaStatus(bool schemaReady, bool markerTableExists, bool readFailed, string reason)
    {
        SchemaReady = schemaReady;
        MarkerTableExists = markerTableExists;
        ReadFailed = readFailed;
        Reason = reason;
    }

    public bool SchemaReady { get; }
    public bool MarkerTableExists { get; }
    public bool ReadFailed { get; }
    public string Reason { get; }

    /// <summary>
    /// The only status with SchemaReady true; its Reason is READY.
    /// </summary>
    internal static ViewDialogSchemaStatus Ready() => new(true, true, false, "READY");
    internal static ViewDialogSchemaStatus Invalid(string reason, bool markerTableExists = false)
        => new(false, markerTableExists, false, reason);
    /// <summary>
    /// The only status with ReadFailed true.
    /// </summary>
    internal static ViewDialogSchemaStatus ReadFailure()
        => new(false, false, true, "SCHEMA_METADATA_READ_FAILED");
}
