using System.Threading;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using DialogResult = PririDex.Common.Dialog.DialogResult;
using ClassManager = PririDex.Common.Objects.Seltavan.ClassManager;
using MessageType = PririDex.Common.Dialog.MessageType;

namespace PririDex.SharedComponents.Grid;

public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Shows the message box to confirm whether all items from Total result count should be printed.
    /// </summary>
    /// <param name="total">Count of all items in Total.</param>
    /// <param name="pageRows">Count of items in grid.</param>
    /// <returns>A <see cref="DialogResult"/> which answers the question into the message box; or <see cref="DialogResult.No"/> if no message box is available.</returns>
    private async Task<DialogResult> AskForPrintRowsInTotal(int total, int pageRows, CancellationToken cancellationToken)
    {
        TaskCompletionSource<DialogResult> answer;

        // Without a message box handler the answer is No, which per the question text means
        // printing only the current page.
        if (StateProvider.GetMessageBoxHandler() is not SmMessageBox messageBoxHandler)
            return DialogResult.No;

        // Continuations run asynchronously so that completing the answer from the dialog callback
        // does not resume this method inline on the callback's own stack.
        answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Abort the question if CancelationToken requests.
        using CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(answer.SetCanceled);

        // The delegate is kept in a variable because the same instance is passed to
        // CloseIfOwnedAsync below to identify this question's message box.
        Func<DialogResult, Task>? onHide = (a) => Task.Run(()=>answer.TrySetResult(a));

        // %1 is replaced by the total count and %2 by the page row count, in argument order.
        await messageBoxHandler.ShowMessageBoxAsync("Alle %1 Objekte drucken? Nein = nur die aktuelle Seite mit %2 Zeilen.",
                                                    MessageType.Question, MessageBoxButtons.YesNoCancel,
                                                    [total.ToString(), pageRows.ToString()], onHide,
                                                    () => answer.TrySetCanceled()).ConfigureAwait(true);

        // The Cancel button or a cancelled token completes the task as canceled, so awaiting it
        // throws to the caller instead of returning a DialogResult.
        DialogResult result;
        try
        {
            result = await answer.Task.ConfigureAwait(true);
        }
        finally
        {
            // The box is closed only if it still belongs to this question, so a box opened by someone
            // else in the meantime stays open.
            await messageBoxHandler.CloseIfOwnedAsync(onHide).ConfigureAwait(true);
        }

        return result;
    }

    /// <summary>
    /// Drag-and-drop from the column selector popup onto the grid header.
    ///
    /// Workflow:
    /// 1. Loads the current view settings and invokes <c>DroppedColumnResolver.FindDroppedColumn</c> to locate the column.
    /// 2. Inserts it at the drop position in the column list.
    /// 3. Persists via <c>SmGridHelper.SaveViewSettingsAsync</c> and refreshes the grid.
    /// 4. Shows a message box notification if the save or the refresh fails.
    /// </summary>
    private async Task OnColumnDropped(ColumnDroppedEventArgs e)
    {
        GetViewQueryResponse? viewQueryResponse = await SmGridHelper.GetGridViewSettingsAsync(StateProvider, ViewName, string.IsNullOrEmpty(ViewQuery), ViewQuery,
            ParentClass, ChildClass, -1, CancellationToken.None, _initialViewSettings?.ShowRecycled ?? false);
        // Nothing is changed or saved when no view settings exist.
        if (viewQueryResponse == null || string.IsNullOrEmpty(viewQueryResponse.ViewSettings)) return;

        if (string.IsNullOrEmpty(e.ColumnName)) return;

        // The fresh response replaces the cached one before any column extraction can abort the
        // drop.
        _viewQueryResponse = viewQueryResponse;

        bool isMobileDevice = StateProvider.DeviceMode is DeviceClass.Tablet or DeviceClass.Mobile;
        List<GridViewColumn> usedColumns = GridViewColumn.ExtractGridViewColumnsFromBase64(viewQueryResponse.ViewSettings, ViewName, isMobileDevice);
        List<GridViewColumn> unusedColumns = [];
        GridViewColumnResult relationTraversalResult = new()
        {
            UnUsedColumns = unusedColumns,
            UsedColumns = usedColumns
        };

        if (!await GridViewColumn.ExtractColumnsFromViewQuery(viewQueryResponse.QueryXml, StateProvider.GetClassManager(), relationTraversalResult, false))
            return;

        unusedColumns = relationTraversalResult.UnUsedColumns;
        usedColumns = relationTraversalResult.UsedColumns;

        // Default insert position: append at end if no explicit index was provided.
        int insertIndex = e.ColumnIndex ?? -1;
        if (insertIndex < 0) insertIndex = usedColumns.Count;

        // Parse the alias suffixes: "-P<id>" names a projection, "-F<format>" a format string.
        string droppedName = e.ColumnName ?? "";
        string? dateTimeFormat = null;
        bool hasInserted = false;
        string? dbInfoFormatString = null;
        if (droppedName.IndexOf("-", StringComparison.Ordinal) > -1)
        {
            // For "Col-P12" the name becomes "Col" and projection 12 is looked up; for
            // "Col-A-Fdd.MM.yyyy" the format becomes "dd.MM.yyyy". The F part is read only when
            // the second part does not start with P.
            string[] projectInfoParts = droppedName.Split("-");
            if (projectInfoParts.Length > 0) droppedName = projectInfoParts[0];
            if (projectInfoParts.Length > 1 && projectInfoParts[1].StartsWith("P"))
            {
                if (int.TryParse(projectInfoParts[1][1..], out int projectionId))
                {
                    ClassManager? classManager = StateProvider.GetClassManager();
                    if (classManager != null)
                    {
                        Projection? projection = await classManager.GetProjectionAsync(projectionId);
                        if (projection != null)
                        {
                            // The projection name is used as the column's format string.
                            dateTimeFormat = projection.ProjectionName;
                        }
                    }
                }
            }
            else if (projectInfoParts.Length > 2 && projectInfoParts[2].StartsWith("F"))
            {
                dbInfoFormatString = projectInfoParts[2][1..]; // strip "F" prefix
            }
        }

        // If the user dropped onto a specific cell, insert at that cell's position.
        if (_lastSelectedCell != null)
        {
            // A selected cell overrides the drop index; if its value is not a number, TryParse
            // sets the index to 0 and the column goes first.
            int.TryParse(_lastSelectedCell.Value.Item2, out insertIndex);
        }

        // Attempt to insert the dropped column; only if the column was
        // found (by index lookup and name/classId verification) it is inserted.
        int droppedIndex = DroppedColumnResolver.FindDroppedColumn(unusedColumns, droppedName, e.ClassId);
        if (droppedIndex >= 0)
        {
            if (!string.IsNullOrEmpty(dateTimeFormat)) unusedColumns[droppedIndex].DateTimeFormat = dateTimeFormat;
            else if (!string.IsNullOrEmpty(dbInfoFormatString)) unusedColumns[droppedIndex].DateTimeFormat = dbInfoFormatString;
            // An index at or past the end appends rather than inserting.
            if (insertIndex >= usedColumns.Count) usedColumns.Add(unusedColumns[droppedIndex]);
            else usedColumns.Insert(insertIndex, unusedColumns[droppedIndex]);
            hasInserted = true;
        }

        // Fallback: when the column is already used, add a copy of it carrying the format.
        if (!hasInserted
            && (!string.IsNullOrEmpty(dateTimeFormat)
                || !string.IsNullOrEmpty(dbInfoFormatString)))
        {
            // This path runs only when a format was given, and the copy is always appended at the
            // end, ignoring the drop position.
            int existingIndex = DroppedColumnResolver.FindDroppedColumn(usedColumns, droppedName, e.ClassId);
            if (existingIndex >= 0)
            {
                var original = usedColumns[existingIndex];
                var copy = new GridViewColumn
                {
                    ColName = original.ColName,
                    Display = original.Display,
                    TextAlign = original.TextAlign,
                    Width = original.Width,
                    ClassId = original.ClassId,
                    ClassKey = original.ClassKey,
                    IndicatorColor = original.IndicatorColor,
                    FilterGroupMode = original.FilterGroupMode,
                    DateTimeFormat = dateTimeFormat ?? dbInfoFormatString,
                    OpenLinkList = original.OpenLinkList,
                    SumColumn = original.SumColumn,
                    GroupInterval = original.GroupInterval,
                    FilterUnread = original.FilterUnread,
                    FilterDelete = original.FilterDelete,
                    MultiLine = original.MultiLine,
                    ComboFilter = original.ComboFilter,
                    ComboFilterSort = original.ComboFilterSort,
                    AggFunc = original.AggFunc,
                    ProjectionId = original.ProjectionId
                };
                usedColumns.Add(copy);
            }
        }

        // Re-sequence the Index fields.
        for (int i = 0; i < usedColumns.Count; i++)
        {
            // Index is rewritten so the saved order matches the list order after an insert or
            // append.
            usedColumns[i].Index = i;
        }

        // Persist the new column layout; a failed save is reported and the grid is left as it was.
        if (!await SmGridHelper.SaveViewSettingsAsync(StateProvider, ViewName, ViewName.IndexOf("(LL-", StringComparison.Ordinal) > 0, usedColumns))
        {
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox saveMessageBox)
            {
                await saveMessageBox.ShowMessageBoxAsync("Die Spalte konnte nicht hinzugefügt werden.",
                                                         MessageType.Error, MessageBoxButtons.OK,
                                                         null, null, null);
            }
            return;
        }

        bool refreshFailed = false;
        try
        {
            // Settings are already saved at this point, so a refresh failure leaves the new layout
            // stored; every exception is caught and only reported below.
            await RefreshAfterViewSettingsChangedAsync(SelectedItems.ToList());
        }
        catch
        {
            refreshFailed = true;
        }

        // Notify the user when the grid could not be refreshed.
        if (refreshFailed && StateProvider.GetMessageBoxHandler() is SmMessageBox messageBoxHandler)
        {
            await messageBoxHandler.ShowMessageBoxAsync("Die Ansicht konnte nach dem Hinzufügen der Spalte nicht aktualisiert werden.",
                                                        MessageType.Error, MessageBoxButtons.OK,
                                                        null, null, null);
        }
    }
}
