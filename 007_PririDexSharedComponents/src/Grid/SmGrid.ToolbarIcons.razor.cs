#if NET
#pragma warning disable CA2007
#pragma warning disable CA2016
#endif
using Microsoft.AspNetCore.Components;
using PririDex.Common.Dialog;
using PririDex.Common.Grid;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.SvgIcons;
#if NET
#pragma warning restore CA2007
#pragma warning restore CA2016
#endif
namespace PririDex.SharedComponents.Grid
{
    public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
    {
        public class ContextMenuItem
        {
            public string Text { get; set; } = string.Empty;
            public string CommandName { get; set; } = string.Empty;
            public bool Separator { get; set; }
            public MenuObject? MenuObject { get; set; }
            public List<ContextMenuItem>? Items { get; set; }
            public object? Icon { get; set; }
            public bool Disabled { get; set; }
        }

        internal sealed record ExportSnapshot(
            DataSourceRequest Request,
            bool SingleRequest,
            List<SeltavanItem> LocalData,
            FetchDataDtsRequest DtsRequest,
            DtsInfo DtsInfo,
            GetViewQueryResponse ViewQuery,
            string SearchString,
            HttpClient HttpClient,
            string Token,
            GridSortDirection RowOrderSort);

        private static readonly RenderFragment SelectableSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(224);
            builder.AddComponentParameter(225, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment NonSelectableSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(272);
            builder.AddComponentParameter(273, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment RefreshSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(320);
            builder.AddComponentParameter(321, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment AddViewSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(368);
            builder.AddComponentParameter(369, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment OpenSettingsSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(419);
            builder.AddComponentParameter(420, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment SettingsAttributeSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(467);
            builder.AddComponentParameter(468, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment GridQueryBuilderSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(541);
            builder.AddComponentParameter(542, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment FastQuerySvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(590);
            builder.AddComponentParameter(591, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private static readonly RenderFragment EditLockSvgTemplate = builder =>
        {
            builder.OpenComponent<TelerikSvgIcon>(644);
            builder.AddComponentParameter(645, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            builder.CloseComponent();
        };

        private async Task removeGridViewColumn(ColumnSetting column)
        {
            var viewName = ViewName?.Trim() ?? string.Empty;
            var viewQuery = ViewQuery ?? string.Empty;
            var parentClass = ParentClass;
            var childClass = ChildClass;
            var showRecycled = _showRecycled;

            var gridViewColumns = _gridViewColumns;
            var changeIndex = FindStoredColumnIndex(gridViewColumns, column!);
            GridViewColumn? gridViewColumn = changeIndex >= 0 ? gridViewColumns[changeIndex] : null;

            column!.Visible = false;

            if (changeIndex >= 0)
            {
                gridViewColumns.RemoveAt(changeIndex);
            }

            await InvokeAsync(StateHasChanged).ConfigureAwait(true);

            _pendingColumnRemovalSaves++;
            _columnSettingsWriteInProgress = true;

            try
            {
                try
                {
                    bool ok = await EnqueueSettingsRowWriteAsync(
                        () => SaveColumnRemovalAsync(column, viewName, viewQuery, parentClass, childClass, showRecycled)).ConfigureAwait(true);
                    if (!ok)
                    {
                        column.Visible = true;

                        if (gridViewColumn != null
                            && ReferenceEquals(_gridViewColumns, gridViewColumns)
                            && !gridViewColumns.Contains(gridViewColumn))
                        {
                            int nextIndex = gridViewColumns.FindIndex(c => c.Index > gridViewColumn.Index);
                            gridViewColumns.Insert(nextIndex < 0 ? gridViewColumns.Count : nextIndex, gridViewColumn);
                        }

                        await InvokeAsync(StateHasChanged).ConfigureAwait(true);

                        if (StateProvider.GetMessageBoxHandler() is SmMessageBox handler)
                        {
                            await handler.ShowMessageBoxAsync(
                                "Die Spalte konnte nicht entfernt werden.",
                                MessageType.Critical).ConfigureAwait(true);
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                if (--_pendingColumnRemovalSaves == 0)
                {
                    _columnSettingsWriteInProgress = false;
                }
            }
        }
    }
}
