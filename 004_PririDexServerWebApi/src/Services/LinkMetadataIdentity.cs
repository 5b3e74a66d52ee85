/*
 * Builds a value that identifies which deployment and which database a cached set of link metadata
 * belongs to, and holds copies of that cache's contents. Read combines four parts: a process-wide
 * identity of two assemblies, a fingerprint of the helper executable found through configuration,
 * the server and catalog taken from the connection string, and the single row of GO_DB_VERSION.
 * Because the identity is a record, Matches compares all four parts. CreateGeneration copies them
 * into a generation tag. LinkMetadataCacheSnapshot stores copies of link entries and loaded
 * scopes, and CreateEnvelope packages them with such a tag, a revision and an owner token.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Objects.Seltavan;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Objects;

namespace PririDex.Server.WebApi.Services;

internal sealed record LinkMetadataIdentity(
    string ApplicationIdentity,
    string HelperIdentity,
    string DatabaseTarget,
    LinkMetadataDatabaseStamp Stamp)
{
    /// <summary>
    /// Computed once per process on the first Read. With this constructor, Lazy also caches an
    /// exception from CreateApplicationIdentity and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<string> CachedApplicationIdentity = new(CreateApplicationIdentity);
    /// <summary>
    /// Static and shared by every Read, so the helper file checked on the first successful call
    /// stays pinned for the life of the process.
    /// </summary>
    private static readonly LinkMetadataHelperFingerprint HelperFingerprint = new();

    internal static LinkMetadataIdentity Read(IConfiguration configuration, string connectionString)
    {
        var buildConnection = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // Runs before the helper check and before any connection is opened, so a malformed
        // connection string fails here first.
        var databaseTarget = CreateDatabaseTarget(buildConnection);
        var serviceExe = PririDexServiceCore.GetServiceExe(configuration);
        if (string.IsNullOrWhiteSpace(serviceExe))
        {
            throw new InvalidOperationException("The LinkView helper deployment is unavailable.");
        }

        using var connection = ConnectionManager.CreateConnection(connectionString);
        // The connection is disposed when Read returns, including when parsing throws.
        var stamp = ParseDatabaseStamp(ReadDatabaseStampRows(connection));
        return new LinkMetadataIdentity(
            CachedApplicationIdentity.Value,
            HelperFingerprint.GetIdentity(serviceExe),
            databaseTarget,
            stamp);
    }

    /// <summary>
    /// Accepts exactly one row. All three columns must be present and not null or DBNull, the GUID
    /// and version must have non-blank text, and LAST_UPDATE must be a DateTime. Zero rows, two
    /// rows or a string date all throw. Only the timestamp's Ticks are kept.
    /// </summary>
    internal static LinkMetadataDatabaseStamp ParseDatabaseStamp(ArrayList rows)
    {
        if (rows.Count != 1 ||
            rows[0] is not Hashtable row ||
            !row.ContainsKey("DB_GUID") ||
            !row.ContainsKey("DB_VERSION") ||
            !row.ContainsKey("LAST_UPDATE") ||
            row["DB_GUID"] is null or DBNull ||
            row["DB_VERSION"] is null or DBNull ||
            row["LAST_UPDATE"] is null or DBNull ||
            string.IsNullOrWhiteSpace(row["DB_GUID"]?.ToString()) ||
            string.IsNullOrWhiteSpace(row["DB_VERSION"]?.ToString()) ||
            row["LAST_UPDATE"] is not DateTime updatedAt)
        {
            throw new InvalidOperationException("The LinkView database stamp is incomplete.");
        }

        return new LinkMetadataDatabaseStamp(
            row["DB_GUID"]!.ToString()!,
            row["DB_VERSION"]!.ToString()!,
            updatedAt.Ticks);
    }

    private static ArrayList ReadDatabaseStampRows(IDbConnection connection)
    {
        const string sql = "SELECT \"DB_GUID\", \"DB_VERSION\", \"LAST_UPDATE\" FROM \"GO_DB_VERSION\"";

        var result = new ArrayList();
        var columns = new ArrayList();
        var methods = new ArrayList();
        Exception? error = null;
        // Rows come back as the return value, and failures come back through the ref error. Any
        // reported error discards the rows and raises LinkMetadataUnavailableException.
        var values = ConnectionManager.ReadCollection(
            connection,
            ConnectionManager.GetProvider(),
            sql,
            result,
            ref columns,
            ref methods,
            ref error);

        return error is not null
            ? throw new LinkMetadataUnavailableException()
            : values;
    }

    /// <summary>
    /// The leading 1 is the tag's format number. The tag flattens the stamp into its three fields
    /// next to the caller's epoch and model values.
    /// </summary>
    internal LinkMetadataGenerationTag CreateGeneration(long epoch, string modelToken,
        string modelContentSha256) =>
        new(1, epoch, ApplicationIdentity,
            HelperIdentity, DatabaseTarget, Stamp.DatabaseGuid,
            Stamp.DatabaseVersion, Stamp.LastUpdateTicks, modelToken,
            modelContentSha256);

    /// <summary>
    /// Uses the record's generated equality, which calls Equals on each of the four positional
    /// members.
    /// </summary>
    internal bool Matches(LinkMetadataIdentity other) => Equals(other);

    /// <summary>
    /// Joins the identities of the assembly holding StaticSeltavanResourcesService and the one
    /// holding ClassManager with ':'.
    /// </summary>
    private static string CreateApplicationIdentity()
    {
        var serverAssembly = typeof(StaticSeltavanResourcesService).Assembly;
        var objectModelAssembly = typeof(ClassManager).Assembly;
        return GetAssemblyIdentity(serverAssembly) + ":" +
               GetAssemblyIdentity(objectModelAssembly);
    }

    /// <summary>
    /// Looks for "&lt;name&gt;.dll" under AppContext.BaseDirectory and falls back to the running
    /// executable. If neither file exists, it throws. The result is the manifest module's MVID in
    /// "N" format (32 hex digits, no hyphens), then ':', then the SHA-256 of whichever file was
    /// found.
    /// </summary>
    private static string GetAssemblyIdentity(Assembly assembly)
    {
        var name = assembly.GetName().Name;
        var path = string.IsNullOrWhiteSpace(name)
            ? string.Empty
            : Path.Combine(AppContext.BaseDirectory, name + ".dll");
        if (!File.Exists(path))
        {
            path = Environment.ProcessPath ?? string.Empty;
        }

        return File.Exists(path)
            ? assembly.ManifestModule.ModuleVersionId.ToString("N") + ":" +
              GetFileIdentity(path)
            : throw new InvalidOperationException(
                "The LinkView application deployment identity is unavailable.");
    }

    /// <summary>
    /// Keeps only server and database, so credentials, timeouts and other keys never change the
    /// identity. For example, "Server=db1;Database=Links;User ID=u" becomes "Data
    /// Source=db1;Initial Catalog=Links".
    /// </summary>
    private static string CreateDatabaseTarget(DbConnectionStringBuilder source) =>
        new SqlConnectionStringBuilder
        {
            DataSource = Value(source, "Data Source", "Server"),
            InitialCatalog = Value(source, "Initial Catalog", "Database")
        }.ConnectionString;

    /// <summary>
    /// The first of the keys the connection string sets: SQL Server's keyword or the name ODBC
    /// drivers use for the same thing.
    /// </summary>
    private static string Value(DbConnectionStringBuilder source, params string[] keys) =>
        keys.Select(key => source.TryGetValue(key, out var value) ? value?.ToString() : null)
            .FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? string.Empty;

    /// <summary>
    /// Returns 64 uppercase hex characters. Other processes may still read the file while it is
    /// hashed, but writers are refused.
    /// </summary>
    internal static string GetFileIdentity(string path)
    {
        using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}

/// <summary>
/// Remembers the helper's path, length, write time and identity from the first successful call.
/// Later calls only compare file metadata against those values.
/// </summary>
internal sealed class LinkMetadataHelperFingerprint
{
    private readonly object _gate = new();
    private HelperDeploymentFingerprint? _fingerprint;

    internal string GetIdentity(string path)
    {
        // Normalized, and later compared without regard to case, so relative and absolute
        // spellings of one file match.
        var actualPath = Path.GetFullPath(path);
        lock (_gate)
        {
            var info = new FileInfo(actualPath);
            info.Refresh();
            // Once cached, the file is not hashed again. A different path, a missing file, or a
            // changed length or write time throws, and the cached value is never replaced within
            // this instance.
            if (_fingerprint is not null)
            {
                return !string.Equals(_fingerprint.ActualPath, actualPath,
                           StringComparison.OrdinalIgnoreCase) ||
                       !info.Exists ||
                       _fingerprint.Length != info.Length ||
                       _fingerprint.LastWriteTicks != info.LastWriteTimeUtc.Ticks
                    ? throw new LinkMetadataDeploymentChangedException()
                    : _fingerprint.DurableIdentity;
            }

            if (!info.Exists)
            {
                throw new InvalidOperationException(
                    "The LinkView helper deployment is unavailable.");
            }

            // Captured before reading so the re-check after hashing can detect a write that
            // happened during the read.
            var initialLength = info.Length;
            var initialLastWriteTicks = info.LastWriteTimeUtc.Ticks;
            try
            {
                // Fails for files that are not managed assemblies. The generic catch below turns
                // that into InvalidOperationException.
                var name = AssemblyName.GetAssemblyName(actualPath);
                var durableIdentity = (name.FullName ??
                    throw new BadImageFormatException()) + ":" +
                    LinkMetadataIdentity.GetFileIdentity(actualPath);
                info.Refresh();
                // Caches only when the file is unchanged across the hash. The cached length and
                // time are the values from before the read.
                return !info.Exists || info.Length != initialLength ||
                       info.LastWriteTimeUtc.Ticks != initialLastWriteTicks
                    ? throw new LinkMetadataDeploymentChangedException()
                    : (_fingerprint = new HelperDeploymentFingerprint(actualPath,
                        initialLength, initialLastWriteTicks,
                        durableIdentity)).DurableIdentity;
            }
            catch (LinkMetadataDeploymentChangedException)
            {
                // Rethrown as is, so the generic catch below cannot turn it into "identity
                // unavailable".
                throw;
            }
            catch
            {
                throw new InvalidOperationException(
                    "The LinkView helper deployment identity is unavailable.");
            }
        }
    }

    private sealed record HelperDeploymentFingerprint(
        string ActualPath,
        long Length,
        long LastWriteTicks,
        string DurableIdentity
    );
}

/// <summary>
/// Copies every array it receives and hands out fresh arrays or objects, so neither the code that
/// builds it nor the code that reads it can change its contents. StateRevision is carried through
/// unchanged.
/// </summary>
internal sealed class LinkMetadataCacheSnapshot
{
    private readonly LinkMetadataEntry[] _entries;
    private readonly bool[] _loadedGlobalModes;
    private readonly LinkMetadataParentScope[] _loadedParents;
    private readonly LinkMetadataPairScope[] _queriedPairs;

    internal LinkMetadataCacheSnapshot(long stateRevision,
        LinkMetadataEntry[] entries, bool[] loadedGlobalModes,
        LinkMetadataParentScope[] loadedParents,
        LinkMetadataPairScope[] queriedPairs)
    {
        StateRevision = stateRevision;
        _entries = [.. entries];
        _loadedGlobalModes = [.. loadedGlobalModes];
        _loadedParents = [.. loadedParents];
        _queriedPairs = [.. queriedPairs];
    }

    internal long StateRevision { get; }

    /// <summary>
    /// Converts mutable LinkedClass objects and tuples into the snapshot's own entry and scope
    /// types.
    /// </summary>
    internal static LinkMetadataCacheSnapshot Create(long stateRevision,
        IEnumerable<LinkedClass> entries, IEnumerable<bool> loadedGlobalModes,
        IEnumerable<(int ParentId, bool ShowRecycled)> loadedParents,
        IEnumerable<(int ParentId, int ChildId, bool ShowRecycled)> queriedPairs) =>
        new(stateRevision, entries.Select(LinkMetadataEntry.FromLinkedClass).ToArray(),
            loadedGlobalModes.ToArray(),
            loadedParents.Select(scope => new LinkMetadataParentScope(scope.ParentId,
                scope.ShowRecycled)).ToArray(),
            queriedPairs.Select(scope => new LinkMetadataPairScope(scope.ParentId,
                scope.ChildId, scope.ShowRecycled)).ToArray());

    /// <summary>
    /// Builds new LinkedClass instances on every call, so callers may modify them freely.
    /// </summary>
    internal LinkedClass[] CopyEntries() =>
        _entries.Select(entry => entry.ToLinkedClass()).ToArray();

    internal bool[] CopyLoadedGlobalModes() => [.. _loadedGlobalModes];

    internal (int ParentId, bool ShowRecycled)[] CopyLoadedParents() =>
        _loadedParents.Select(scope => (scope.ParentId, scope.ShowRecycled)).ToArray();

    internal (int ParentId, int ChildId, bool ShowRecycled)[] CopyQueriedPairs() =>
        _queriedPairs.Select(scope => (scope.ParentId, scope.ChildId, scope.ShowRecycled)).ToArray();

    /// <summary>
    /// Gives an independent snapshot with the same revision.
    /// </summary>
    internal LinkMetadataCacheSnapshot Copy() =>
        new(StateRevision, [.. _entries], [.. _loadedGlobalModes],
            [.. _loadedParents], [.. _queriedPairs]);

    /// <summary>
    /// The leading 1 is the envelope's format number. Each array is a fresh copy.
    /// </summary>
    internal LinkMetadataEnvelope CreateEnvelope(LinkMetadataGenerationTag generation,
        long revision, string ownerToken, bool tombstone) =>
        new(1, revision, ownerToken, generation,
            tombstone, [.. _entries], [.. _loadedGlobalModes], [.. _loadedParents], [.. _queriedPairs]);
}

/// <summary>
/// Immutable positional record mirroring the five LinkedClass fields that the cache keeps.
/// </summary>
internal sealed record LinkMetadataEntry(
    int LinkId,
    int ParentId,
    int ChildId,
    string LinkView,
    bool ShowRecycled)
{
    internal static LinkMetadataEntry FromLinkedClass(LinkedClass entry) =>
        new(entry.LinkId, entry.ParentId, entry.ChildId, entry.LinkView, entry.ShowRecycled);

    internal LinkedClass ToLinkedClass() => new()
    {
        LinkId = LinkId,
        ParentId = ParentId,
        ChildId = ChildId,
        LinkView = LinkView,
        ShowRecycled = ShowRecycled
    };
}
