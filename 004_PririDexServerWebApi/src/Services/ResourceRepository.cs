/*
 * Stores typed settings and raw rows as JSON text in the ResourceData key/value table. Every call
 * opens its own connection through ResourceContext. The plain CRUD and GetItem/SetItem methods use
 * unbounded connections. Create and Update each check whether the row exists and hand off to the
 * other, so either one behaves as an upsert. The link-metadata methods use bounded connections and
 * transactions instead. They keep revision counters, one read from a per-model tag row holding
 * JSON and one from the scalar "LinkMetadata.Revision" row. A model, invalidation or envelope
 * write is committed only when its revision passes those counters.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using System.Text.Json;
using System.Globalization;

namespace PririDex.Server.WebApi.Services;

public class ResourceRepository : IResourceRepository
{
    /// <summary>
    /// The context and path are kept so each operation can open a fresh connection; no connection
    /// is held between calls.
    /// </summary>
    private ResourceContext _context;
    private string _databasePath;
    private readonly string _getByIdSql;
    private readonly string _createSql;
    private readonly string _updateSql;
    private readonly string _deleteSql;
    private readonly string _deleteByPrefixSql;
    /// <summary>
    /// Used both as the SQLite busy timeout and as each command timeout, so a link-metadata call
    /// waits at most about two seconds per step on a locked database.
    /// </summary>
    private const int LinkMetadataTimeoutSeconds = 2;

    public ResourceRepository(ResourceContext context, string databasePath)
    {
        _context = context;
        _databasePath = databasePath;

        _getByIdSql = "SELECT * FROM ResourceData WHERE KeyName = @keyName";
        _createSql = "INSERT INTO ResourceData (KeyName, KeyValue) VALUES (@KeyName, @KeyValue)";
        _updateSql = "UPDATE ResourceData SET KeyValue = @KeyValue WHERE KeyName = @KeyName";
        _deleteSql = "DELETE FROM ResourceData WHERE KeyName = @keyName";
        // The ESCAPE clause pairs with the escaping in DeleteByPrefix, which turns a backslash
        // into the escape character for literal % and _.
        _deleteByPrefixSql = @"DELETE FROM ResourceData WHERE KeyName LIKE @pattern ESCAPE '\'";
    }

    public async Task<ResourceItem> GetByIdAsync(string keyName)
    {
        await using var con = _context.CreateDatabase(_databasePath);

        // Yields null when no row has this key.
        return await con.QueryFirstOrDefaultAsync<ResourceItem>(_getByIdSql, new { keyName });
    }

    public ResourceItem? GetById(string keyName)
    {
        using var con = _context.CreateDatabase(_databasePath);

        return con.QueryFirstOrDefault<ResourceItem>(_getByIdSql, new { keyName });
    }

    /// <summary>
    /// Get the item by the type.
    /// </summary>
    public object? GetItem(Type t)
    {
        object? retVal = null;
        if (t == null)
        {
            throw new ArgumentNullException(nameof(t));
        }

        // The type's full name is the row key, so SetItem(Type, ...) and this method address the
        // same row; a type with no full name uses the empty key.
        var key = t.FullName ?? "";

        using (var con = _context.CreateDatabase(_databasePath))
        {
            var item = con.QueryFirstOrDefault<ResourceItem>(_getByIdSql, new { keyName=key});

            if(item!=null)
            {
                var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase,  WriteIndented = true };
                // Values are stored as camel-case JSON by SetItem, so reading back with the same
                // naming policy restores the properties.
                retVal = JsonSerializer.Deserialize(item.KeyValue, t, jsonOptions);
            }

            return retVal;
        }

    }

    /// <summary>
    /// Get the item by the type.
    /// </summary>
    public object? GetItem(string key, Type t)
    {
        object? retVal = null;
        if (t == null)
        {
            throw new ArgumentNullException(nameof(t));
        }


        using (var con = _context.CreateDatabase(_databasePath))
        {
            var item = con.QueryFirstOrDefault<ResourceItem>(_getByIdSql, new { keyName = key });

            if (item != null)
            {
                var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
                retVal = JsonSerializer.Deserialize(item.KeyValue, t, jsonOptions);
            }

            return retVal;
        }

    }

    /// <summary>
    /// Set the item by key.
    /// </summary>
    public void SetItem(Type t, object? val)
    {
        if (t == null)
        {
            throw new ArgumentNullException(nameof(t));
        }

        var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

        var item = new ResourceItem
        {
            KeyName = t.FullName??"",
            KeyValue = JsonSerializer.Serialize(val, t, jsonOptions)
        };

        // Create falls through to Update when the key already exists, so repeated sets overwrite
        // the earlier value.
        Create(item);

    }

    /// <summary>
    /// Set the item by key.
    /// </summary>
    public void SetItem(string key, Type t, object? val)
    {
        if (t == null)
        {
            throw new ArgumentNullException(nameof(t));
        }

        var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

        var item = new ResourceItem
        {
            KeyName = key,
            KeyValue = JsonSerializer.Serialize(val, t, jsonOptions)
        };

        Create(item);
    }
    public void Create(ResourceItem item)
    {
        // The existence check and the write below each open a separate connection.
        if (GetById(item.KeyName) != null)
        {
            // Update repeats the check, finds the row and runs the UPDATE, so this hand-off ends
            // after one step.
            Update(item);
            return;
        }
        
        using var con = _context.CreateDatabase(_databasePath);
        con.Execute(_createSql, item);
    }

    public void Update(ResourceItem item)
    {
        if (GetById(item.KeyName) == null)
        {
            Create(item);
            return;
        }

        using var con = _context.CreateDatabase(_databasePath);
        con.Execute(_updateSql, item);
    }

    public void Delete(string keyName)
    {
        using var con = _context.CreateDatabase(_databasePath);
        con.Execute(_deleteSql, new { keyName });
    }

    public async Task CreateAsync(ResourceItem item)
    {
        if (await GetByIdAsync(item.KeyName) != null)
        {
            await UpdateAsync(item);
            return;
        }

        await using var con = _context.CreateDatabase(_databasePath);
        await con.ExecuteAsync(_createSql, item);
    }

    public async Task UpdateAsync(ResourceItem item)
    {
        if (await GetByIdAsync(item.KeyName) == null)
        {
            await CreateAsync(item);
            return;
        }

        await using var con = _context.CreateDatabase(_databasePath);
        await con.ExecuteAsync(_updateSql, item);
    }

    public async Task DeleteAsync(string keyName)
    {
        await using var con = _context.CreateDatabase(_databasePath);
        await con.ExecuteAsync(_deleteSql, new { keyName });
    }

    public void DeleteByPrefix(string prefix)
    {
        // The backslash is escaped first so the escapes added for % and _ are not doubled.
        // Example: prefix "a_b%" becomes "a\_b\%" and the pattern "a\_b\%%", which matches only
        // keys starting with the literal text a_b%.
        var escaped = prefix
            .Replace(@"\", @"\\")
            .Replace("%", @"\%")
            .Replace("_", @"\_");
        var pattern = escaped + "%";

        using var con = _context.CreateDatabase(_databasePath);
        con.Execute(_deleteByPrefixSql, new { pattern });
    }

    internal LinkMetadataStoredRows ReadLinkMetadataRows(
        string modelKey,
        string modelTagKey,
        string envelopeKey)
    {
        using var connection = _context.CreateBoundedDatabase(_databasePath, LinkMetadataTimeoutSeconds);
        // A deferred transaction takes no lock until the read, and the single query returns all
        // three rows from one consistent state.
        using var transaction = connection.BeginTransaction(deferred: true);
        var values = connection.Query<ResourceItem>(
            "SELECT KeyName, KeyValue FROM ResourceData WHERE KeyName IN (@modelKey, @modelTagKey, @envelopeKey)",
            new { modelKey, modelTagKey, envelopeKey },
            transaction,
            buffered: true,
            commandTimeout: LinkMetadataTimeoutSeconds)
            .ToDictionary(row => row.KeyName, row => row.KeyValue, StringComparer.Ordinal);
        transaction.Commit();
        // A key with no row leaves its value null in the result.
        values.TryGetValue(modelKey, out var model);
        values.TryGetValue(modelTagKey, out var modelTag);
        values.TryGetValue(envelopeKey, out var envelope);
        return new LinkMetadataStoredRows(model, modelTag, envelope);
    }

    internal bool TryWriteLinkMetadataModel(
        string modelKey,
        string modelJson,
        string modelTagKey,
        string modelTagJson,
        long revision)
    {
        using var connection = _context.CreateBoundedDatabase(_databasePath, LinkMetadataTimeoutSeconds);
        // Without deferred, the transaction takes the write lock when it begins. Another writer
        // therefore can't slip between the revision checks and the upserts, and waits for it are
        // bounded by the busy timeout.
        using var transaction = connection.BeginTransaction();
        var committedTag = ReadTaggedRevision(connection, transaction, modelTagKey);
        var committedGlobal = ReadScalarRevision(connection, transaction, "LinkMetadata.Revision");
        // A model write must beat its own tag and may equal the global revision. Example: tag 3,
        // global 5: revision 5 is accepted, revision 4 is refused as below global, and revision 3
        // is refused as not above the tag.
        if (revision <= committedTag || revision < committedGlobal)
        {
            transaction.Rollback();
            return false;
        }
        // The model and its tag are written in one transaction, so a reader never sees the new
        // model alongside the old tag.
        Upsert(connection, transaction, modelKey, modelJson);
        Upsert(connection, transaction, modelTagKey, modelTagJson);
        transaction.Commit();
        return true;
    }

    internal bool TryWriteLinkMetadataModelInvalidation(
        string modelTagKey,
        string modelTagJson,
        long revision)
    {
        using var connection = _context.CreateBoundedDatabase(_databasePath, LinkMetadataTimeoutSeconds);
        using var transaction = connection.BeginTransaction();
        var committedTag = ReadTaggedRevision(connection, transaction, modelTagKey);
        var committedGlobal = ReadScalarRevision(connection, transaction, "LinkMetadata.Revision");
        // Same rule as a model write, but only the tag row changes, so the stored model stays
        // while its tag records the newer revision.
        if (revision <= committedTag || revision < committedGlobal)
        {
            transaction.Rollback();
            return false;
        }
        Upsert(connection, transaction, modelTagKey, modelTagJson);
        transaction.Commit();
        return true;
    }

    internal bool TryWriteLinkMetadataEnvelope(
        string envelopeKey,
        string envelopeJson,
        long revision)
    {
        using var connection = _context.CreateBoundedDatabase(_databasePath, LinkMetadataTimeoutSeconds);
        using var transaction = connection.BeginTransaction();
        var committedTag = ReadTaggedRevision(connection, transaction, "LinkMetadata.ClassManagerTag");
        var committedGlobal = ReadScalarRevision(connection, transaction, "LinkMetadata.Revision");
        // The rules are reversed from a model write: the envelope may equal the class-manager tag
        // but must exceed the global revision. Example: tag 5, global 5: revision 5 is refused and
        // revision 6 is accepted.
        if (revision < committedTag || revision <= committedGlobal)
        {
            transaction.Rollback();
            return false;
        }
        Upsert(connection, transaction, envelopeKey, envelopeJson);
        // Advancing the global revision in the same commit means a later envelope with the same
        // number is refused.
        Upsert(
            connection,
            transaction,
            "LinkMetadata.Revision",
            revision.ToString(CultureInfo.InvariantCulture));
        transaction.Commit();
        return true;
    }

    internal long ReadHighestLinkMetadataRevision(string modelTagKey, string revisionKey)
    {
        using var connection = _context.CreateBoundedDatabase(_databasePath, LinkMetadataTimeoutSeconds);
        using var transaction = connection.BeginTransaction(deferred: true);
        // Example: a tag row {"revision":4} and a revision row "9" give 9; when both rows are
        // missing the result is 0.
        var value = Math.Max(
            ReadTaggedRevision(connection, transaction, modelTagKey),
            ReadScalarRevision(connection, transaction, revisionKey));
        transaction.Commit();
        return value;
    }

    private static long ReadTaggedRevision(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string key)
    {
        var value = connection.QueryFirstOrDefault<string>(
            "SELECT KeyValue FROM ResourceData WHERE KeyName = @key",
            new { key },
            transaction,
            commandTimeout: LinkMetadataTimeoutSeconds);
        // A missing row or blank text counts as revision 0.
        if (String.IsNullOrWhiteSpace(value))
            return 0;
        try
        {
            using var document = JsonDocument.Parse(value);
            var root = document.RootElement;
            // Both "Revision" and "revision" are accepted, covering either naming policy. Example:
            // {"revision":7} gives 7, and {"Revision":"7"} gives 0 because the value is a string.
            if (root.ValueKind != JsonValueKind.Object ||
                (!root.TryGetProperty("Revision", out var revision) &&
                 !root.TryGetProperty("revision", out revision)))
            {
                return 0;
            }
            return revision.ValueKind == JsonValueKind.Number &&
                   revision.TryGetInt64(out var number) &&
                   number > 0
                ? number
                : 0;
        }
        catch (JsonException)
        {
            // Unparsable JSON counts as revision 0 instead of failing the caller's transaction.
            return 0;
        }
    }

    private static long ReadScalarRevision(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string key)
    {
        var value = connection.QueryFirstOrDefault<string>(
            "SELECT KeyValue FROM ResourceData WHERE KeyName = @key",
            new { key },
            transaction,
            commandTimeout: LinkMetadataTimeoutSeconds);
        // NumberStyles.None allows digits only. "12" gives 12; " 12", "-3", "+5" and a missing row
        // all give 0, as do zero and values beyond Int64.
        return Int64.TryParse(
            value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var number) && number > 0
            ? number
            : 0;
    }

    private static void Upsert(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string key,
        string value)
    {
        // ON CONFLICT on the primary key inserts or replaces in one statement inside the caller's
        // transaction, with no separate existence check.
        connection.Execute(
            @"INSERT INTO ResourceData (KeyName, KeyValue) VALUES (@key, @value)
                ON CONFLICT(KeyName) DO UPDATE SET KeyValue = excluded.KeyValue",
            new { key, value },
            transaction,
            commandTimeout: LinkMetadataTimeoutSeconds);
    }
}
