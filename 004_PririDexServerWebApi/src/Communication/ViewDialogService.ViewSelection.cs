/*
 * Reads and writes a user's remembered selected object for a root view, stored in the HOPTOOBJECT
 * column of GO_VIEW_SETTINGS, but only when the view's runtime grid options have SaveLastSelection
 * set to true. Loading reads that one value for the user's row. Saving checks the view, turns the
 * selection into a storage key, checks the classes and the user's class rights, and then writes
 * inside a serializable transaction. The write updates the user's existing row, or inserts a new
 * row copied from an owner row or from built-in defaults. The file also holds small immutable
 * holder types, plus two exception types; ViewDialogRequestException carries an error code.
 */
using System.Data;
using PririDex.Common.DisplaySettings;
using PririDex.Common.DisplaySettings.Bridge;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.ViewDialogs;
using ViewDialogPreparedSourceCandidate = PririDex.Common.DisplaySettings.Bridge.ViewDialogPreparedSourceCandidate;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Communication;

internal static partial class ViewDialogService
{
    private static readonly string[] SelectionViewColumns =
    {
        "USER_ID",
        "VIEWNAME",
        "TAB_PAGES",
        "USE_ABLAGE_SORT",
        "SPLITTER_POSITION",
        "LINK_SPLITTER_POSITION",
        "SHOW_LINKLIST_AS_GRID",
        "OPEN_NODES_LL",
        "NEWEST_REVISION",
        "VIEW_TYPE",
        "EFFECTIVE_DATE_ONLY",
        "TREEFILTER",
        "SHOW_CLASS_ICON",
        "SHOW_STATUS_ICON",
        "HORIZONZALVIEW",
        "HOPTOOBJECT",
        "HOPOBJECT",
        "GO_USEDOCK"
    };

    internal static ViewSelectionResponse LoadViewSelection(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        StaticSeltavanResourcesService resources,
        LoadViewSelectionRequest request)
    {
        // A view with any link part is rejected here, before the runtime options are resolved or
        // the database is touched.
        ViewDialogViewIdentity identity = ValidateSelectionView(request.View);
        ViewDialogViewOptions runtimeOptions = ResolveRuntimeGridOptions(
            configuration,
            resources,
            request.Token,
            identity,
            request.RuntimeGridViewKey);
        // A null options object or a SaveLastSelection of false or null gives an empty response
        // with Enabled left at its default, and this happens before Authenticate runs.
        if (runtimeOptions?.SaveLastSelection != true)
        {
            return new ViewSelectionResponse();
        }

        (_, int userId) = Authenticate(configuration, request.Token);
        using IDbConnection connection = ConnectionManager.CreateConnection(RequireViewDialogConnectionString(configuration));
        using IDbCommand command = connection.CreateCommand();
        command.CommandTimeout = CommandTimeoutSeconds;
        command.CommandText = "SELECT \"HOPTOOBJECT\" FROM \"GO_VIEW_SETTINGS\" WHERE \"USER_ID\" = @userId AND \"VIEWNAME\" = @viewName";
        AddParameter(command, "@userId", DbType.Int32, userId);
        // Uses the registered view name, as SaveViewSelection does, so both methods address the
        // same row.
        AddParameter(command, "@viewName", DbType.String, ViewSettings.GetRegisteredViewName(identity.ViewName));
        // ExecuteScalar returns null when the user has no row, and DBNull when the row's
        // HOPTOOBJECT is empty; both cases pass null to Parse.
        object rawSelection = command.ExecuteScalar();
        return new ViewSelectionResponse
        {
            Enabled = true,
            Selection = ViewSelectionSnapshot.Parse(
                rawSelection == null || rawSelection is DBNull ? null : Convert.ToString(rawSelection))
        };
    }

    internal static ViewSelectionResponse SaveViewSelection(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        StaticSeltavanResourcesService resources,
        SaveViewSelectionRequest request)
    {
        ViewDialogViewIdentity identity = ValidateSelectionView(request.View);
        ViewDialogViewOptions runtimeOptions = ResolveRuntimeGridOptions(
            configuration,
            resources,
            request.Token,
            identity,
            request.RuntimeGridViewKey);
        if (runtimeOptions?.SaveLastSelection != true)
        {
            return new ViewSelectionResponse();
        }

        // A null selection returns Enabled without writing anything, so a stored selection is
        // neither cleared nor changed.
        if (request.Selection == null)
        {
            return new ViewSelectionResponse { Enabled = true };
        }

        string payload;
        // ToStorageKey runs before authentication and before any connection opens, so a malformed
        // selection fails early with the "selection-invalid" code.
        try
        {
            payload = request.Selection.ToStorageKey();
        }
        catch (InvalidOperationException)
        {
            throw new ViewDialogRequestException("selection-invalid", "The selected object keys are invalid.");
        }

        (_, int userId) = Authenticate(configuration, request.Token);
        string viewName = ViewSettings.GetRegisteredViewName(identity.ViewName);
        using IDbConnection connection = ConnectionManager.CreateConnection(RequireViewDialogConnectionString(configuration));
        using IDbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        // Local command factory: every command it makes is enlisted in the transaction and given
        // the common timeout, and it is passed as a Func to the helpers below.
        IDbCommand fresh() { IDbCommand result = connection.CreateCommand(); result.Transaction = transaction; result.CommandTimeout = CommandTimeoutSeconds; return result; }
        // The root class is always checked; the linked class is added only when a linked object is
        // present.
        int[] requiredClassIds = request.Selection.Linked == null
            ? new[] { request.Selection.Root.ClassId }
            : new[] { request.Selection.Root.ClassId, request.Selection.Linked.ClassId };
        // Distinct covers a root and linked object of the same class, for example class 7 twice
        // becomes [7]; the rights check also gets the ids in ascending order.
        ValidateClasses(resources.ClassManager, requiredClassIds.Distinct().ToArray());
        ValidateClassRights(fresh, userId, requiredClassIds.Distinct().OrderBy(id => id).ToArray());
        // Owner ids are read before the branch because only the insert path uses them as copy
        // sources.
        ViewDialogOwnerIds owners = ReadOwnerIds(fresh);
        if (ReadSelectionViewRow(fresh, userId, viewName) is not null)
        {
            using IDbCommand update = fresh();
            update.CommandText = "UPDATE \"GO_VIEW_SETTINGS\" SET \"HOPTOOBJECT\" = @selection WHERE \"USER_ID\" = @userId AND \"VIEWNAME\" = @viewName";
            AddParameter(update, "@selection", DbType.String, payload);
            AddParameter(update, "@userId", DbType.Int32, userId);
            AddParameter(update, "@viewName", DbType.String, viewName);
            // Exactly one updated row is required; when the count differs, the exception leaves
            // the method before Commit, so the transaction is disposed uncommitted.
            if (update.ExecuteNonQuery() != 1)
            {
                throw new ViewDialogRequestException("selection-row-invalid", "The personal view row is not unique.");
            }
        }
        else
        {
            // Copy order for a first personal row: the view-settings owner's row, then the ixvonix
            // owner's row, then built-in defaults. Only HOPTOOBJECT, USER_ID and VIEWNAME are
            // overwritten, so every other setting is inherited from whichever source matched
            // first.
            Dictionary<string, object> source =
                ReadSelectionViewRow(fresh, owners.ViewSettingsOwnerId, viewName) ??
                ReadSelectionViewRow(fresh, owners.IxvonixOwnerId, viewName) ??
                CreateDefaultSelectionViewRow();
            // The copied row keeps the source's other settings; only the identity columns and the
            // selection are replaced, so an owner row's USER_ID never carries over.
            source["USER_ID"] = userId;
            source["VIEWNAME"] = viewName;
            source["HOPTOOBJECT"] = payload;
            using IDbCommand insert = fresh();
            // Builds a column list in SelectionViewColumns order and matching placeholders @value0
            // to @value17 for the 18 columns.
            insert.CommandText =
                "INSERT INTO \"GO_VIEW_SETTINGS\" (" +
                string.Join(", ", SelectionViewColumns.Select(column => "\"" + column + "\"")) +
                ") VALUES (" +
                string.Join(", ", SelectionViewColumns.Select((_, index) => "@value" + index)) +
                ")";
            for (int index = 0; index < SelectionViewColumns.Length; index++)
            {
                IDbDataParameter parameter = insert.CreateParameter();
                parameter.ParameterName = "@value" + index;
                // Null values, such as TREEFILTER from the defaults, become DBNull; the indexer
                // needs every listed column in source, and both the read rows and the default row
                // contain all of them.
                parameter.Value = source[SelectionViewColumns[index]] ?? DBNull.Value;
                insert.Parameters.Add(parameter);
            }

            if (insert.ExecuteNonQuery() != 1)
            {
                throw new ViewDialogRequestException("selection-row-invalid", "The personal view row could not be created.");
            }
        }

        // Commit is reached only after the update or insert affected exactly one row.
        transaction.Commit();
        // The response parses the stored payload rather than echoing the request object, so the
        // caller sees the selection as it will later be loaded.
        return new ViewSelectionResponse
        {
            Enabled = true,
            Selection = ViewSelectionSnapshot.Parse(payload)
        };
    }

    /// <summary>
    /// Runs the general identity validation first, then allows only the root view: a set
    /// LinkParentClassId, LinkChildClassId or LinkObjectId is refused.
    /// </summary>
    private static ViewDialogViewIdentity ValidateSelectionView(ViewDialogViewIdentity candidate)
    {
        ViewDialogViewIdentity view = ValidateViewIdentity(candidate);
        if (view.LinkParentClassId != null || view.LinkChildClassId != null || view.LinkObjectId != null)
        {
            throw new ViewDialogRequestException("selection-view-invalid", "Saved selection belongs to the root view.");
        }
        return view;
    }

    /// <summary>
    /// Returns null when no row matches, a dictionary keyed by column name when exactly one
    /// matches, and throws when more than one matches; the command comes from the caller's factory,
    /// so it runs in the caller's transaction.
    /// </summary>
    private static Dictionary<string, object> ReadSelectionViewRow(
        Func<IDbCommand> freshCommand,
        int ownerId,
        string viewName)
    {
        using IDbCommand command = freshCommand();
        command.CommandText =
            "SELECT " + string.Join(", ", SelectionViewColumns.Select(column => "\"" + column + "\"")) +
            " FROM \"GO_VIEW_SETTINGS\" WHERE \"USER_ID\" = @userId AND \"VIEWNAME\" = @viewName";
        AddParameter(command, "@userId", DbType.Int32, ownerId);
        AddParameter(command, "@viewName", DbType.String, viewName);
        using IDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var row = new Dictionary<string, object>(StringComparer.Ordinal);
        for (int index = 0; index < SelectionViewColumns.Length; index++)
        {
            // Reader index lines up with SelectionViewColumns because the SELECT lists the columns
            // in that same order; DB nulls are stored as C# null.
            row.Add(SelectionViewColumns[index], reader.IsDBNull(index) ? null : reader.GetValue(index));
        }
        // A second successful Read means the user and view name pair matched more than one row,
        // which is refused rather than copying an arbitrary one.
        if (reader.Read())
        {
            throw new ViewDialogRequestException("selection-row-invalid", "The view row is not unique.");
        }

        return row;
    }

    /// <summary>
    /// Last copy source, used when neither owner has a row; the caller overwrites USER_ID, VIEWNAME
    /// and HOPTOOBJECT, so only the remaining entries reach the table as given here.
    /// </summary>
    private static Dictionary<string, object> CreateDefaultSelectionViewRow()
    {
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["USER_ID"] = 0,
            ["VIEWNAME"] = string.Empty,
            ["TAB_PAGES"] = " ; ; ; ; ; ; ; ; ",
            ["USE_ABLAGE_SORT"] = 0,
            ["SPLITTER_POSITION"] = -1,
            ["LINK_SPLITTER_POSITION"] = -1,
            ["SHOW_LINKLIST_AS_GRID"] = 2,
            ["OPEN_NODES_LL"] = 0,
            ["NEWEST_REVISION"] = 0,
            ["VIEW_TYPE"] = 1,
            ["EFFECTIVE_DATE_ONLY"] = 0,
            ["TREEFILTER"] = null,
            ["SHOW_CLASS_ICON"] = 1,
            ["SHOW_STATUS_ICON"] = 1,
            ["HORIZONZALVIEW"] = "FALSE",
            ["HOPTOOBJECT"] = null,
            ["HOPOBJECT"] = 0,
            ["GO_USEDOCK"] = 0
        };
    }

    /// <summary>
    /// Immutable holder pairing a root class id with its query XML and prepared runtime context;
    /// all three are set once in the constructor.
    /// </summary>
    private sealed class GridViewDefinition
    {
        internal GridViewDefinition(int rootClassId, string queryXml, ViewDialogPreparedGridRuntimeContext runtimeContext)
        {
            RootClassId = rootClassId;
            QueryXml = queryXml;
            RuntimeContext = runtimeContext;
        }

        internal int RootClassId { get; }
        internal string QueryXml { get; }
        internal ViewDialogPreparedGridRuntimeContext RuntimeContext { get; }
    }

    /// <summary>
    /// Immutable pairing of a prepared source candidate with the snapshot records captured for it.
    /// </summary>
    private sealed class GridCandidateCapture
    {
        public GridCandidateCapture(ViewDialogPreparedSourceCandidate prepared, IReadOnlyList<ViewDialogSnapshotRecord> records)
        {
            Prepared = prepared;
            Records = records;
        }

        public ViewDialogPreparedSourceCandidate Prepared { get; }
        public IReadOnlyList<ViewDialogSnapshotRecord> Records { get; }
    }

    /// <summary>
    /// Immutable bundle of everything captured for a grid: schema state, owner ids, the resolution
    /// request and result, the prepared document, destination and preference records, per-candidate
    /// captures and one aggregate fingerprint string.
    /// </summary>
    private sealed class GridCapture
    {
        public GridCapture(
            ViewDialogSchemaStatus schema,
            ViewDialogOwnerIds owners,
            ViewSettingsResolutionRequest resolutionRequest,
            ViewSettingsResolutionResult resolution,
            ViewDialogPreparedViewDocument document,
            IReadOnlyList<ViewDialogSnapshotRecord> destination,
            IReadOnlyList<GridCandidateCapture> candidates,
            IReadOnlyList<ViewDialogSnapshotRecord> preference,
            string aggregateFingerprint)
        {
            Schema = schema;
            Owners = owners;
            ResolutionRequest = resolutionRequest;
            Resolution = resolution;
            Document = document;
            Destination = destination;
            Candidates = candidates;
            Preference = preference;
            AggregateFingerprint = aggregateFingerprint;
        }

        public ViewDialogSchemaStatus Schema { get; }
        public ViewDialogOwnerIds Owners { get; }
        public ViewSettingsResolutionRequest ResolutionRequest { get; }
        public ViewSettingsResolutionResult Resolution { get; }
        public ViewDialogPreparedViewDocument Document { get; }
        public IReadOnlyList<ViewDialogSnapshotRecord> Destination { get; }
        public IReadOnlyList<GridCandidateCapture> Candidates { get; }
        public IReadOnlyList<ViewDialogSnapshotRecord> Preference { get; }
        public string AggregateFingerprint { get; }
    }

    /// <summary>
    /// Immutable result of a grid save check: the prepared columns together with the class ids they
    /// involve.
    /// </summary>
    private sealed class ValidatedGridSave
    {
        public ValidatedGridSave(IReadOnlyList<ViewDialogPreparedGridColumn> columns, IReadOnlyList<int> classIds)
        {
            Columns = columns;
            ClassIds = classIds;
        }

        public IReadOnlyList<ViewDialogPreparedGridColumn> Columns { get; }
        public IReadOnlyList<int> ClassIds { get; }
    }

    /// <summary>
    /// Owner user ids; SaveViewSelection uses the view-settings owner and then the ixvonix owner as
    /// the first and second copy sources.
    /// </summary>
    private sealed class ViewDialogOwnerIds
    {
        public ViewDialogOwnerIds(int ixvonixOwnerId, int viewSettingsOwnerId, int treeFallbackOwnerId)
        {
            IxvonixOwnerId = ixvonixOwnerId;
            ViewSettingsOwnerId = viewSettingsOwnerId;
            TreeFallbackOwnerId = treeFallbackOwnerId;
        }

        public int IxvonixOwnerId { get; }
        public int ViewSettingsOwnerId { get; }
        public int TreeFallbackOwnerId { get; }
    }

    /// <summary>
    /// Immutable result of a tree save check: class drafts plus separate lists of class ids and
    /// link class ids.
    /// </summary>
    private sealed class ValidatedTreeSave
    {
        public ValidatedTreeSave(
            IReadOnlyList<ViewDialogTreeClassDraft> classes,
            IReadOnlyList<int> classIds,
            IReadOnlyList<int> linkClassIds)
        {
            Classes = classes;
            ClassIds = classIds;
            LinkClassIds = linkClassIds;
        }

        public IReadOnlyList<ViewDialogTreeClassDraft> Classes { get; }
        public IReadOnlyList<int> ClassIds { get; }
        public IReadOnlyList<int> LinkClassIds { get; }
    }
}

/// <summary>
/// Carries a short machine-readable ErrorCode next to the message; this file raises
/// "selection-invalid", "selection-view-invalid" and "selection-row-invalid".
/// </summary>
internal sealed class ViewDialogRequestException : Exception
{
    internal ViewDialogRequestException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    internal string ErrorCode { get; }
}

/// <summary>
/// Carries no error code, only a message and an optional inner exception passed to the base
/// constructor.
/// </summary>
internal sealed class ViewDialogUnknownOutcomeException : Exception
{
    internal ViewDialogUnknownOutcomeException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
}
