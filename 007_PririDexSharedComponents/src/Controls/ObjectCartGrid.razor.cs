/*
 * Code-behind for a Telerik grid that edits a cart of rows owned by the parent through Rows and
 * reports each change back through RowsChanged. Grid update and delete commands find the matching
 * row by RowId, then either copy the edited column values into the stored row or remove it.
 * Value-select columns pass the choice to the parent's ValueSelectRequested delegate, while
 * clearing resets the value here. GetEditorOrdinal numbers the plain editors that share a column
 * type.
 */
using Microsoft.AspNetCore.Components;
using Schichtplaner.Controls;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.Common.Logging;
using PririDex.Common.DisplaySettings;
using PririDex.Common;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using System.Collections.Concurrent;
using Microsoft.JSInterop;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Constants;

namespace PririDex.SharedComponents.Controls;

public partial class ObjectCartGrid
{
    [Parameter, EditorRequired]
    public List<CartRowViewModel> Rows { get; set; } = new();

    [Parameter, EditorRequired]
    public IReadOnlyList<CartEditColumnDefinition> EditColumns { get; set; } = Array.Empty<CartEditColumnDefinition>();

    [Parameter, EditorRequired]
    public IReadOnlyList<CartDisplayColumn> CartDisplayColumns { get; set; } = Array.Empty<CartDisplayColumn>();

    [Parameter]
    public EventCallback<List<CartRowViewModel>> RowsChanged { get; set; }

    [Inject] private IImageCacheService ImageCacheService { get; set; }
    [Inject] private IHelperService HelperService { get; set; }
    [Inject] private ICameraService CameraService { get; set; }
    [Inject] private SplashScreenHandler Splash { get; set; }
    [Inject] private MemoryLogger Logger { get; set; }
    [Inject] private ThemeFactory ThemesFactory { get; set; }
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject] private ClipboardService ClipboardService { get; set; }
    [Inject] private BasicObjectManager Bom { get; set; }
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject] private IJSRuntime Js { get; set; }

    /// <summary>
    /// Disables the select and clear buttons of value-select columns.
    /// </summary>
    [Parameter]
    public bool ValueSelectDisabled { get; set; }

    /// <summary>
    /// Called when the select button of a value-select column is pressed.
    /// </summary>
    [Parameter]
    public Func<CartRowViewModel, CartEditColumnDefinition, Task> ValueSelectRequested { get; set; }

    private TelerikGrid<CartRowViewModel> _grid;

    /// <summary>
    /// The grid hands over an edited item, so its values are copied into the row in Rows that has
    /// the same RowId; if no row matches, the edit is dropped and no change is reported.
    /// </summary>
    private async Task UpdateHandler(GridCommandEventArgs args)
    {
        var updated = args.Items.FirstOrDefault() as CartRowViewModel;
        if (updated is null)
        {
            return;
        }

        int index = Rows.FindIndex(row => row.RowId == updated.RowId);
        if (index >= 0)
        {
            Rows[index].ApplyEditedValuesFrom(updated, EditColumns);
            await RowsChanged.InvokeAsync(Rows);
        }
    }

    /// <summary>
    /// Removal also matches by RowId rather than by reference; an unknown id leaves Rows untouched
    /// and raises no event.
    /// </summary>
    private async Task DeleteHandler(GridCommandEventArgs args)
    {
        var deleted = args.Items.FirstOrDefault() as CartRowViewModel;
        if (deleted is null)
        {
            return;
        }

        int index = Rows.FindIndex(row => row.RowId == deleted.RowId);
        if (index >= 0)
        {
            Rows.RemoveAt(index);
            await RowsChanged.InvokeAsync(Rows);
        }
    }

    /// <summary>
    /// Returns without effect when value selection is disabled or no handler is set; this method
    /// changes no row itself, so any new value comes from the handler.
    /// </summary>
    private async Task RequestValueSelectAsync(CartRowViewModel row, CartEditColumnDefinition definition)
    {
        if (ValueSelectDisabled || ValueSelectRequested is null)
        {
            return;
        }

        await ValueSelectRequested(row, definition);
    }

    /// <summary>
    /// Clears by applying a null result for the column, then reports a new list made by ToList, so
    /// the parent receives a different list instance than Rows.
    /// </summary>
    private async Task ClearValueSelectAsync(CartRowViewModel row, CartEditColumnDefinition definition)
    {
        if (ValueSelectDisabled)
        {
            return;
        }

        row.ApplyValueSelectResult(definition, null, null);
        await RowsChanged.InvokeAsync(Rows.ToList());
    }

    /// <summary>
    /// Counts the earlier edit columns that have no value select and share the target's column
    /// type. For types [Text, Number, Text with value select, Text], index 3 gives 1 because only
    /// index 0 counts. editColumnIndex must lie within EditColumns, or the indexer throws.
    /// </summary>
    private int GetEditorOrdinal(int editColumnIndex)
    {
        var target = EditColumns[editColumnIndex];
        int ordinal = 0;
        for (int i = 0; i < editColumnIndex; i++)
        {
            var definition = EditColumns[i];
            if (!definition.HasValueSelect && definition.ColumnType == target.ColumnType)
            {
                ordinal++;
            }
        }

        return ordinal;
    }
}
