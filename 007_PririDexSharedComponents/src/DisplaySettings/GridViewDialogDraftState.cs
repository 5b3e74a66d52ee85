/*
 * Holds the loaded Grid baseline for one view dialog and turns live editor values into save
 * requests checked against it. TryApplyLoad validates a load response and stores cloned columns,
 * view options, the display-name flag, both fingerprints and the capabilities. Only after that
 * succeeds does CreateSaveRequest return a request. After a committed save, TryApplyCommitted
 * adopts the request's values and the response's new fingerprint as the next baseline.
 * CurrentStateEqualsSave compares a fresh load with a save request field by field. Grid values and
 * the display-name flag are cloned on the way in and out, so callers never share those objects
 * with this state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Authoritative Grid values used to identify a draft independently of visible UI references and retry controls.
/// </summary>
internal sealed class GridViewDialogDraftState
{
    /// <summary>
    /// Logical view identity, fixed for the life of the draft; every save request gets its own
    /// identity copy of it.
    /// </summary>
    private readonly GridViewDialogOpenContext _context;
    /// <summary>
    /// Starts as an empty capabilities object so UnavailableReason can be read before any load;
    /// CanSave stays false anyway until a load succeeds.
    /// </summary>
    private ViewDialogCapabilities _capabilities = new();
    private string? _baselineFingerprint;
    /// <summary>
    /// May stay null after a valid load, because a response without a runtime context fingerprint
    /// is accepted.
    /// </summary>
    private string? _runtimeGridContextFingerprint;
    private ViewDialogGridValues? _gridValues;
    private ViewDialogShowDisplayName? _showDisplayName;
    /// <summary>
    /// Display-name value of the current baseline; CreateSaveRequest compares against it to set the
    /// Changed flag.
    /// </summary>
    private bool _displayNameAtLoad;
    /// <summary>
    /// Set only by a successful TryApplyLoad; no code in this class clears it again.
    /// </summary>
    private bool _hasAuthoritativeLoad;

    /// <summary>
    /// Creates an unloaded Grid draft from its complete logical identity.
    /// </summary>
    internal GridViewDialogDraftState(GridViewDialogOpenContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    internal GridViewDialogOpenContext Context => _context;

    internal bool HasAuthoritativeLoad => _hasAuthoritativeLoad;

    internal bool CanSave => _hasAuthoritativeLoad && _capabilities.CanSave;

    internal string? UnavailableReason => _capabilities.UnavailableReason;

    internal string? BaselineFingerprint => _baselineFingerprint;

    /// <summary>
    /// Returns a fresh copy on each read, so editing the result never alters the stored baseline.
    /// </summary>
    internal ViewDialogGridValues? GridValues
        => _gridValues is null ? null : CloneGridValues(_gridValues);

    internal ViewDialogShowDisplayName? ShowDisplayName
        => _showDisplayName is null ? null : CloneShowDisplayName(_showDisplayName);

    /// <summary>
    /// Applies a successful unsaved Grid baseline.
    /// </summary>
    internal bool TryApplyLoad(LoadViewDialogResponse response)
    {
        // Any malformed part rejects the whole response and leaves earlier state untouched; a
        // runtime context fingerprint may be absent, but if present it must pass IsFingerprint.
        // These are the same checks as IsValidGridLoad.
        if (response?.Kind != ViewDialogKind.Grid
            || string.IsNullOrWhiteSpace(response.BaselineFingerprint)
            || response.RuntimeGridContextFingerprint is not null
                && !IsFingerprint(response.RuntimeGridContextFingerprint)
            || response.Values?.Grid?.ViewOptions is null
            || response.Values.ShowDisplayName is null
            || response.Values.Grid.Columns is null
            || response.Values.Grid.Columns.Any(column => column is null)
            || response.Capabilities is null)
        {
            return false;
        }

        // Cloned so later changes to the response objects cannot leak into the baseline.
        _gridValues = CloneGridValues(response.Values.Grid);
        _showDisplayName = CloneShowDisplayName(response.Values.ShowDisplayName);
        _baselineFingerprint = response.BaselineFingerprint;
        _runtimeGridContextFingerprint = response.RuntimeGridContextFingerprint;
        _capabilities = CloneCapabilities(response.Capabilities);
        _displayNameAtLoad = response.Values.ShowDisplayName.Value;
        _hasAuthoritativeLoad = true;
        return true;
    }

    /// <summary>
    /// Builds one atomic Grid save request from the current live editor state.
    /// </summary>
    internal SaveViewDialogRequest? CreateSaveRequest(
        IEnumerable<GridViewColumn> columns,
        ViewDialogViewOptions viewOptions,
        bool showDisplayName)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(viewOptions);
        // Without an accepted baseline there is nothing to send as BaselineFingerprint, so the
        // caller gets null instead of a request.
        if (!_hasAuthoritativeLoad || string.IsNullOrWhiteSpace(_baselineFingerprint)) { return null; }

        return new SaveViewDialogRequest
        {
            Kind = ViewDialogKind.Grid,
            View = _context.CreateIdentityCopy(),
            RuntimeGridViewKey = _context.RuntimeGridViewKey,
            BaselineFingerprint = _baselineFingerprint,
            RuntimeGridContextFingerprint = _runtimeGridContextFingerprint,
            Grid = new ViewDialogGridValues
            {
                Columns = CanonicalizeColumns(columns, viewOptions),
                ViewOptions = CloneViewOptions(viewOptions)
            },
            ShowDisplayName = new ViewDialogShowDisplayName
            {
                Value = showDisplayName,
                Changed = showDisplayName != _displayNameAtLoad
            }
        };
    }

    private static List<GridViewColumn> CanonicalizeColumns(
        IEnumerable<GridViewColumn> columns,
        ViewDialogViewOptions options)
    {
        // Packs three nullable flags into bits, with null counted as off. Example: ShowFilter
        // true, ShowGrouping null, ShowGridFilter true gives 1 | 4 = 5, saved as "5".
        var filterGroupMode = (options.ShowFilter == true ? 1 : 0)
            | (options.ShowGrouping == true ? 2 : 0)
            | (options.ShowGridFilter == true ? 4 : 0);

        return columns
            .Select((column, index) =>
            {
                // Each column is cloned so the editor's own objects are not renumbered; Index
                // becomes the list position, so the editor's order is the saved order, and every
                // column gets the same FilterGroupMode.
                var savedColumn = column.Clone();
                savedColumn.Index = index;
                savedColumn.FilterGroupMode = filterGroupMode.ToString(CultureInfo.InvariantCulture);
                return savedColumn;
            })
            .ToList();
    }

    /// <summary>
    /// Applies the committed save values as the new baseline.
    /// </summary>
    internal bool TryApplyCommitted(
        SaveViewDialogRequest request,
        SaveViewDialogResponse response)
    {
        // Accepts only a Grid request with values and a Committed outcome carrying a new
        // fingerprint; on false nothing changes.
        if (request?.Kind != ViewDialogKind.Grid
            || request.Grid?.ViewOptions is null
            || request.ShowDisplayName is null
            || response?.Outcome != ViewDialogSaveOutcome.Committed
            || string.IsNullOrWhiteSpace(response.BaselineFingerprint))
        {
            return false;
        }

        // The runtime context fingerprint and capabilities stay as they were after the last load.
        _gridValues = CloneGridValues(request.Grid);
        _showDisplayName = CloneShowDisplayName(request.ShowDisplayName);
        _baselineFingerprint = response.BaselineFingerprint;
        _displayNameAtLoad = request.ShowDisplayName.Value;
        return true;
    }

    /// <summary>
    /// Reports whether a fresh load already holds exactly what a save request sent, and false if
    /// either side is malformed.
    /// </summary>
    internal bool CurrentStateEqualsSave(
        SaveViewDialogRequest request,
        LoadViewDialogResponse response)
    {
        if (request?.Kind != ViewDialogKind.Grid
            || request.Grid?.ViewOptions is null
            || request.ShowDisplayName is null
            || !IsValidGridLoad(response))
        {
            return false;
        }

        var values = response!.Values!.Grid!;
        // Counts are compared first because Zip stops at the shorter list, which would hide extra
        // columns. The runtime fingerprints compare ordinally, null matching null. The baseline
        // fingerprint and the Changed flag are not compared.
        return values.Columns.Count == request.Grid.Columns.Count
            && string.Equals(
                response.RuntimeGridContextFingerprint,
                request.RuntimeGridContextFingerprint,
                StringComparison.Ordinal)
            && values.Columns.Zip(request.Grid.Columns, PersistedColumnEquals).All(match => match)
            && ViewOptionsEqual(values.ViewOptions, request.Grid.ViewOptions)
            && response.Values.ShowDisplayName!.Value == request.ShowDisplayName.Value;
    }

    private static bool IsValidGridLoad(LoadViewDialogResponse? response)
        => response?.Kind == ViewDialogKind.Grid
            && !string.IsNullOrWhiteSpace(response.BaselineFingerprint)
            && (response.RuntimeGridContextFingerprint is null
                || IsFingerprint(response.RuntimeGridContextFingerprint))
            && response.Values?.Grid?.ViewOptions is not null
            && response.Values.ShowDisplayName is not null
            && response.Values.Grid.Columns is not null
            && response.Values.Grid.Columns.All(column => column is not null)
            && response.Capabilities is not null;

    /// <summary>
    /// Requires "v1/" plus exactly 64 characters from 0-9 and uppercase A-F (3 + 64 = 67).
    /// Lowercase hex fails.
    /// </summary>
    private static bool IsFingerprint(string candidate)
        => candidate.Length == 67
            && candidate.StartsWith("v1/", StringComparison.Ordinal)
            && candidate.Skip(3).All(value => value is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Column fields not listed here do not affect equality.
    /// </summary>
    private static bool PersistedColumnEquals(GridViewColumn current, GridViewColumn expected)
        => current.Index == expected.Index
            && current.ColName == expected.ColName
            && current.Display == expected.Display
            && current.TextAlign == expected.TextAlign
            && current.Width == expected.Width
            && current.ClassId == expected.ClassId
            && current.ClassKey == expected.ClassKey
            && current.IndicatorColor == expected.IndicatorColor
            && current.FilterGroupMode == expected.FilterGroupMode
            && current.DateTimeFormat == expected.DateTimeFormat
            && current.OpenLinkList == expected.OpenLinkList
            && current.SumColumn == expected.SumColumn
            && current.GroupInterval == expected.GroupInterval
            && current.HideWhenGrouped == expected.HideWhenGrouped
            && current.FilterUnread == expected.FilterUnread
            && current.FilterDelete == expected.FilterDelete
            && current.MultiLine == expected.MultiLine
            && current.ComboFilter == expected.ComboFilter
            && current.ComboFilterSort == expected.ComboFilterSort
            && current.AggFunc == expected.AggFunc
            && current.AutoSizeColumn == expected.AutoSizeColumn
            && current.ProjectionId == expected.ProjectionId;

    /// <summary>
    /// AblageReihenfolge, ExpandLevel and ExpandLevelLinkList are left out here, although
    /// CloneViewOptions copies them, so differences in those alone still count as equal.
    /// </summary>
    private static bool ViewOptionsEqual(
        ViewDialogViewOptions current,
        ViewDialogViewOptions expected)
        => current.ShowParentInLinkList == expected.ShowParentInLinkList
            && current.ShowClassIcons == expected.ShowClassIcons
            && current.ShowDocStatus == expected.ShowDocStatus
            && current.ShowOnlyValid == expected.ShowOnlyValid
            && current.ShowOnlyNewestVersion == expected.ShowOnlyNewestVersion
            && current.SaveLastSelection == expected.SaveLastSelection
            && current.NaturalSort == expected.NaturalSort
            && current.AutoSizeGrid == expected.AutoSizeGrid
            && current.ShowFilter == expected.ShowFilter
            && current.ShowGrouping == expected.ShowGrouping
            && current.ShowGridFilter == expected.ShowGridFilter;

    private static ViewDialogGridValues CloneGridValues(ViewDialogGridValues source)
        => new()
        {
            Columns = source.Columns.Select(column => column.Clone()).ToList(),
            ViewOptions = CloneViewOptions(source.ViewOptions)
        };

    /// <summary>
    /// Also used by GridViewDialogEditorValues to detach its view options.
    /// </summary>
    internal static ViewDialogViewOptions CloneViewOptions(ViewDialogViewOptions source)
        => new()
        {
            ShowParentInLinkList = source.ShowParentInLinkList,
            ShowClassIcons = source.ShowClassIcons,
            ShowDocStatus = source.ShowDocStatus,
            ShowOnlyValid = source.ShowOnlyValid,
            ShowOnlyNewestVersion = source.ShowOnlyNewestVersion,
            SaveLastSelection = source.SaveLastSelection,
            NaturalSort = source.NaturalSort,
            AutoSizeGrid = source.AutoSizeGrid,
            ShowFilter = source.ShowFilter,
            ShowGrouping = source.ShowGrouping,
            ShowGridFilter = source.ShowGridFilter,
            AblageReihenfolge = source.AblageReihenfolge,
            ExpandLevel = source.ExpandLevel,
            ExpandLevelLinkList = source.ExpandLevelLinkList
        };

    private static ViewDialogShowDisplayName CloneShowDisplayName(
        ViewDialogShowDisplayName source)
        => new()
        {
            Value = source.Value,
            Changed = source.Changed
        };

    private static ViewDialogCapabilities CloneCapabilities(ViewDialogCapabilities source)
        => new()
        {
            DialogSaveVersion = source.DialogSaveVersion,
            BridgeProtocolVersion = source.BridgeProtocolVersion,
            SchemaReady = source.SchemaReady,
            AtomicDisplayName = source.AtomicDisplayName,
            ExplicitEmptyTreeLinks = source.ExplicitEmptyTreeLinks,
            CanSave = source.CanSave,
            UnavailableReason = source.UnavailableReason
        };
}
