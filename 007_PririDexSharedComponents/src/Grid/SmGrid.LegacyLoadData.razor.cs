/*
 * Loads the grid's column configuration and data, and opens the column filter popup. LoadData runs
 * only when DataLoaded is set. It first resolves placeholders in the table name and JSON config
 * file name against EditData, storing the results in the TableName2 and AdditionalJsonConfigFile2
 * fields. Columns are fetched again only when ConfigLoaded is cleared, and rows are then read with
 * the current sort and filter descriptors. ColumnFilterButtonClicked works on a per-column filter
 * descriptor cache and the active filter list, then shows the popup after the grid has
 * re-rendered.
 */
using Microsoft.AspNetCore.Components;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using PririDex.Common.Objects;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Core;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Timer = System.Timers.Timer;

namespace PririDex.SharedComponents.Grid
{
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        private async Task LoadData()
        {
            if (DataLoaded)
            {
                if (Connection != null)
                    Debug.WriteLine("Name: " + Connection.ProductName);

                // Names are resolved only with a connection and when a config file is set or the
                // table name contains "{{Code}}". Otherwise the resolved fields keep their earlier
                // values.
                if (Connection is not null && (!string.IsNullOrEmpty(AdditionalJsonConfigFile) || (TableName?.Contains("{{Code}}") ?? false)))
                {
                    var TableName2 = Connection.FillInPlaceholders(TableName, EditData);
                    var AdditionalJsonConfigFile2 = Connection.FillInPlaceholders(AdditionalJsonConfigFile, EditData);

                    // A changed resolved name forces a reload only when it is non-empty. If a name
                    // resolves to empty, the loaded columns are kept.
                    if (ConfigLoaded
                        && ((TableName2 != this.TableName2 && (!string.IsNullOrEmpty(TableName2) || !string.IsNullOrWhiteSpace(TableName2)))
                            || (AdditionalJsonConfigFile2 != this.AdditionalJsonConfigFile2 && (!string.IsNullOrEmpty(AdditionalJsonConfigFile2) || !string.IsNullOrWhiteSpace(AdditionalJsonConfigFile2)))))
                    {
                        // Clearing ConfigLoaded here makes the block below fetch columns for the
                        // new names in this same call.
                        ConfigLoaded = false;
                        GridViewColumns = new List<GridViewColumn>();
                    }

                    this.TableName2 = TableName2;
                    this.AdditionalJsonConfigFile2 = AdditionalJsonConfigFile2;
                }

                if (!ConfigLoaded)
                {
                    ToolbarData = new List<ToolbarButtonData>();

                    // Without a connection the columns are left unchanged, yet ConfigLoaded still
                    // becomes true, so no fetch happens until it is cleared again.
                    if (Connection is not null)
                        GridViewColumns = await GridService.GetGridViewColumnsAsync(UserId, Connection, AdditionalJsonConfigFile2, TableName2);

                    ConfigLoaded = true;
                }

                // A new record gets a single blank item built from StartData. Otherwise one page
                // of PageSize rows is read.
                if (IsNew)
                    DataModel = await SeltavanDataSource.GetNewItemAsync(Connection, TableName2, StartData, GetSortDescriptors, GetFilterDescriptors);
                else
                    DataModel = await SeltavanDataSource.GetDataAsync(Connection, TableName2, PageSize, GetSortDescriptors, GetFilterDescriptors);
            }
        }

        public async Task SelectRow(int Row)
        {
            await SelectedIndexChangedAsync(this, GridRef.GetRowByVisibleIndex(Row));
        }

        public async Task ColumnFilterButtonClicked(ColumnSetting column, Microsoft.AspNetCore.Components.Web.MouseEventArgs args)
        {
            // First throws if the column has no matching GridViewColumn.
            GridViewColumn gridViewColumn = GridViewColumns.Where(x => x.Column == column).First();

            // Clicking the same column's button while its popup is open closes it.
            if (CurrentFilterGridViewColumn == gridViewColumn && Filtering.PopupVisible == true)
            {
                Filtering.PopupVisible = false;
                return;
            }

            CurrentFilterColumn = column;
            CurrentFilterGridViewColumn = gridViewColumn;

            bool addNew = false;
            int index;

            // The cache keeps one descriptor per FormattedField across openings. A new descriptor
            // starts with the column's default operator.
            if (!GridConfiguration.FilterDescriptorCache.TryGetValue(column.FormattedField, out Telerik.DataSource.FilterDescriptor? filterDescriptor))
            {
                addNew = true;
                filterDescriptor = new Telerik.DataSource.FilterDescriptor()
                {
                    Member = column.FormattedField,
                    Operator = gridViewColumn.DefaultFilterOperator
                };

                GridConfiguration.FilterDescriptorCache.Add(CurrentFilterColumn.FormattedField, filterDescriptor);
            }

            // A descriptor already in the active list takes that entry's value. A cached one
            // holding a value is re-added to the active list.
            if ((index = GridConfiguration.FilterDescriptors.IndexOf(filterDescriptor)) > -1)
            {
                filterDescriptor.Value = GridConfiguration.FilterDescriptors[index].Value;
            }
            else if (filterDescriptor.Value != null)
            {
                GridConfiguration.FilterDescriptors.Add(filterDescriptor);
            }

            // The popup edits this descriptor.
            TemporaryFilterValue = filterDescriptor;

            if (addNew)
                GridConfiguration.FilterDescriptorCache.Remove(CurrentFilterColumn.FormattedField);

            if (TemporaryFilterValue != null && addNew)
                GridConfiguration.FilterDescriptorCache.Add(CurrentFilterColumn.FormattedField, TemporaryFilterValue);

            await InvokeAsync(StateHasChanged);

            var gridRef = GridRef;

            // The short wait lets the render queued above finish before the grid's popup is read.
            await Task.Delay(25);

            // Reads the grid's non-public "popup" field by reflection. If the field is missing or
            // of another type, the offset reset is skipped.
            if (gridRef.GetType().GetField("popup", BindingFlags.Instance | BindingFlags.NonPublic) is FieldInfo fieldInfo
                && fieldInfo.GetValue(gridRef) is GridHeaderColumnMenuPopup gridHeaderColumnMenuPopup)
            {
                gridHeaderColumnMenuPopup.PopupOffset = new Telerik.Blazor.PopupOffset(0, 0);
            }

            Filtering.PopupVisible = true;

            await InvokeAsync(StateHasChanged);
        }
    }
}
