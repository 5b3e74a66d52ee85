/*
 * Adds a dropped table-data column to the grid's saved view. The handler reloads the current view
 * settings and decodes their column list. It then inserts the new column through
 * TableDataColumnDrop, saves the list and refreshes the grid with the current selection kept. Each
 * failure ends the chain at that step, and a message appears only when the message box handler is
 * an SmMessageBox. A separate helper awaits the settings window's pending save before the settings
 * row writes.
 */
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Controls;

namespace PririDex.SharedComponents.Grid;

public partial class SmGrid
{
    private async Task HandleTableDataColumnDroppedAsync(TableDataDropInfo tableData, ColumnDroppedEventArgs e)
    {
        GetViewQueryResponse? viewQueryResponse = await SmGridHelper.GetGridViewSettingsAsync(
            StateProvider,
            ViewName,
            string.IsNullOrEmpty(ViewQuery),
            ViewQuery,
            ParentClass,
            ChildClass,
            -1,
            CancellationToken.None,
            _initialViewSettings?.ShowRecycled ?? false);
        // Without stored view settings there are no columns to extend, so the drop is ignored
        // silently.
        if (viewQueryResponse == null || string.IsNullOrEmpty(viewQueryResponse.ViewSettings))
            return;

        _viewQueryResponse = viewQueryResponse;
        DeviceClass deviceMode = StateProvider.DeviceMode;
        bool isMobile = deviceMode is DeviceClass.Phone or DeviceClass.Tablet;
        List<GridViewColumn> columns = GridViewColumn.ExtractGridViewColumnsFromBase64(viewQueryResponse.ViewSettings, ViewName, isMobile);

        // A missing drop position becomes -1 and then the end of the list: with 5 columns, the new
        // one goes to index 5.
        int insertIndex = e.ColumnIndex.GetValueOrDefault(-1);
        if (insertIndex < 0)
            insertIndex = columns.Count;

        // A selected cell's second value overrides the drop position; if it does not parse,
        // TryParse leaves insertIndex at 0.
        if (_lastSelectedCell.HasValue)
            int.TryParse(_lastSelectedCell.Value.Item2, out insertIndex);

        // Read before the insert so the warning can name the existing table, taken from the
        // matching column's DateTimeFormat.
        string? existingTable = columns.FirstOrDefault(column => column.ClassId == tableData.ClassId)?.DateTimeFormat;
        TableDataDropOutcome outcome = TableDataColumnDrop.TryInsert(columns, tableData, insertIndex);
        if (outcome == TableDataDropOutcome.Duplicate)
            return;

        if (outcome == TableDataDropOutcome.OtherTable)
        {
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox otherTableMessageBox)
            {
                await otherTableMessageBox.ShowMessageBoxAsync(
                    "Die Ansicht enthält bereits Spalten der Tabelle \"" + existingTable + "\". Spalten einer zweiten Tabelle können nicht hinzugefügt werden.",
                    MessageType.Warning,
                    MessageBoxButtons.OK);
            }

            return;
        }

        // The third argument is true only when "(LL-" occurs after the first character of
        // ViewName.
        bool saved = await SmGridHelper.SaveViewSettingsAsync(
            StateProvider,
            ViewName,
            ViewName.IndexOf("(LL-", StringComparison.Ordinal) > 0,
            columns);
        if (!saved)
        {
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox saveMessageBox)
            {
                await saveMessageBox.ShowMessageBoxAsync(
                    "Die Spalte konnte nicht hinzugefügt werden.",
                    MessageType.Warning,
                    MessageBoxButtons.OK);
            }

            return;
        }

        // The column is already saved here, so a refresh exception is caught and shown as a
        // warning instead of propagating.
        bool refreshFailed = false;
        try
        {
            await RefreshAfterViewSettingsChangedAsync(SelectedItems.ToList());
        }
        catch
        {
            refreshFailed = true;
        }

        if (refreshFailed && StateProvider.GetMessageBoxHandler() is SmMessageBox refreshMessageBox)
        {
            await refreshMessageBox.ShowMessageBoxAsync(
                "Die Ansicht konnte nach dem Hinzufügen der Spalte nicht aktualisiert werden.",
                MessageType.Warning,
                MessageBoxButtons.OK);
        }
    }

    private async Task WaitForSettingsSavesSettledAsync()
    {
        // With no settings window there is nothing to wait for.
        await (GridViewSettingsWindow?.WaitForSaveSettledAsync() ?? Task.CompletedTask);
        await WaitForSettingsRowWritesAsync();
    }

    internal enum ExportRowWork
    {
        Decode,
        Format
    }
}
