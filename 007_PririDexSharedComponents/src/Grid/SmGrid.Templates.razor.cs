/*
 * Builds the Blazor render fragments and small delegates that SmGrid hands to its Telerik grid
 * columns: group headers (with or without a lookup image), date filter cells, lookup and
 * calendar-week cell templates, group footer sums and column headers with a filter button. Some
 * fragments store the component they create in the shared GridColumns and GridFilterCells
 * dictionaries, keyed by column id, so other code can reach it by id. A guard aborts
 * saved-selection restoration once the view, query or component state has moved on. A save helper
 * writes view settings and, when asked, column settings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.NavBar;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.Grid;

public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
{
    #region Queries

    /// <summary>
    /// A row matches only when both its class id and its object id equal those of the selection.
    /// </summary>
    private static bool CoordinatesMatch(SeltavanItem row, ViewSelectionObject selection)
    {
        return row.GetClassId() == selection.ClassId &&
            row.GetObjectId() == selection.ObjectId;
    }

    /// <summary>
    /// Each argument is compared with the matching current field, so a call made with values read
    /// earlier fails as soon as any of them has changed.
    /// </summary>
    private void ThrowIfSelectionChanged(
        CancellationToken cancellationToken,
        string openingView,
        string databaseView,
        long initialRead,
        string querySignature)
    {
        // Any one condition is enough to abort: a cancelled token, a disposed component, no Grid,
        // a different view name or database view, a newer read generation, or a different query
        // signature.
        if (cancellationToken.IsCancellationRequested || _isDisposed ||
            Grid == null || ViewName != openingView ||
            DtsInfo?.ViewName != databaseView ||
            SelectionReadGeneration != initialRead ||
            _selectionQuerySignature != querySignature)
        {
            throw new OperationCanceledException(
                "A newer Grid query superseded saved selection restoration.",
                cancellationToken);
        }
    }

    #endregion

    /// <summary>
    /// Saves in two separate calls: first the view state with no column list, then, only if
    /// saveColumns is set, the queued column list with no state.
    /// </summary>
    private async Task<bool> SaveViewAndColumnSettingsAsync(
        string viewName,
        bool linkSettings,
        ViewSettingsObject state,
        bool saveColumns,
        List<GridViewColumn> columns)
    {
        var viewSaved = await SmGridHelper.SaveViewSettingsAsync(StateProvider, viewName, linkSettings, null, state);
        if (!saveColumns)
        {
            return viewSaved;
        }

        // The non-short-circuit & runs the column save even when the view save returned false, and
        // the result is true only if both succeeded; for example, view true and columns false
        // gives false.
        return await SmGridHelper.SaveViewSettingsAsync(StateProvider, viewName,
            linkSettings, GetQueuedColumnList(viewName, columns), null) & viewSaved;
    }

    /// <summary>
    /// The closure binds columnId, so the shared OnCellRender knows which column raised the event.
    /// </summary>
    private Action<GridCellRenderEventArgs> CreateCellRenderHandler(string columnId) =>
        args => OnCellRender(args, columnId);

    /// <summary>
    /// Used as a reference capture. Each capture overwrites the entry for that column id, and any
    /// value that is not a GridColumn makes the cast throw.
    /// </summary>
    private Action<object> CaptureGridColumn(string columnId) =>
        value => { GridColumns[columnId] = (GridColumn)value; };

    /// <summary>
    /// The header is a span that carries the group path attributes for this value, followed by a
    /// non-breaking space and the header text with the group count.
    /// </summary>
    private RenderFragment<GridGroupHeaderTemplateContext> RenderGroupHeader(string fieldName) => context =>
        {
            return builder =>
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "sm-grid-group-path");
                var attributes = GetGroupPathAttributes(fieldName, context.Value);
                builder.AddMultipleAttributes(2, attributes);
                builder.AddAttribute(3, "b-orcsz6bqnj");
                builder.AddContent(4, "\u00A0 ");
                builder.AddContent(5, GetGroupHeaderText(fieldName, context.Value, context.Count));
                builder.CloseElement();
            };
        };

    /// <summary>
    /// Renders a SmGridDateFilterCell for the column. A null field name is passed on as an empty
    /// string.
    /// </summary>
    private RenderFragment<FilterCellTemplateContext> RenderFilterCellTemplate(string fieldName, string columnId) => context =>
    builder =>
    {
        builder.OpenComponent<SmGridDateFilterCell>(0);

        builder.AddComponentParameter(1, nameof(SmGridDateFilterCell.FilterCellTemplate), context);
        builder.AddComponentParameter(2, nameof(SmGridDateFilterCell.FieldName), fieldName ?? string.Empty);

        // Stores the created filter cell under columnId, replacing any earlier entry for that
        // column.
        builder.AddComponentReferenceCapture(3, r => { GridFilterCells[columnId] = (SmGridDateFilterCell)r; });

        builder.CloseComponent();
    };

    private RenderFragment<GridGroupHeaderTemplateContext> RenderGroupHeaderAsRowLookup(string fieldName, Class lkpClass) =>
    context =>
    {
        return builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "sm-grid-group-path");
            var attributes = GetGroupPathAttributes(fieldName, context.Value);
            builder.AddMultipleAttributes(2, attributes);
            builder.AddAttribute(3, "b-orcsz6bqnj");
            string groupImage = string.Empty;
            // The image is looked up only when there is a lookup class and the group value is not
            // empty, as judged by IsEmptyValue. A null value is looked up as an empty string.
            if (lkpClass != null && !SmGridGroupHeaderHelper.IsEmptyValue(context.Value))
                groupImage = MenuLoader.GetLookupImageUrl(ImageCacheService, StateProvider, 24, lkpClass.Id, false, context.Value?.ToString() ?? string.Empty);
            if (!string.IsNullOrEmpty(groupImage))
            {
                // The image element is optional, so the elements after it keep their own fixed
                // sequence numbers from 10 onward. This lets rendering match headers correctly
                // whether or not an image appears.
                builder.OpenElement(4, "img");
                builder.AddAttribute(5, "src", groupImage);
                builder.AddAttribute(6, "alt");
                builder.AddAttribute(7, "width", "24");
                builder.AddAttribute(8, "height", "24");
                builder.AddAttribute(9, "b-orcsz6bqnj");
                builder.CloseElement();
            }

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "b-orcsz6bqnj");
            builder.AddContent(12, "\u00A0 ");
            builder.AddContent(13, GetGroupHeaderText(fieldName, context.Value, context.Count));
            builder.CloseElement();
            builder.CloseElement();
        };
    };

    /// <summary>
    /// Renders one lookup cell. Nothing is rendered when the row is not a SeltavanItem or lacks the
    /// field.
    /// </summary>
    private RenderFragment<object> RenderColumnLookup(
    GridViewColumn gridViewColumn,
    Class lkpClass) => context =>
    (RenderTreeBuilder __builder4) =>
    {
        // Nothing renders when the row is not a SeltavanItem or lacks the field.
        if (context is SeltavanItem item && item.TryGetValue(gridViewColumn.FieldName, out var value))
        {
            var groupImage = string.Empty;
            if (lkpClass != null)
            {
                groupImage = MenuLoader.GetLookupImageUrl(ImageCacheService, StateProvider, 24, lkpClass.Id, false, value?.ToString() ?? "");
            }
            // IndicatorColor "1" shows the image and the value, "2" shows only the image, and any
            // other setting, or an empty image URL, shows only the value. For example, "2" with no
            // image URL falls through to the plain value span.
            if (gridViewColumn!.IndicatorColor == "1" && !string.IsNullOrEmpty(groupImage))
            {
                __builder4.OpenElement(487, "div");
                __builder4.AddAttribute(488, "class", "cell-padding");
                __builder4.AddAttribute(489, "b-orcsz6bqnj");
                if (lkpClass != null)
                {
                    __builder4.OpenComponent<SeltavanLookupImage>(490);
                    __builder4.AddComponentParameter(491, "AltImageUrl", groupImage);
                    __builder4.AddComponentParameter(492, "ClassId", lkpClass.Id);
                    __builder4.AddComponentParameter(493, "LookupValue", value?.ToString() ?? "");
                    __builder4.AddComponentParameter(494, "Width", "24px");
                    __builder4.AddComponentParameter(495, "Height", "24px");
                    __builder4.CloseComponent();
                }
                __builder4.OpenElement(496, "span");
                __builder4.AddAttribute(497, "b-orcsz6bqnj");
                __builder4.AddContent(498, value);
                __builder4.CloseElement();
                __builder4.CloseElement();
            }
            else if (gridViewColumn.IndicatorColor == "2" && !string.IsNullOrEmpty(groupImage))
            {
                __builder4.OpenElement(499, "div");
                __builder4.AddAttribute(500, "class", "cell-padding");
                __builder4.AddAttribute(501, "b-orcsz6bqnj");
                if (lkpClass != null)
                {
                    __builder4.OpenComponent<SeltavanLookupImage>(502);
                    __builder4.AddComponentParameter(503, "AltImageUrl", groupImage);
                    __builder4.AddComponentParameter(504, "ClassId", lkpClass.Id);
                    __builder4.AddComponentParameter(505, "LookupValue", value?.ToString() ?? "");
                    __builder4.AddComponentParameter(506, "Width", "24px");
                    __builder4.AddComponentParameter(507, "Height", "24px");
                    __builder4.CloseComponent();
                }
                __builder4.CloseElement();
            }
            else
            {
                __builder4.OpenElement(508, "span");
                __builder4.AddAttribute(509, "b-orcsz6bqnj");
                __builder4.AddContent(510, value);
                __builder4.CloseElement();
            }
        }
    };

    /// <summary>
    /// Only a DateTime field value produces output, formatted by FormatKw. Other values, a missing
    /// field or a null column leave the cell empty.
    /// </summary>
    private RenderFragment<object> RenderCalendarWeekTemplate(GridViewColumn gridViewColumn) => context =>
    builder =>
    {
        if (gridViewColumn != null && context is SeltavanItem item &&
            item.TryGetValue(gridViewColumn.FieldName, out var value) && value is DateTime date)
        {
            builder.AddContent(0, FormatKw(date, false));
        }
    };

    /// <summary>
    /// The span takes the column's alignment class, so the group footer sum lines up with the cells
    /// above it.
    /// </summary>
    private RenderFragment<GridGroupTemplateContext> RenderCellFooterSum(ColumnSetting column, string columnId) => context =>
    {
        return builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", GetCellAlignmentClass(columnId));
            builder.AddAttribute(2, "b-orcsz6bqnj");
            builder.AddContent(4, GetGroupFooterSum(column, context.Value));
            builder.CloseElement();
        };
    };

    /// <summary>
    /// Builds the header from three parts: the display name, a filter button, and the column's
    /// action button from RenderColumnHeaderActionButton.
    /// </summary>
    private RenderFragment RenderColumnHeader(ColumnSetting column, string displayColumnName) =>
    builder =>
    {
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "b-orcsz6bqnj");
        builder.AddContent(3, displayColumnName);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n                                    ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "sm-filter-button");
        // Stops the click from also reaching the header's own click handling when the filter
        // button is pressed.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        builder.AddAttribute(8, "b-orcsz6bqnj");
        builder.OpenComponent<TelerikButton>(9);
        builder.AddComponentParameter(10, "Class", "k-grid-filter-menu k-grid-header-menu  ");
        builder.AddComponentParameter(11, "Rounded", "sm");
        builder.AddComponentParameter(12, "Size", "sm");
        builder.AddComponentParameter(13, "FillMode", "flat");
        // The callback is created with this component as its receiver, so the component re-renders
        // after ColumnFilterButtonClicked runs.
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => ColumnFilterButtonClicked(column, args)));
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(__builder5 =>
        {
            __builder5.OpenComponent<TelerikSvgIcon>(21);
            __builder5.AddComponentParameter(22, "Icon", Telerik.SvgIcons.SvgIcon.Filter);
            __builder5.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n                                    ");
        builder.AddContent(24, RenderColumnHeaderActionButton(column));
    };
}
