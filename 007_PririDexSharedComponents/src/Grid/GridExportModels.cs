namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Wire-side projections of the grid-export types that cross the JS-interop boundary.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// <c>GridSelectionRequest</c> &mdash; compact reference to a selection request.
/// </description></item>
/// <item><description>
/// <c>GridExportRows</c> &mdash; the exported captions, rows, keys and optional row ids
/// as plain <c>string[]</c> / <c>string[][]</c>.
/// </description></item>
/// <item><description>
/// <c>GridExportSelectionInfo</c> &mdash; the selected row ids, the current page's row ids,
/// the total count and whether the grid is grouped.
/// </description></item>
/// </list>
/// </remarks>
public readonly record struct GridSelectionRequest(
    string CallBackId,
    string ExportId,
    string RequestId);

/// <summary>
/// RowIds defaults to null, so callers that send no row ids can omit it; readers must handle null
/// as well as an empty array.
/// </summary>
internal readonly record struct GridExportRows(
    string[] Captions,
    string[][] Rows,
    string[] Keys,
    string[]? RowIds = null);

/// <summary>
/// TotalCount is carried separately because the page row ids cover only the current page.
/// </summary>
internal readonly record struct GridExportSelectionInfo(
    IReadOnlyList<string> SelectedRowIds,
    IReadOnlyList<string> PageRowIds,
    int TotalCount,
    bool IsGrouped)
{
    /// <summary>
    /// The prompt decision is delegated to GridExportMaterializer, so this property and the
    /// materializer cannot disagree; IsGrouped takes no part in it.
    /// </summary>
    public bool ShouldPromptForAllPages =>
        GridExportMaterializer.ShouldPromptForAllPages(SelectedRowIds, PageRowIds, TotalCount);
}

/// <summary>
/// Position of an exported row: Index / Count / IsAllRows.
/// </summary>
internal readonly record struct ExportRowPosition(int Index, int Count, bool IsAllRows);
