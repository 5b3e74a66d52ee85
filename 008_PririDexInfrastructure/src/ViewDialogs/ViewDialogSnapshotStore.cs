/*
 * Reads groups of view-dialog settings rows into keyed snapshot records, using commands from a
 * caller-supplied factory. Each public Capture method builds a fixed set of parameterized SELECTs
 * and runs each through ReadRecord, which copies every row and column into a record whose Exists
 * flag shows whether any row came back. OrderCapturedRecords then sorts the records by key with
 * ordinal comparison. When lockReads is true, every SELECT carries UPDLOCK and HOLDLOCK table
 * hints, and each command must arrive enlisted in a Serializable transaction on its own
 * connection. LockAuthenticatedUser must also run first: it pins the connection and transaction
 * that all later commands must reuse. When lockReads is false, no hints are added, no transaction
 * checks run, and the Capture methods need no anchor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using PririDex.Common.DisplaySettings;
using PririDex.Common.DisplaySettings.Bridge;

namespace PririDex.Infrastructure.ViewDialogs;
/// <summary>
/// Captures relevant rows without opening or owning provider connections.
/// </summary>
public sealed class ViewDialogSnapshotStore
{
    /// <summary>
    /// Applied to each command in CreateCommand, so the 30-second limit covers one query, not a
    /// whole Capture call.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;
    /// <summary>
    /// Together with the section and key constants below, this forms the application/section/key
    /// triple that filters every preference query through ShowDisplayNameParameters and
    /// CaptureShowDisplayName.
    /// </summary>
    private const string ShowDisplayNameApplication = "IXVONIXClient";
    private const string ShowDisplayNameSection = "DisplaySettings";
    private const string ShowDisplayNameKey = "ShowDisplayName";

    /// <summary>
    /// Invoked once per query. Under lockReads the returned command must already carry its
    /// connection and transaction. This class only sets text, timeout and parameters, and disposes
    /// the command after reading.
    /// </summary>
    private readonly Func<IDbCommand> _freshCommandFactory;
    /// <summary>
    /// All four owner ids are checked positive in the constructor. They may be equal; the IN lists
    /// then just repeat a value.
    /// </summary>
    private readonly int _currentUserId;
    private readonly int _viewSettingsOwnerId;
    private readonly int _ixvonixOwnerId;
    private readonly int _treeFallbackOwnerId;
    /// <summary>
    /// Gates the two GO_TREE_LINKS_EMPTY reads in CaptureSharedTreeView.
    /// </summary>
    private readonly bool _markerSchemaPresent;
    /// <summary>
    /// One switch controls the lock hints, the transaction checks in CreateCommand and the anchor
    /// requirement in RequireLockAnchor.
    /// </summary>
    private readonly bool _lockReads;

    /// <summary>
    /// Set only after a successful LockAuthenticatedUser. From then on, CreateCommand rejects any
    /// command whose connection or transaction differs by reference from the pinned pair.
    /// </summary>
    private bool _authenticatedUserLocked;
    /// <summary>
    /// The pinned pair, copied from the observed fields once the anchor read succeeds.
    /// </summary>
    private IDbConnection? _lockedProviderConnection;
    private IDbTransaction? _lockedTransaction;
    /// <summary>
    /// Overwritten by every command CreateCommand validates under lockReads, so these always
    /// describe the most recent read.
    /// </summary>
    private IDbConnection? _observedProviderConnection;
    private IDbTransaction? _observedTransaction;

    public ViewDialogSnapshotStore(
        Func<IDbCommand> freshCommandFactory,
        int currentUserId,
        int viewSettingsOwnerId,
        int ixvonixOwnerId,
        int treeFallbackOwnerId,
        bool markerSchemaPresent,
        bool lockReads)
    {
        _freshCommandFactory = freshCommandFactory ?? throw new ArgumentNullException(nameof(freshCommandFactory));
        // Zero or negative ids throw ArgumentOutOfRangeException naming the offending parameter,
        // e.g. treeFallbackOwnerId 0.
        _currentUserId = RequirePositiveId(currentUserId, nameof(currentUserId));
        _viewSettingsOwnerId = RequirePositiveId(
            viewSettingsOwnerId,
            nameof(viewSettingsOwnerId));
        _ixvonixOwnerId = RequirePositiveId(ixvonixOwnerId, nameof(ixvonixOwnerId));
        _treeFallbackOwnerId = RequirePositiveId(
            treeFallbackOwnerId,
            nameof(treeFallbackOwnerId));
        _markerSchemaPresent = markerSchemaPresent;
        _lockReads = lockReads;
    }

    /// <summary>
    /// Locks the unconditional authenticated-user anchor as the first mutating snapshot read.
    /// </summary>
    public ViewDialogSnapshotRecord LockAuthenticatedUser()
    {
        // Without lockReads, CreateCommand never records a connection or transaction, so there
        // would be nothing to pin; the call throws instead.
        if (!_lockReads)
        {
            throw new InvalidOperationException(
                "LockAuthenticatedUser requires lockReads.");
        }

        // Clear any earlier unlocked observation so this call proves its own
        // caller-visible connection and transaction.
        _observedProviderConnection = null;
        _observedTransaction = null;

        // Reads the current user's USERS row with the lock hints. Under HOLDLOCK that row stays
        // locked until the caller's transaction ends.
        var anchor = ReadRecord(
            $"anchor/users/{_currentUserId.ToString(CultureInfo.InvariantCulture)}",
            $"SELECT \"OBJECT_ID\" AS \"OBJECT_ID\" FROM \"USERS\"{LockHint()} WHERE \"OBJECT_ID\" = @currentUserId ORDER BY \"OBJECT_ID\"",
            new SnapshotParameter(
                "@currentUserId",
                DbType.Int32,
                _currentUserId));
        // Exists is true for one or more rows. Zero rows, or two rows for the same OBJECT_ID, both
        // fail here.
        if (!anchor.Exists || anchor.Rows.Count != 1)
        {
            throw new InvalidOperationException(
                "The authenticated user anchor is missing.");
        }
        // CreateCommand stored the anchor read's connection and transaction in these fields; they
        // become the pair that all later reads must match.
        if (_observedProviderConnection is null || _observedTransaction is null)
        {
            throw new InvalidOperationException(
                "The authenticated user anchor did not retain a provider transaction.");
        }

        // From here on, CreateCommand compares each new command against this pair by reference.
        _lockedProviderConnection = _observedProviderConnection;
        _lockedTransaction = _observedTransaction;
        _authenticatedUserLocked = true;
        return anchor;
    }

    /// <summary>
    /// Returns six records, or eight with markers. These are tree links for the fallback and
    /// current owners, the non-null EXPAND_LEVEL rows for both owners in one record, class-0 tree
    /// settings for each owner, and view settings rows for three owners in one record. Missing rows
    /// still yield a record with Exists false.
    /// </summary>
    public IReadOnlyList<ViewDialogSnapshotRecord> CaptureSharedTreeView(string viewName)
    {
        // Checked before any query, so no locking read can run ahead of the anchor.
        RequireLockAnchor();
        // Only rejects blank names; the value is used untrimmed in both record keys and query
        // parameters.
        var validatedViewName = RequireViewName(viewName);
        // List order does not matter, since OrderCapturedRecords re-sorts by key. Ordinally
        // "shared/tree-links-empty/..." sorts before "shared/tree-links/..." because '-' precedes
        // '/', and "tree-links" precedes "tree-view-...".
        var records = new List<ViewDialogSnapshotRecord>
        {
            ReadTreeLinks(
                $"shared/tree-links/fallback/{_treeFallbackOwnerId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}",
                _treeFallbackOwnerId,
                validatedViewName),
            ReadTreeLinks(
                $"shared/tree-links/current/{_currentUserId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}",
                _currentUserId,
                validatedViewName),
            ReadRecord(
                $"shared/tree-view-depth-candidates/current-{_currentUserId.ToString(CultureInfo.InvariantCulture)}-tree-fallback-{_treeFallbackOwnerId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}",
                $"SELECT \"USER\" AS \"USER_ID\", \"VIEW\", \"CLASS_ID\", \"EXPAND_LEVEL\" FROM \"GO_TREEVIEW_SETTINGS\"{LockHint()} WHERE \"USER\" IN (@currentUserId, @treeFallbackOwnerId) AND \"VIEW\" = @viewName AND \"EXPAND_LEVEL\" IS NOT NULL ORDER BY \"USER\", \"VIEW\", \"CLASS_ID\"",
                new SnapshotParameter("@currentUserId", DbType.Int32, _currentUserId),
                new SnapshotParameter("@treeFallbackOwnerId", DbType.Int32, _treeFallbackOwnerId),
                new SnapshotParameter("@viewName", DbType.String, validatedViewName)),
            ReadRecord(
                $"shared/tree-view-settings/fallback-{_treeFallbackOwnerId.ToString(CultureInfo.InvariantCulture)}/class-0/{validatedViewName}",
                $"SELECT \"USER\" AS \"USER_ID\", \"VIEW\", \"CLASS_ID\", \"DISPLAY_MASK\", \"EXPAND_LEVEL\", \"SORT_MASK\", \"SORT_ORDER\", \"SORT_BY_CLASS\", \"DATETIME_FORMAT\", \"TIME_FORMAT\", \"DATE_FORMAT\", \"OPEN_LINK_LIST\", \"SPLITTER_POSITION\", \"LINK_SPLITTER_POSITION\", \"DEFAULT_COPY_ACTION\" FROM \"GO_TREEVIEW_SETTINGS\"{LockHint()} WHERE \"USER\" = @treeFallbackOwnerId AND \"VIEW\" = @viewName AND \"CLASS_ID\" = @classId ORDER BY \"USER\", \"VIEW\", \"CLASS_ID\"",
                new SnapshotParameter("@treeFallbackOwnerId", DbType.Int32, _treeFallbackOwnerId),
                new SnapshotParameter("@viewName", DbType.String, validatedViewName),
                new SnapshotParameter("@classId", DbType.Int32, 0)),
            ReadRecord(
                $"shared/tree-view-settings/current-{_currentUserId.ToString(CultureInfo.InvariantCulture)}/class-0/{validatedViewName}",
                $"SELECT \"USER\" AS \"USER_ID\", \"VIEW\", \"CLASS_ID\", \"DISPLAY_MASK\", \"EXPAND_LEVEL\", \"SORT_MASK\", \"SORT_ORDER\", \"SORT_BY_CLASS\", \"DATETIME_FORMAT\", \"TIME_FORMAT\", \"DATE_FORMAT\", \"OPEN_LINK_LIST\", \"SPLITTER_POSITION\", \"LINK_SPLITTER_POSITION\", \"DEFAULT_COPY_ACTION\" FROM \"GO_TREEVIEW_SETTINGS\"{LockHint()} WHERE \"USER\" = @currentUserId AND \"VIEW\" = @viewName AND \"CLASS_ID\" = @classId ORDER BY \"USER\", \"VIEW\", \"CLASS_ID\"",
                new SnapshotParameter("@currentUserId", DbType.Int32, _currentUserId),
                new SnapshotParameter("@viewName", DbType.String, validatedViewName),
                new SnapshotParameter("@classId", DbType.Int32, 0)),
            ReadRecord(
                $"shared/view-settings/current-{_currentUserId.ToString(CultureInfo.InvariantCulture)}-view-settings-{_viewSettingsOwnerId.ToString(CultureInfo.InvariantCulture)}-ixvonix-{_ixvonixOwnerId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}",
                $"SELECT \"USER_ID\", \"VIEWNAME\", \"TAB_PAGES\", \"USE_ABLAGE_SORT\", \"SPLITTER_POSITION\", \"LINK_SPLITTER_POSITION\", \"SHOW_LINKLIST_AS_GRID\", \"OPEN_NODES_LL\", \"NEWEST_REVISION\", \"VIEW_TYPE\", \"EFFECTIVE_DATE_ONLY\", \"TREEFILTER\", \"SHOW_CLASS_ICON\", \"SHOW_STATUS_ICON\", \"HORIZONZALVIEW\", \"HOPTOOBJECT\", \"HOPOBJECT\", \"GO_USEDOCK\" FROM \"GO_VIEW_SETTINGS\"{LockHint()} WHERE \"USER_ID\" IN (@currentUserId, @viewSettingsOwnerId, @ixvonixOwnerId) AND \"VIEWNAME\" = @viewName ORDER BY \"USER_ID\", \"VIEWNAME\"",
                new SnapshotParameter("@currentUserId", DbType.Int32, _currentUserId),
                new SnapshotParameter("@viewSettingsOwnerId", DbType.Int32, _viewSettingsOwnerId),
                new SnapshotParameter("@ixvonixOwnerId", DbType.Int32, _ixvonixOwnerId),
                new SnapshotParameter("@viewName", DbType.String, validatedViewName))
        };

        // Empty-list markers are only read when their schema is present.
        if (_markerSchemaPresent)
        {
            // Appended only when markerSchemaPresent is true; otherwise the result holds the six
            // records built above.
            records.Add(ReadTreeLinksEmpty(
                $"shared/tree-links-empty/fallback/{_treeFallbackOwnerId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}",
                _treeFallbackOwnerId,
                validatedViewName));
            records.Add(ReadTreeLinksEmpty(
                $"shared/tree-links-empty/current/{_currentUserId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}",
                _currentUserId,
                validatedViewName));
        }
        // Sorting gives callers a key order that does not depend on how the list was built.
        return OrderCapturedRecords(records);
    }

    /// <summary>
    /// Returns four records for one class: display-mask rows for that class across all users, tree
    /// settings rows whose VIEW matches the class-defaults pattern, and the current and fallback
    /// owners' rows for this view and class.
    /// </summary>
    public IReadOnlyList<ViewDialogSnapshotRecord> CaptureTreeClass(
        string viewName,
        int classId)
    {
        RequireLockAnchor();
        var validatedViewName = RequireViewName(viewName);
        // Class 0 is rejected here, while CaptureSharedTreeView queries class 0 through a literal
        // parameter.
        var validatedClassId = RequirePositiveId(classId, nameof(classId));
        var records = new List<ViewDialogSnapshotRecord>
        {
            ReadRecord(
                $"tree/class/defaults/{validatedClassId.ToString(CultureInfo.InvariantCulture)}",
                $"SELECT \"USER_ID\", \"CLASS_ID\", \"DISPLAY_MASK\" FROM \"GO_CLASS_DISPLAYMASK\"{LockHint()} WHERE \"CLASS_ID\" = @classId ORDER BY \"USER_ID\", \"CLASS_ID\"",
                new SnapshotParameter("@classId", DbType.Int32, validatedClassId)),
            ReadRecord(
                $"tree/class/historical-defaults/{validatedClassId.ToString(CultureInfo.InvariantCulture)}",
                $"SELECT S.* FROM \"GO_TREEVIEW_SETTINGS\" S{LockHint()} WHERE S.\"VIEW\" LIKE '_classdefaults_%' ESCAPE '^' AND S.\"CLASS_ID\" = @classId ORDER BY S.\"USER\", S.\"VIEW\", S.\"CLASS_ID\"",
                new SnapshotParameter(
                    "@classId",
                    DbType.Int32,
                    validatedClassId)),
            ReadRecord(
                $"tree/class/personal/{_currentUserId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}/{validatedClassId.ToString(CultureInfo.InvariantCulture)}",
                $"SELECT \"USER\" AS \"USER_ID\", \"VIEW\", \"CLASS_ID\", \"DISPLAY_MASK\", \"EXPAND_LEVEL\", \"SORT_MASK\", \"SORT_ORDER\", \"SORT_BY_CLASS\", \"DATETIME_FORMAT\", \"TIME_FORMAT\", \"DATE_FORMAT\", \"OPEN_LINK_LIST\", \"SPLITTER_POSITION\", \"LINK_SPLITTER_POSITION\", \"DEFAULT_COPY_ACTION\" FROM \"GO_TREEVIEW_SETTINGS\"{LockHint()} WHERE \"USER\" = @currentUserId AND \"VIEW\" = @viewName AND \"CLASS_ID\" = @classId ORDER BY \"USER\", \"VIEW\", \"CLASS_ID\"",
                new SnapshotParameter("@currentUserId", DbType.Int32, _currentUserId),
                new SnapshotParameter("@viewName", DbType.String, validatedViewName),
                new SnapshotParameter("@classId", DbType.Int32, validatedClassId)),
            ReadRecord(
                $"tree/class/tree-fallback/{_treeFallbackOwnerId.ToString(CultureInfo.InvariantCulture)}/{validatedViewName}/{validatedClassId.ToString(CultureInfo.InvariantCulture)}",
                $"SELECT \"USER\" AS \"USER_ID\", \"VIEW\", \"CLASS_ID\", \"DISPLAY_MASK\", \"EXPAND_LEVEL\", \"SORT_MASK\", \"SORT_ORDER\", \"SORT_BY_CLASS\", \"DATETIME_FORMAT\", \"TIME_FORMAT\", \"DATE_FORMAT\", \"OPEN_LINK_LIST\", \"SPLITTER_POSITION\", \"LINK_SPLITTER_POSITION\", \"DEFAULT_COPY_ACTION\" FROM \"GO_TREEVIEW_SETTINGS\"{LockHint()} WHERE \"USER\" = @treeFallbackOwnerId AND \"VIEW\" = @viewName AND \"CLASS_ID\" = @classId ORDER BY \"USER\", \"VIEW\", \"CLASS_ID\"",
                new SnapshotParameter("@treeFallbackOwnerId", DbType.Int32, _treeFallbackOwnerId),
                new SnapshotParameter("@viewName", DbType.String, validatedViewName),
                new SnapshotParameter("@classId", DbType.Int32, validatedClassId))
        };
        // Ordinal key order; e.g. "tree/class/defaults/..." precedes
        // "tree/class/historical-defaults/...".
        return OrderCapturedRecords(records);
    }

    /// <summary>
    /// Returns nine records, all filtered by the same application/section/key triple. These are the
    /// current user's GO_USER_SETTINGS row, the system S_Parameter base and leaf rows, and
    /// U_Parameter base and leaf rows for the ixvonix, current and view-settings owners.
    /// </summary>
    public IReadOnlyList<ViewDialogSnapshotRecord> CaptureShowDisplayName()
    {
        RequireLockAnchor();
        var records = new List<ViewDialogSnapshotRecord>
        {
            ReadRecord(
                $"preference/go-user-settings/current-{_currentUserId.ToString(CultureInfo.InvariantCulture)}",
                $"SELECT \"APPLICATION\", \"SECTION\", \"USER_ID\", \"KEY\", \"VALUE\" FROM \"GO_USER_SETTINGS\"{LockHint()} WHERE \"APPLICATION\" = @application AND \"SECTION\" = @section AND \"KEY\" = @key AND \"USER_ID\" = @currentUserId ORDER BY \"APPLICATION\", \"SECTION\", \"KEY\", \"USER_ID\"",
                new SnapshotParameter("@application", DbType.String, ShowDisplayNameApplication),
                new SnapshotParameter("@section", DbType.String, ShowDisplayNameSection),
                new SnapshotParameter("@key", DbType.String, ShowDisplayNameKey),
                new SnapshotParameter("@currentUserId", DbType.Int32, _currentUserId)),
            ReadSystemParameterBase(),
            ReadSystemParameterLeaf(),
            ReadUserParameterBase(
                $"preference/u-parameter/ixvonix-{_ixvonixOwnerId.ToString(CultureInfo.InvariantCulture)}/base",
                _ixvonixOwnerId),
            ReadUserParameterLeaf(
                $"preference/u-parameter/ixvonix-{_ixvonixOwnerId.ToString(CultureInfo.InvariantCulture)}/leaf",
                _ixvonixOwnerId),
            ReadUserParameterBase(
                $"preference/u-parameter/current-{_currentUserId.ToString(CultureInfo.InvariantCulture)}/base",
                _currentUserId),
            ReadUserParameterLeaf(
                $"preference/u-parameter/current-{_currentUserId.ToString(CultureInfo.InvariantCulture)}/leaf",
                _currentUserId),
            ReadUserParameterBase(
                $"preference/u-parameter/view-settings-{_viewSettingsOwnerId.ToString(CultureInfo.InvariantCulture)}/base",
                _viewSettingsOwnerId),
            ReadUserParameterLeaf(
                $"preference/u-parameter/view-settings-{_viewSettingsOwnerId.ToString(CultureInfo.InvariantCulture)}/leaf",
                _viewSettingsOwnerId)
        };
        return OrderCapturedRecords(records);
    }

    public IReadOnlyList<ViewDialogSnapshotRecord> CaptureXmlCandidate(
        ViewDialogPreparedSourceCandidate candidate)
    {
        // Runs before the null check, so under lockReads without an anchor a null candidate yields
        // InvalidOperationException rather than ArgumentNullException.
        RequireLockAnchor();
        if (candidate is null)
        {
            throw new ArgumentNullException(nameof(candidate));
        }

        // Structured-grid defaults are generated, never selected or saved.
        if (candidate.SourceKind == ViewDialogPreparedSourceKind.StructuredGridDefaults)
        {
            // Generated candidates must name no owner and need a class; e.g. OwnerRole Current or
            // ClassId 0 throws.
            if (candidate.OwnerRole != ViewDialogPreparedSourceOwnerRole.None
                || candidate.ClassId <= 0)
            {
                throw new InvalidOperationException(
                    "Generated metadata must not select a persisted owner and requires a positive class ID.");
            }

            // Just the class id as invariant text, e.g. 42 becomes "42", giving keys such as
            // "metadata/none-0/class/42".
            var inheritanceChain = candidate.ClassId
                .ToString(CultureInfo.InvariantCulture);
            // Subquery for the class's direct super class. The columns query therefore matches the
            // class itself and one level above it, not the whole ancestry.
            var inheritedPredecessorChain =
                $"(SELECT \"SUPER_CLASS_ID\" FROM \"TDM_CLASS\"{LockHint()} WHERE \"CLASS_ID\" = @classId)";
            // SourceKey is never read on this path; the two metadata records depend only on
            // ClassId.
            return OrderCapturedRecords(new[]
            {
                ReadRecord(
                    $"metadata/none-0/class/{inheritanceChain}",
                    $"SELECT \"CLASS_ID\", \"CLASS_NAME\", \"SUPER_CLASS_ID\", \"TABLE_NAME\" FROM \"TDM_CLASS\"{LockHint()} WHERE \"CLASS_ID\" = @classId ORDER BY \"CLASS_ID\"",
                    new SnapshotParameter(
                        "@classId",
                        DbType.Int32,
                        candidate.ClassId)),
                ReadRecord(
                    $"metadata/none-0/columns/{inheritanceChain}",
                    $"SELECT D.* FROM \"TDM_CLASS_DESCRIPTION\" D{LockHint()} WHERE D.\"INDEX_ORDER\" > 0 AND (D.\"CLASS_ID\" = @classId OR D.\"CLASS_ID\" = {inheritedPredecessorChain}) ORDER BY D.\"INDEX_ORDER\", D.\"CLASS_ID\", D.\"COL_NAME\"",
                    new SnapshotParameter(
                        "@classId",
                        DbType.Int32,
                        candidate.ClassId))
            });
        }

        // Resolved before the source key check, so an owner role of None on a persisted kind
        // throws here first.
        var ownerId = ResolveCandidateOwner(candidate.OwnerRole);
        // A null SourceKey becomes empty and is rejected like a blank one, with ArgumentException.
        var sourceKey = RequireViewName(candidate.SourceKey ?? string.Empty);

        // Desktop and Mobile each give a base and leaf record pair, and LegacyGridDefaults gives
        // one record. Any other kind throws, since StructuredGridDefaults already returned above.
        return candidate.SourceKind switch
        {
            ViewDialogPreparedSourceKind.Desktop => OrderCapturedRecords(ReadXmlCandidate(
                "xml/desktop",
                "View_Properties",
                "TN_VIEW_PROPERTIES",
                ownerId,
                sourceKey)),
            ViewDialogPreparedSourceKind.Mobile => OrderCapturedRecords(ReadXmlCandidate(
                "xml/mobile",
                "ViewPropertiesMobile",
                "TN_VIEWPROPERTIESMOBILE",
                ownerId,
                sourceKey)),
            ViewDialogPreparedSourceKind.LegacyGridDefaults => OrderCapturedRecords(new[]
            {
                ReadLegacyGridDefaults(candidate, ownerId, sourceKey),
            }),
            _ => throw new InvalidOperationException(
                "The prepared source kind is not allowed.")
        };
    }

    /// <summary>
    /// Copies the input into a new list, rejects null entries, and sorts by Key ordinally.
    /// List.Sort is not stable, so two records with the same key may come back in either order.
    /// </summary>
    private static IReadOnlyList<ViewDialogSnapshotRecord> OrderCapturedRecords(
        IEnumerable<ViewDialogSnapshotRecord> records)
    {
        if (records is null)
        {
            throw new ArgumentNullException(nameof(records));
        }

        var orderedRecords = records.ToList();
        if (orderedRecords.Any(static record => record is null))
        {
            throw new ArgumentException(
                "Snapshot records cannot contain null items.",
                nameof(records));
        }

        // Order records by their key.
        orderedRecords.Sort((left, right) =>
            StringComparer.Ordinal.Compare(left.Key, right.Key));
        // The list is wrapped read-only, so callers cannot add or reorder records.
        return orderedRecords.AsReadOnly();
    }
    /// <summary>
    /// Reads the TN_USER_SETTINGS rows of the class named U_Parameter for one owner and the
    /// display-name triple. The class id is resolved by name inside the query.
    /// </summary>
    private ViewDialogSnapshotRecord ReadUserParameterBase(
        string key,
        int ownerId) =>
        ReadRecord(
            key,
            $"SELECT S.* FROM \"TN_USER_SETTINGS\" S{LockHint()} WHERE S.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'U_Parameter') AND S.\"GO_USERID\" = @ownerId AND S.\"GO_APPLICATION\" = @application AND S.\"GO_SECTION\" = @section AND S.\"GO_KEY\" = @key ORDER BY S.\"OBJECT_ID\"",
            ShowDisplayNameParameters(ownerId));

    /// <summary>
    /// Same filter as the base read, but returns only the TN_U_PARAMETER columns of rows joined on
    /// OBJECT_ID. Both tables get the lock hint.
    /// </summary>
    private ViewDialogSnapshotRecord ReadUserParameterLeaf(
        string key,
        int ownerId) =>
        ReadRecord(
            key,
            $"SELECT P.* FROM \"TN_U_PARAMETER\" P{LockHint()} INNER JOIN \"TN_USER_SETTINGS\" S{LockHint()} ON S.\"OBJECT_ID\" = P.\"OBJECT_ID\" WHERE S.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'U_Parameter') AND S.\"GO_USERID\" = @ownerId AND S.\"GO_APPLICATION\" = @application AND S.\"GO_SECTION\" = @section AND S.\"GO_KEY\" = @key ORDER BY P.\"OBJECT_ID\"",
            ShowDisplayNameParameters(ownerId));

    private ViewDialogSnapshotRecord ReadSystemParameterBase() =>
        ReadRecord(
            "preference/s-parameter/system-0/base",
            $"SELECT S.* FROM \"TN_SYSTEM_SETTINGS\" S{LockHint()} WHERE S.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'S_Parameter') AND S.\"GO_APPLICATION\" = @application AND S.\"GO_SECTION\" = @section AND S.\"GO_KEY\" = @key ORDER BY S.\"OBJECT_ID\"",
            ShowDisplayNameParameters(ownerId: null));

    /// <summary>
    /// Leaf counterpart of the system base read, joining TN_S_PARAMETER on OBJECT_ID.
    /// </summary>
    private ViewDialogSnapshotRecord ReadSystemParameterLeaf() =>
        ReadRecord(
            "preference/s-parameter/system-0/leaf",
            $"SELECT P.* FROM \"TN_S_PARAMETER\" P{LockHint()} INNER JOIN \"TN_SYSTEM_SETTINGS\" S{LockHint()} ON S.\"OBJECT_ID\" = P.\"OBJECT_ID\" WHERE S.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'S_Parameter') AND S.\"GO_APPLICATION\" = @application AND S.\"GO_SECTION\" = @section AND S.\"GO_KEY\" = @key ORDER BY P.\"OBJECT_ID\"",
            ShowDisplayNameParameters(ownerId: null));

    private SnapshotParameter[] ShowDisplayNameParameters(int? ownerId)
    {
        var parameters = new List<SnapshotParameter>
        {
            new("@application", DbType.String, ShowDisplayNameApplication),
            new("@section", DbType.String, ShowDisplayNameSection),
            new("@key", DbType.String, ShowDisplayNameKey)
        };
        if (ownerId.HasValue)
        {
            parameters.Add(new SnapshotParameter(
                "@ownerId",
                DbType.Int32,
                ownerId.Value));
        }

        return parameters.ToArray();
    }

    /// <summary>
    /// className and leafTable go into the SQL text directly, and the only callers pass fixed
    /// literals; ownerId and sourceKey travel as parameters.
    /// </summary>
    private IReadOnlyList<ViewDialogSnapshotRecord> ReadXmlCandidate(
        string keyPrefix,
        string className,
        string leafTable,
        int ownerId,
        string sourceKey)
    {
        var ownerIdText = ownerId.ToString(CultureInfo.InvariantCulture);
        // Both reads share this array; ReadRecord builds fresh provider parameters from it for
        // each command, so nothing is shared between commands.
        var parameters = new[]
        {
            new SnapshotParameter("@ownerId", DbType.Int32, ownerId),
            new SnapshotParameter("@sourceKey", DbType.String, sourceKey)
        };
        var baseSql = $"SELECT S.* FROM \"TN_USER_SETTINGS\" S{LockHint()} WHERE S.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = '{className}') AND S.\"GO_USERID\" = @ownerId AND S.\"GO_BEZEICHNUNG\" = @sourceKey ORDER BY S.\"OBJECT_ID\"";
        var leafSql = $"SELECT P.* FROM \"{leafTable}\" P{LockHint()} INNER JOIN \"TN_USER_SETTINGS\" S{LockHint()} ON S.\"OBJECT_ID\" = P.\"OBJECT_ID\" WHERE S.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = '{className}') AND S.\"GO_USERID\" = @ownerId AND S.\"GO_BEZEICHNUNG\" = @sourceKey ORDER BY P.\"OBJECT_ID\"";

        // Two records keyed by prefix, part, owner and source key, e.g. "xml/desktop/base/5/Main"
        // and "xml/desktop/leaf/5/Main".
        return new[]
        {
            ReadRecord(
                $"{keyPrefix}/base/{ownerIdText}/{sourceKey}",
                baseSql,
                parameters),
            ReadRecord(
                $"{keyPrefix}/leaf/{ownerIdText}/{sourceKey}",
                leafSql,
                parameters)
        };
    }

    /// <summary>
    /// The source key must exactly match the class id. E.g. ClassId 42 expects "_classdefaults_42",
    /// so "_classdefaults_042" throws before any query runs.
    /// </summary>
    private ViewDialogSnapshotRecord ReadLegacyGridDefaults(
        ViewDialogPreparedSourceCandidate candidate,
        int ownerId,
        string sourceKey)
    {
        // ClassId 0 or below throws ArgumentOutOfRangeException with parameter name "ClassId".
        var validatedClassId = RequirePositiveId(candidate.ClassId, nameof(candidate.ClassId));
        var expectedSourceKey = $"_classdefaults_{validatedClassId.ToString(CultureInfo.InvariantCulture)}";
        if (!string.Equals(sourceKey, expectedSourceKey, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The legacy grid-default source key does not match its prepared class ID.");
        }

        var ownerIdText = ownerId.ToString(CultureInfo.InvariantCulture);
        // Rows are ordered by USER, INDEX and SYS_COLNAME, so the captured column sequence is
        // deterministic.
        return ReadRecord(
            $"legacy-grid-defaults/{ownerIdText}/{sourceKey}",
            $"SELECT G.* FROM \"GO_GRIDVIEW_SETTINGS\" G{LockHint()} WHERE G.\"USER\" = @ownerId AND G.\"VIEW\" = @sourceKey ORDER BY G.\"USER\", G.\"INDEX\", G.\"SYS_COLNAME\"",
            new SnapshotParameter("@ownerId", DbType.Int32, ownerId),
            new SnapshotParameter("@sourceKey", DbType.String, sourceKey));
    }

    /// <summary>
    /// Maps each persisted role to its constructor-supplied id. None or any unlisted role throws.
    /// </summary>
    private int ResolveCandidateOwner(
        ViewDialogPreparedSourceOwnerRole ownerRole) =>
        ownerRole switch
        {
            ViewDialogPreparedSourceOwnerRole.Current => _currentUserId,
            ViewDialogPreparedSourceOwnerRole.ViewSettings => _viewSettingsOwnerId,
            ViewDialogPreparedSourceOwnerRole.IxvonixV2 => _ixvonixOwnerId,
            _ => throw new InvalidOperationException(
                "The prepared source owner role is not allowed for a persisted candidate.")
        };

    /// <summary>
    /// One record of tree links for a single owner and view.
    /// </summary>
    private ViewDialogSnapshotRecord ReadTreeLinks(
        string key,
        int ownerId,
        string viewName) =>
        ReadRecord(
            key,
            $"SELECT \"USER_ID\", \"VIEW\", \"CLASS_ID\" FROM \"GO_TREE_LINKS\"{LockHint()} WHERE \"USER_ID\" = @ownerId AND \"VIEW\" = @viewName ORDER BY \"USER_ID\", \"VIEW\", \"CLASS_ID\"",
            new SnapshotParameter("@ownerId", DbType.Int32, ownerId),
            new SnapshotParameter("@viewName", DbType.String, viewName));

    /// <summary>
    /// Marker rows for a single owner and view; reached only when markerSchemaPresent is true.
    /// </summary>
    private ViewDialogSnapshotRecord ReadTreeLinksEmpty(
        string key,
        int ownerId,
        string viewName) =>
        ReadRecord(
            key,
            $"SELECT \"USER_ID\", \"VIEW\" FROM \"GO_TREE_LINKS_EMPTY\"{LockHint()} WHERE \"USER_ID\" = @ownerId AND \"VIEW\" = @viewName ORDER BY \"USER_ID\", \"VIEW\"",
            new SnapshotParameter("@ownerId", DbType.Int32, ownerId),
            new SnapshotParameter("@viewName", DbType.String, viewName));

    /// <summary>
    /// The single query path for every read. It gets a validated command, binds the parameters, and
    /// copies each row's columns by name and value in reader order. Database nulls come back from
    /// GetValue as DBNull.Value. Zero rows give Exists false with an empty row list.
    /// </summary>
    private ViewDialogSnapshotRecord ReadRecord(
        string key,
        string sql,
        params SnapshotParameter[] parameters)
    {
        // CreateCommand performs the lockReads checks before any SQL is assigned. The using
        // declarations dispose the reader before the command.
        using var command = CreateCommand();
        command.CommandText = sql;

        // Keep all state on the command; never interpolate request text.
        foreach (var parameter in parameters)
        {
            // Every value is bound as an input parameter with an explicit DbType, so the provider
            // does not infer types from values.
            var dbParameter = command.CreateParameter();
            dbParameter.ParameterName = parameter.Name;
            dbParameter.DbType = parameter.Type;
            dbParameter.Direction = ParameterDirection.Input;
            dbParameter.Value = parameter.Value;
            command.Parameters.Add(dbParameter);
        }

        // Executes inside whatever transaction the factory attached; this class never commits or
        // rolls back.
        using var reader = command.ExecuteReader();

        var materializedRows = new List<ViewDialogSnapshotRow>();
        while (reader.Read())
        {
            var fields = new List<ViewDialogSnapshotField>();
            for (var index = 0; index < reader.FieldCount; index++)
            {
                // Null remains authoritative; no COALESCE may synthesize a value.
                fields.Add(new ViewDialogSnapshotField(
                    reader.GetName(index),
                    reader.GetValue(index)));
            }
            materializedRows.Add(new ViewDialogSnapshotRow(fields));
        }

        // Exists is derived from the row count, so an empty result is still returned as a record
        // under its key.
        return new ViewDialogSnapshotRecord(
            key,
            materializedRows.Count > 0,
            materializedRows);
    }

    /// <summary>
    /// Calls the factory, sets the timeout, and under lockReads validates and records the command's
    /// connection and transaction before returning it.
    /// </summary>
    private IDbCommand CreateCommand()
    {
        IDbCommand? command = null;
        try
        {
            // A null factory result throws; command is still null, so the catch block disposes
            // nothing.
            command = _freshCommandFactory()
                ?? throw new InvalidOperationException(
                    "The snapshot command factory returned null.");
            command.CommandTimeout = CommandTimeoutSeconds;

            if (_lockReads)
            {
                var connection = command.Connection;
                var transaction = command.Transaction;
                // All four must hold. E.g. a ReadCommitted transaction, or one whose Connection
                // differs from the command's, throws.
                if (connection is null
                    || transaction is null
                    || transaction.IsolationLevel != IsolationLevel.Serializable
                    || !ReferenceEquals(connection, transaction.Connection))
                {
                    throw new InvalidOperationException(
                        "Locking snapshot reads require the caller-owned Serializable transaction.");
                }

                // After the anchor, a command on the same connection but with a new transaction
                // still fails, since both references must match.
                if (_authenticatedUserLocked
                    && (!ReferenceEquals(connection, _lockedProviderConnection)
                        || !ReferenceEquals(transaction, _lockedTransaction)))
                {
                    throw new InvalidOperationException(
                        "The snapshot command factory changed the authenticated anchor connection or transaction.");
                }

                // Recorded for LockAuthenticatedUser, which reads these right after its anchor
                // query.
                _observedProviderConnection = connection;
                _observedTransaction = transaction;
            }

            return command;
        }
        catch
        {
            // Any failure after the factory call disposes the command before rethrowing, so a
            // half-configured command is not handed back. The bare throw keeps the original stack
            // trace.
            command?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The leading space lets it follow a table name or alias directly, e.g. FROM "USERS" WITH
    /// (UPDLOCK, HOLDLOCK) WHERE. UPDLOCK takes update locks and HOLDLOCK keeps them until the
    /// transaction ends.
    /// </summary>
    private string LockHint() => _lockReads ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;

    /// <summary>
    /// Does nothing when lockReads is false; unlocked captures can run without
    /// LockAuthenticatedUser.
    /// </summary>
    private void RequireLockAnchor()
    {
        if (_lockReads && !_authenticatedUserLocked)
        {
            throw new InvalidOperationException(
                "LockAuthenticatedUser must run before locking snapshot reads.");
        }
    }

    /// <summary>
    /// Returns the value so checks can be used inline in assignments.
    /// </summary>
    private static int RequirePositiveId(int value, string parameterName)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "A positive object identifier is required.");
        }
        return value;
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only names, but does not trim, so " View " passes
    /// unchanged.
    /// </summary>
    private static string RequireViewName(string viewName)
    {
        if (string.IsNullOrWhiteSpace(viewName))
        {
            throw new ArgumentException(
                "A canonical view name is required.",
                nameof(viewName));
        }
        return viewName;
    }

    /// <summary>
    /// Immutable name, type and value triple that ReadRecord turns into a provider parameter per
    /// command.
    /// </summary>
    private sealed class SnapshotParameter
    {
        public SnapshotParameter(string name, DbType type, object? value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; }

        public DbType Type { get; }

        public object? Value { get; }
    }
}
