/*
 * Reads, validates and prepares the Grid part of a view dialog. ReadGridValues parses a stored
 * Grid XML document strictly, picks the single View child for the response name, rejects duplicate
 * settings nodes and undecodable web column payloads, then renumbers the columns and maps XML
 * attributes onto dialog options. On save, ValidateGridSave builds a set of permitted
 * "classId/colName" identities from the persisted query, the resolution root class and the link
 * classes, and rejects any submitted column outside that set or with oversized text.
 * PrepareGridSave then packs the validated columns, options and fingerprints into a prepared save.
 * ResolveGridViewDefinition tries the stored view definition first and turns to a bridge-supplied
 * runtime context only when that view is not accessible, while ResolveWithLazyGridContext delays
 * the bridge read until such a failure occurs.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using PririDex.Common.DisplaySettings;
using PririDex.Common.DisplaySettings.Bridge;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Services;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.Server.WebApi.Communication;

internal static partial class ViewDialogService
{
    /// <summary>
    /// Chooses which View child name to look up in the Grid document for a given resolution stage.
    /// For a mobile request named "Orders - Mobile" whose stage is not listed below, the result is
    /// "Orders".
    /// </summary>
    private static string GetSelectedGridChildName(ViewSettingsResolutionRequest request, ViewSettingsResolutionResult resolution)
    {
        // The XML class-default stage uses a synthetic name built from the class id, so ClassId 42
        // gives "_classdefaults_42". Invariant formatting keeps the digits independent of the
        // server culture.
        if (resolution.Stage == ViewSettingsResolutionStage.XmlClassDefaults)
            return "_classdefaults_" + request.ClassId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        switch (resolution.Stage)
        {
            // These three stages return the response name unchanged, even for mobile requests, so
            // the suffix stripping below never applies to them.
            case ViewSettingsResolutionStage.MobileNamed:
            case ViewSettingsResolutionStage.LegacyClassDefaults:
            case ViewSettingsResolutionStage.GeneratedMetadata:
                return request.ResponseViewName;
        }
        // A non-mobile request keeps its name. For mobile requests, only the first ordinal
        // occurrence of " - Mobile" is removed, and a name without that suffix is returned as is.
        if (!request.Mobile) return request.ResponseViewName;
        const string suffix = " - Mobile";
        var index = request.ResponseViewName.IndexOf(suffix, StringComparison.Ordinal);
        return index < 0 ? request.ResponseViewName : request.ResponseViewName.Remove(index, suffix.Length);
    }

    /// <summary>
    /// Returns the columns and options stored for one response view. Empty input yields default
    /// options and skips all parsing. A document that is malformed, not strict UTF-8, lacks a plain
    /// Views root, or has a missing, ambiguous or duplicated child throws
    /// InvalidOperationException.
    /// </summary>
    internal static ViewDialogGridValues ReadGridValues(byte[] selectedXml, string responseViewName, ClassManager? classManager = null)
    {
        if (selectedXml.Length == 0)
            return new ViewDialogGridValues { ViewOptions = EmptyGridOptions() };

        // The strict decoder throws on invalid byte sequences instead of substituting replacement
        // characters, so corrupt bytes fail here rather than producing altered text.
        var document = LoadStrictGridXml(new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(selectedXml));
        var root = document.DocumentElement;
        // The root must be named exactly "Views" and carry no namespace. A namespaced Views
        // element is rejected as well.
        if (root is null || root.Name != "Views" || root.NamespaceURI.Length != 0)
            throw new InvalidOperationException("The resolved Grid document has no Views root.");

        var nodes = ViewSettings.SelectViewNodes(document, "/Views/View", responseViewName);
        // Exactly one match is required: zero matches means the child is missing, two or more
        // means it is ambiguous.
        if (nodes.Count != 1 || nodes[0] is not XmlElement view)
            throw new InvalidOperationException("The resolved Grid response child is missing or ambiguous.");
        // Reject duplicate nodes before reusing the shared selector because it
        // intentionally reuses the first matching group.
        RequireSingleGridChild(view, "ViewSettings");
        RequireSingleGridChild(view, "GridViewSettings");
        // This only checks that a version-2 web column payload decodes; its decoded value is
        // discarded.
        ValidateWebGridColumns(view);
        // The shared extractor takes Base64, so the original bytes are re-encoded rather than
        // reusing the parsed document. Columns are then ordered by their stored Index.
        var columns = GridViewColumn.ExtractGridViewColumnsFromBase64(Convert.ToBase64String(selectedXml), responseViewName, false)
            .OrderBy(column => column.Index).ToList();
        // Renumbering makes the indexes dense. Stored indexes 3, 7 and 10 become 0, 1 and 2, and
        // equal indexes keep their extracted order because OrderBy is stable.
        for (var index = 0; index < columns.Count; index++)
        {
            columns[index].Index = index;
            // Without a class manager, or for an unknown class id, ClassKey and ColumnType stay as
            // extracted.
            var resolvedClass = classManager?.GetClass(columns[index].ClassId);
            if (resolvedClass != null)
            {
                columns[index].ClassKey = resolvedClass.Name;
                // The null-forgiving operator holds because resolvedClass can only be non-null
                // when classManager was non-null.
                var column = classManager!.GetColumn(resolvedClass, columns[index].ColName);
                if (column != null)
                    columns[index].ColumnType = column.GetInternalColumnType();
            }
        }
        // A missing element gives null here. ReadXmlBoolean then returns false for each option,
        // while ReadNaturalSort returns true.
        var viewSettings = view.SelectSingleNode("ViewSettings") as XmlElement;
        var gridSettings = view.SelectSingleNode("GridViewSettings") as XmlElement;
        // All three Show flags come from the first column's FilterGroupMode after reordering; the
        // other columns' values are not consulted.
        var filterMode = columns.FirstOrDefault()?.FilterGroupMode;
        return new ViewDialogGridValues
        {
            Columns = columns,
            ViewOptions = new ViewDialogViewOptions
            {
                ShowParentInLinkList = ReadXmlBoolean(viewSettings, "ShowParents"),
                ShowClassIcons = ReadXmlBoolean(viewSettings, "ShowClassIcon"),
                ShowDocStatus = ReadXmlBoolean(viewSettings, "ShowStatusIcon"),
                ShowOnlyValid = ReadXmlBoolean(viewSettings, "EffectiveDateOnly"),
                ShowOnlyNewestVersion = ReadXmlBoolean(viewSettings, "NewestRevision"),
                SaveLastSelection = ReadXmlBoolean(viewSettings, "HopObject"),
                NaturalSort = ReadNaturalSort(viewSettings),
                AutoSizeGrid = ReadXmlBoolean(gridSettings, "AutoSize"),
                ShowFilter = FilterGroupModeHelper.HasMode(filterMode, FilterGroupMode.Filter),
                ShowGrouping = FilterGroupModeHelper.HasMode(filterMode, FilterGroupMode.Group),
                ShowGridFilter = FilterGroupModeHelper.HasMode(filterMode, FilterGroupMode.GridFilter)
            }
        };
    }

    /// <summary>
    /// Counts only direct children with this name. Zero or one passes, which lets a missing
    /// settings node fall through to the default option values.
    /// </summary>
    private static void RequireSingleGridChild(XmlElement view, string childName)
    {
        var nodes = view.SelectNodes(childName);
        if (nodes != null && nodes.Count > 1)
            throw new InvalidOperationException("The resolved Grid document contains duplicate settings nodes.");
    }

    private static void ValidateWebGridColumns(XmlElement view)
    {
        // Validation runs only when a WebGridViewSettings child exists, the View element's own
        // Version attribute is exactly "2", and ColumnSettings is present. Any other combination
        // is accepted without inspection.
        if (view.SelectSingleNode("WebGridViewSettings") is not XmlElement web ||
            view.GetAttribute("Version") != "2" || !web.HasAttribute("ColumnSettings"))
            return;
        var payload = web.GetAttribute("ColumnSettings");
        // An empty ColumnSettings attribute is accepted as no payload.
        if (payload.Length == 0)
            return;
        try
        {
            // The payload must be Base64 of strict UTF-8 JSON for a column list. The JSON literal
            // null deserializes to null and is rejected explicitly.
            var bytes = Convert.FromBase64String(payload);
            if (JsonSerializer.Deserialize<List<GridViewColumn>>(new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes))
                is null)
                throw new JsonException("The Grid column payload is null.");
        }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException or JsonException)
        {
            // Only Base64, decoding and JSON failures are wrapped; any other exception type
            // propagates unchanged.
            throw new InvalidOperationException("The resolved Grid web columns are invalid.", exception);
        }
    }

    /// <summary>
    /// These are the defaults for an empty document: every flag is off except NaturalSort, which
    /// matches what ReadNaturalSort returns when no ViewSettings element exists.
    /// </summary>
    private static ViewDialogViewOptions EmptyGridOptions() => new()
    {
        ShowParentInLinkList = false, ShowClassIcons = false, ShowDocStatus = false,
        ShowOnlyValid = false, ShowOnlyNewestVersion = false, SaveLastSelection = false,
        NaturalSort = true, AutoSizeGrid = false, ShowFilter = false, ShowGrouping = false, ShowGridFilter = false
    };

    private static XmlDocument LoadStrictGridXml(string xml)
    {
        // A DOCTYPE makes loading throw, no external resources are resolved, and input over
        // 1,048,576 characters is refused.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 1048576
        };
        // The document's own resolver is also cleared, so loading through this reader cannot fetch
        // external content.
        var document = new XmlDocument { XmlResolver = null };
        using var reader = new StringReader(xml);
        using var xmlReader = XmlReader.Create(reader, settings);
        document.Load(xmlReader);
        return document;
    }

    /// <summary>
    /// Only the exact text "1" counts as true. "true", "0", a missing attribute (GetAttribute
    /// returns an empty string) and a null element all give false.
    /// </summary>
    private static bool ReadXmlBoolean(XmlElement? element, string attributeName) =>
        element?.GetAttribute(attributeName) == "1";

    /// <summary>
    /// Natural sort is on unless CustomSorting is exactly "0". A missing attribute or element gives
    /// true, "0" gives false, and "1" or "" gives true.
    /// </summary>
    private static bool ReadNaturalSort(XmlElement? viewSettings) =>
        viewSettings == null || !viewSettings.HasAttribute("CustomSorting") ||
        !string.Equals(viewSettings.GetAttribute("CustomSorting"), "0", StringComparison.Ordinal);

    /// <summary>
    /// Checks a submitted grid against the current view before saving. Because &amp;&amp; binds
    /// tighter than ||, the null checks on the filter flags apply only when at least one column is
    /// sent. More than 256 columns, or any of the three legacy options being set, rejects the save.
    /// </summary>
    private static ValidatedGridSave ValidateGridSave(
        ClassManager classManager, string queryXml, ViewDialogGridValues grid,
        int resolutionClassId, ViewDialogViewIdentity identity)
    {
        if (grid.Columns == null || grid.ViewOptions == null || grid.Columns.Count > 256 ||
            grid.ViewOptions.AblageReihenfolge is not null || grid.ViewOptions.ExpandLevel is not null ||
            grid.ViewOptions.ExpandLevelLinkList is not null || grid.Columns.Count > 0 &&
            (grid.ViewOptions.ShowFilter is null || grid.ViewOptions.ShowGrouping is null ||
             grid.ViewOptions.ShowGridFilter is null))
            throw new ViewDialogRequestException("grid-save-invalid", "The Grid save is invalid.");

        // If the persisted query cannot be parsed into columns, the save fails with
        // grid-view-invalid.
        var persisted = new GridViewColumnResult();
        if (!GridViewColumn.ExtractColumnsFromViewQueryNonAsync(queryXml, classManager, persisted, false))
            throw new ViewDialogRequestException("grid-view-invalid", "The Grid view context is invalid.");
        // The permitted set starts with the persisted unused columns in "classId/colName" form,
        // compared ordinally.
        var currentColumns = new HashSet<string>(persisted.UnUsedColumns.Select(ColumnIdentity), StringComparer.Ordinal);
        // Adds every settings-available, non-blank column of each class the persisted query refers
        // to. Class ids that no longer load are skipped.
        foreach (var classId in GridViewColumn.CollectPersistedColumnClassIds(queryXml, classManager))
        {
            var loadedClass = classManager.GetClass(classId);
            if (loadedClass == null)
                continue;
            foreach (var layoutColumn in classManager.GetColumns(loadedClass))
            {
                if (!classManager.IsColumnAvailableForSettings(loadedClass, layoutColumn) ||
                    string.IsNullOrWhiteSpace(layoutColumn.Name)) continue;
                currentColumns.Add($"{classId.ToString(CultureInfo.InvariantCulture)}/{layoutColumn.Name}");
            }
        }
        // Permit the columns of the resolution root class as well.
        var rootClass = classManager.GetClass(resolutionClassId);
        // An unknown root class adds nothing here; the resolution-class check after the column
        // loop rejects it.
        if (rootClass != null) foreach (var layoutColumn in classManager.GetColumns(rootClass))
        {
            if (!classManager.IsColumnAvailableForSettings(rootClass, layoutColumn) ||
                string.IsNullOrWhiteSpace(layoutColumn.Name)) continue;
            currentColumns.Add($"{resolutionClassId.ToString(CultureInfo.InvariantCulture)}/{layoutColumn.Name}");
        }
        // Columns of the link classes derived from the view identity are also permitted.
        foreach (var parentClassId in GetGridLinkClassIds(classManager, identity))
        {
            var parentClass = classManager.GetClass(parentClassId);
            if (parentClass == null)
                continue;
            foreach (var layoutColumn in classManager.GetColumns(parentClass))
            {
                if (!classManager.IsColumnAvailableForSettings(parentClass, layoutColumn) ||
                    string.IsNullOrWhiteSpace(layoutColumn.Name)) continue;
                currentColumns.Add($"{parentClassId.ToString(CultureInfo.InvariantCulture)}/{layoutColumn.Name}");
            }
        }

        // Field names must be unique across the submission, so two columns with the same FieldName
        // reject the save.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var columns = new List<ViewDialogPreparedGridColumn>(grid.Columns.Count);
        var filterMode = PrepareFilterMode(grid.ViewOptions);
        for (var index = 0; index < grid.Columns.Count; index++)
        {
            var column = grid.Columns[index];
            // A column passes only when it is non-null, has a positive ClassId, uses a legacy
            // field name, is in the permitted set, has an unused FieldName, belongs to a known
            // class whose Name equals ClassKey exactly, and stays within the text bounds. Any
            // single failure rejects the whole save.
            if (column == null || column.ClassId <= 0 || !IsLegacyFieldName(column.ColName) ||
                !currentColumns.Contains(ColumnIdentity(column)) || !names.Add(column.FieldName) ||
                classManager.GetClass(column.ClassId) is not { } columnClass ||
                !string.Equals(column.ClassKey, columnClass.Name, StringComparison.Ordinal) ||
                !IsBoundedGridColumn(column))
                throw new ViewDialogRequestException("grid-column-invalid", "A Grid column is invalid.");
            // The list position becomes the prepared Index, so indexes sent by the client are
            // ignored. Every column receives the same filter mode.
            columns.Add(PrepareGridColumn(column, index, filterMode));
        }
        // This check runs after the column loop, so an invalid column is reported before an
        // invalid resolution class.
        if (resolutionClassId <= 0 || classManager.GetClass(resolutionClassId) == null)
            throw new ViewDialogRequestException("grid-view-invalid", "The Grid resolution class is invalid.");
        // Reference classes are distinct and sorted: columns from classes 12, 5 and 12 give [5,
        // 12].
        var referenceClasses = columns.Select(column => column.ClassId).Distinct().OrderBy(id => id).ToArray();
        return new ValidatedGridSave(columns, referenceClasses);
    }

    /// <summary>
    /// ClassId 5 with ColName "Title" gives "5/Title", the same form used when filling the
    /// permitted set.
    /// </summary>
    private static string ColumnIdentity(GridViewColumn column) =>
        column.ClassId.ToString(CultureInfo.InvariantCulture) + "/" + column.ColName;

    private static bool IsBoundedGridColumn(GridViewColumn column)
    {
        // The ColumnTypeToken getter may throw, and any exception from it makes the column
        // invalid.
        string? typeToken;
        try { typeToken = column.ColumnTypeToken; }
        catch { return false; }
        // Each text value must be null or within its limit: 1024 for Display, 4096 for Image, 255
        // for the date format, group interval and projection id, and 16 for the rest. The type
        // token must be null or one of eight names.
        return IsOptionalGridText(column.Display, 1024) && IsOptionalGridText(column.TextAlign, 16) &&
            IsOptionalGridText(column.Width, 16) && IsOptionalGridText(column.IndicatorColor, 16) &&
            IsOptionalGridText(column.DateTimeFormat, 255) && IsOptionalGridText(column.OpenLinkList, 16) &&
            IsOptionalGridText(column.SumColumn, 16) && IsOptionalGridText(column.GroupInterval, 255) &&
            IsOptionalGridText(column.HideWhenGrouped, 16) && IsOptionalGridText(column.FilterUnread, 16) &&
            IsOptionalGridText(column.FilterDelete, 16) && IsOptionalGridText(column.MultiLine, 16) &&
            IsOptionalGridText(column.ComboFilter, 16) && IsOptionalGridText(column.ComboFilterSort, 16) &&
            IsOptionalGridText(column.AggFunc, 16) && IsOptionalGridText(column.AutoSizeColumn, 16) &&
            IsOptionalGridText(column.ProjectionId, 255) && IsOptionalGridText(column.Image, 4096) &&
            typeToken is null or "string" or "double" or "int" or "long" or "bool" or
            "guid" or "decimal" or "datetime";
    }

    /// <summary>
    /// Null passes. Length is counted in UTF-16 code units, and text containing characters not
    /// allowed in XML, such as NUL, is rejected.
    /// </summary>
    private static bool IsOptionalGridText(string? value, int maximumLength)
    {
        if (value == null) return true;
        if (value.Length > maximumLength) return false;
        try { XmlConvert.VerifyXmlChars(value); return true; }
        catch (XmlException) { return false; }
    }

    /// <summary>
    /// A null flag counts as off. ShowFilter and ShowGridFilter true with ShowGrouping false give
    /// Filter | GridFilter as an int.
    /// </summary>
    private static int PrepareFilterMode(ViewDialogViewOptions options)
    {
        var mode = FilterGroupMode.None;
        if (options.ShowFilter.GetValueOrDefault()) mode |= FilterGroupMode.Filter;
        if (options.ShowGrouping.GetValueOrDefault()) mode |= FilterGroupMode.Group;
        if (options.ShowGridFilter.GetValueOrDefault()) mode |= FilterGroupMode.GridFilter;
        return (int)mode;
    }

    /// <summary>
    /// The combined filter mode is stored as an invariant decimal string on every prepared column.
    /// </summary>
    private static ViewDialogPreparedGridColumn PrepareGridColumn(
        GridViewColumn column, int index, int filterMode) => new()
    {
        Index = index, ColName = column.ColName, Display = column.Display, TextAlign = column.TextAlign,
        Width = column.Width, ClassId = column.ClassId, ClassKey = column.ClassKey,
        IndicatorColor = column.IndicatorColor,
        FilterGroupMode = filterMode.ToString(CultureInfo.InvariantCulture),
        DateTimeFormat = column.DateTimeFormat, OpenLinkList = column.OpenLinkList,
        SumColumn = column.SumColumn, GroupInterval = column.GroupInterval,
        HideWhenGrouped = column.HideWhenGrouped, FilterUnread = column.FilterUnread,
        FilterDelete = column.FilterDelete, MultiLine = column.MultiLine,
        ComboFilter = column.ComboFilter, ComboFilterSort = column.ComboFilterSort,
        AggFunc = column.AggFunc, AutoSizeColumn = column.AutoSizeColumn,
        ProjectionId = column.ProjectionId, Image = column.Image,
        ColumnTypeToken = column.ColumnTypeToken
    };

    /// <summary>
    /// Builds the prepared Grid save from validated columns and captured state. It expects
    /// request.Grid and its ViewOptions to be non-null, because dereferencing them throws
    /// otherwise. The same preference fingerprint fills all three display-name baseline fields.
    /// </summary>
    private static ViewDialogPreparedSave PrepareGridSave(
        SaveViewDialogRequest request, string canonicalView, int currentUserId,
        ValidatedGridSave validated, GridCapture capture,
        ViewDialogPreparedGridRuntimeContext runtimeContext)
    {
        var preferenceFingerprint = ViewDialogFingerprint.Compute(capture.Preference);
        var displayNameValue = ResolveShowDisplayName(capture.Preference, currentUserId,
            capture.Owners.ViewSettingsOwnerId, capture.Owners.IxvonixOwnerId);
        var requestedDisplayName = request.ShowDisplayName;
        // The staleness check runs only when the client sends a display-name value marked
        // unchanged. A changed value or a null request skips it.
        if (requestedDisplayName != null && !requestedDisplayName.Changed &&
            requestedDisplayName.Value != displayNameValue)
            throw new ViewDialogRequestException("display-name-stale", "The unchanged display-name value is stale.");
        // This mutates the captured document in place, replacing its source candidates with the
        // prepared form of each candidate.
        capture.Document.SourceCandidates = capture.Candidates.Select(candidate => candidate.Prepared).ToList();
        return new ViewDialogPreparedSave
        {
            Version = 1, Kind = ViewDialogPreparedKind.Grid, ViewName = canonicalView,
            IsMobile = request.View?.IsMobile ?? false, GridRuntimeContext = runtimeContext,
            SharedBaseline = new ViewDialogPreparedSharedBaseline
            {
                RetainedBaselineFingerprint = request.BaselineFingerprint,
                PreparedSnapshotFingerprint = capture.AggregateFingerprint,
                DisplayNameValue = displayNameValue,
                DisplayNameBaseline = new ViewDialogPreparedDisplayNameBaseline
                {
                    EffectivePreferenceSnapshotFingerprint = preferenceFingerprint,
                    UserSettingsSnapshotFingerprint = preferenceFingerprint,
                    UserParameterSnapshotFingerprint = preferenceFingerprint
                }
            },
            ViewDocument = capture.Document,
            Grid = new ViewDialogPreparedGridPatch
            {
                Columns = validated.Columns.ToList(),
                ViewOptions = PrepareGridOptions(request.Grid!.ViewOptions!)
            },
            ShowDisplayName = request.ShowDisplayName?.Changed == true
                ? new ViewDialogPreparedShowDisplayNameChange { Value = request.ShowDisplayName.Value }
                : null
        };
    }

    /// <summary>
    /// Only these eleven options are copied. AblageReihenfolge and the expand levels are left out,
    /// and ValidateGridSave already requires them to be null.
    /// </summary>
    private static ViewDialogPreparedViewOptions PrepareGridOptions(ViewDialogViewOptions options) => new()
    {
        ShowParentInLinkList = options.ShowParentInLinkList,
        ShowClassIcons = options.ShowClassIcons,
        ShowDocStatus = options.ShowDocStatus,
        ShowOnlyValid = options.ShowOnlyValid,
        ShowOnlyNewestVersion = options.ShowOnlyNewestVersion,
        SaveLastSelection = options.SaveLastSelection,
        NaturalSort = options.NaturalSort,
        AutoSizeGrid = options.AutoSizeGrid,
        ShowFilter = options.ShowFilter,
        ShowGrouping = options.ShowGrouping,
        ShowGridFilter = options.ShowGridFilter
    };

    /// <summary>
    /// Reads every row for the view name in VIEW_ID order. All rows must decode to identical text,
    /// otherwise the result is ambiguous; zero rows means the view is not accessible. A database
    /// NULL is passed on as null.
    /// </summary>
    private static string ReadCanonicalViewQuery(Func<IDbCommand> freshCommand, string canonicalView)
    {
        using var command = freshCommand();
        command.CommandText = """
            SELECT V."QUERY" FROM "GO_VIEW_DEFINITION" V WHERE V."VIEW_NAME" = @viewName
            ORDER BY V."VIEW_ID"
            """;
        AddParameter(command, "@viewName", DbType.String, canonicalView);
        string? query = null;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string value;
            try { value = DecodeViewQuery(reader.IsDBNull(0) ? null : reader.GetValue(0)); }
            catch (XmlException)
            { throw new ViewDialogRequestException("view-definition-invalid", "The requested view definition is invalid."); }
            // Duplicate rows whose query text is identical are tolerated.
            if (query != null && !string.Equals(query, value, StringComparison.Ordinal))
                throw new ViewDialogRequestException("view-definition-invalid", "The requested view definition is ambiguous.");
            query = value;
        }
        return query ?? throw new ViewDialogRequestException("view-not-accessible", "The requested view is not accessible.");
    }

    // Generated Grid views have no GO_VIEW_DEFINITION row. They resolve through
    // a runtime context whose key, registered name and mobile flag are matched exactly.
    private static GridViewDefinition ResolveGridViewDefinition(
        Func<IDbCommand> freshCommand, string canonicalView,
        ViewDialogViewIdentity identity, string? runtimeViewKey,
        ViewDialogPreparedGridRuntimeContext? runtimeContext,
        StaticSeltavanResourcesService resources,
        string? runtimeContextDiagnostic = null)
    {
        try
        {
            // The accessibility check runs before the query read. Only a view-not-accessible error
            // from either call leads to the runtime context, and every other error code
            // propagates.
            return new GridViewDefinition(ValidateAccessibleView(freshCommand, canonicalView, resources),
                ReadCanonicalViewQuery(freshCommand, canonicalView), null);
        }
        catch (ViewDialogRequestException exception) when (exception.ErrorCode == "view-not-accessible")
        {
            string? reason = null;
            // The checks run in order and only the first failure is reported. A blank key is
            // reported even if the context is also missing.
            if (string.IsNullOrWhiteSpace(runtimeViewKey))
                reason = "no runtime Grid key was sent";
            else if (runtimeContext == null)
                reason = "no bridge context (" + (runtimeContextDiagnostic ?? "unknown") + ")";
            else if (!string.Equals(runtimeContext.ViewKeyName, runtimeViewKey, StringComparison.Ordinal))
                reason = "bridge key mismatch";
            else if (!MatchesGeneratedContextView(canonicalView, runtimeContext.ViewName))
                reason = "bridge view name '" + runtimeContext.ViewName + "' does not match '" + canonicalView + "'";
            else if (runtimeContext.IsMobile != identity.IsMobile)
                reason = "bridge mobile flag mismatch";
            else if (string.IsNullOrWhiteSpace(runtimeContext.ViewQuery))
                reason = "bridge context has no query";
            // The error code stays view-not-accessible, with the specific reason appended to the
            // message.
            if (reason != null)
                throw new ViewDialogRequestException("view-not-accessible",
                    "The generated Grid context is not available: " + reason + ".");
            // The null-forgiving operators hold here because a null reason implies a non-null
            // context with a non-blank query.
            return new GridViewDefinition(ReadGeneratedGridRootClassId(runtimeContext!.ViewQuery!, resources.ClassManager),
                runtimeContext!.ViewQuery, runtimeContext);
        }
    }

    /// <summary>
    /// Link views, identified by LinkChildClassId having a value, use the registered link name; all
    /// others use the registered view name.
    /// </summary>
    internal static string CanonicalGridViewName(ViewDialogViewIdentity identity) =>
        identity.LinkChildClassId.HasValue
            ? ViewSettings.GetRegisteredLinkViewName(identity.ViewName)
            : ViewSettings.GetRegisteredViewName(identity.ViewName);

    /// <summary>
    /// Normalizes the registered name, then accepts a match against either the canonical view or
    /// its registered link form. A blank name never matches.
    /// </summary>
    internal static bool MatchesGeneratedContextView(
        string canonicalView, string registeredViewName)
    {
        if (string.IsNullOrWhiteSpace(registeredViewName)) return false;
        var baseName = ViewSettings.GetRegisteredViewName(registeredViewName);
        return string.Equals(baseName, canonicalView, StringComparison.Ordinal) ||
            string.Equals(baseName, ViewSettings.GetRegisteredLinkViewName(canonicalView),
                StringComparison.Ordinal);
    }

    private static void ValidateRuntimeGridKeyShape(string? runtimeViewKey)
    {
        // A null or empty key passes. A key longer than 512 characters, or one with leading or
        // trailing whitespace, is rejected.
        if (string.IsNullOrEmpty(runtimeViewKey)) return;
        if (runtimeViewKey.Length > 512 || runtimeViewKey != runtimeViewKey.Trim())
            throw new ViewDialogRequestException(
                "view-identity-invalid", "The runtime Grid key is invalid.");
    }

    /// <summary>
    /// Calls resolve with no context first. Only a view-not-accessible error together with a
    /// non-empty key triggers readContext and a single retry. A second failure, or any other error,
    /// propagates.
    /// </summary>
    internal static TDefinition ResolveWithLazyGridContext<TContext, TDefinition>(
        Func<TContext?, TDefinition> resolve,
        Func<TContext> readContext,
        string? runtimeGridViewKey) where TContext : class
    {
        try { return resolve(null); }
        catch (ViewDialogRequestException exception)
            when (exception.ErrorCode == "view-not-accessible" &&
                !string.IsNullOrEmpty(runtimeGridViewKey))
        {
            return resolve(readContext());
        }
    }

    private static ViewDialogPreparedGridRuntimeContext? ReadGridRuntimeContext(
        IConfiguration configuration, string token, string? runtimeViewKey,
        Action<string>? diagnostics = null)
    {
        // With no key, no bridge call is made and null is returned.
        if (string.IsNullOrEmpty(runtimeViewKey)) return null;
        // The shape check sits outside the try block, so an invalid key reaches the caller as a
        // request error.
        ValidateRuntimeGridKeyShape(runtimeViewKey);
        try
        {
            // Base64 encoding keeps arbitrary key characters from needing escaping inside the
            // command element.
            var encodedKey = Convert.ToBase64String(
                new UTF8Encoding(false).GetBytes(runtimeViewKey));
            var data = ClientCom.HandleViewDialogDocumentOnce(configuration, token,
                "<GETVIEWDIALOGGRIDCONTEXTV1>" + encodedKey +
                "</GETVIEWDIALOGGRIDCONTEXTV1>", CommandTimeoutSeconds);
            // A null parse result is returned as is, after reporting at most the first 80
            // characters of the answer.
            var context = ParseGridRuntimeContext(data);
            if (context is null)
            {
                // Report what the bridge answered when it returned no entry.
                var head = data == null ? "<null>" :
                    data.Length > 80 ? data[..80] + "..." : data;
                diagnostics?.Invoke("bridge answered: " + head);
            }
            return context;
        }
        // Hosts without the client bridge keep the closed legacy resolver.
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is caught here; any other exception from the bridge
            // call propagates.
            diagnostics?.Invoke("bridge dispatch failed: " + exception.Message + (exception.InnerException == null ? string.Empty : " / " + exception.InnerException.Message));
            return null;
        }
    }
}
