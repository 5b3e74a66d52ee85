/*
 * Shows a modal filter window for one text column of a Telerik grid and turns the user's choices
 * into column filter descriptors in the grid state. ShowFilter captures the grid, the column and
 * the current grid state, then collects the column's distinct values with their counts, either
 * from in-memory rows through FillList or from a server endpoint, and re-renders. BuildRenderTree
 * draws the window only while a column is set. Each action (clear, paste from clipboard, unique,
 * duplicates, operator choice, checkbox selection) removes this column's existing composite
 * filter, adds a new one, applies the state with SetStateAsync and passes it to
 * MainGrid.UpdateFilterDisplay. Each action ends with ClearData and hiding the window, so the
 * component holds state only between ShowFilter and the close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Schichtplaner.Controls;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Grid;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Common.FilterAndGroups;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Telerik.SvgIcons;
using FilterOperator = Telerik.DataSource.FilterOperator;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Call ShowFilter on an instance to open it. Until then, and again after ClearData, _Column is
/// null and the component renders nothing.
/// </summary>
public class SmStringColumnFilter : ComponentBase
{
    /// <summary>
    /// The column being filtered. It supplies FieldName and ColumnType for every descriptor built
    /// here, and while it is null the render tree stays empty.
    /// </summary>
    private ColumnSetting _Column;
    private TelerikCheckBoxListFilter _checkBoxFilter;

    /// <summary>
    /// Builds a style block and one TelerikWindow. From top to bottom the window holds four action
    /// buttons, a collapsible operator list, a scrollable checkbox list of distinct values, and the
    /// Ok and Cancel buttons.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_Column != null)
        {
            // The classes defined here (sm-filter-window, sm-filter-buttons, sm-dialog-buttons,
            // button-container) are the ones set on the window and buttons below. The hover rule
            // changes only the background colour.
            __builder.AddMarkupContent(0, "<style>\r\n        .sm-filter-window .k-window-content {\r\n            padding-left: 10px;\r\n            padding-right: 10px;\r\n            padding-top: 10px;\r\n            padding-bottom: 10px;\r\n            background-color: var(--kendo-color-surface, #fafafa);\r\n        }\r\n\r\n        .k-checkbox-label {\r\n            overflow: hidden;\r\n            text-overflow: ellipsis;\r\n            white-space: nowrap;\r\n        }\r\n\r\n        .sm-filter-buttons {\r\n            width: 100%;\r\n            background-color: var(--kendo-color-surface, #fafafa);\r\n            justify-content: left;\r\n        }\r\n\r\n        .sm-dialog-buttons {\r\n            width: 100px;\r\n            margin-left: 5px;\r\n        }\r\n\r\n        .button-container {\r\n            text-align: right; /* Ensure buttons are aligned to the right */\r\n        }\r\n\r\n        .sm-filter-buttons:hover {\r\n            width: 100%;\r\n            background-color: var(--kendo-color-base-hover, #ebebeb);\r\n            justify-content: left;\r\n        }\r\n    </style>");
            __builder.OpenComponent<TelerikWindow>(1);
            __builder.AddComponentParameter(2, "Class", "sm-filter-window");
            __builder.AddComponentParameter(3, "Visible", RuntimeHelpers.TypeCheck(WindowVisible));
            __builder.AddComponentParameter(4, "CloseOnOverlayClick", RuntimeHelpers.TypeCheck(true));
            __builder.AddComponentParameter(5, "Modal", RuntimeHelpers.TypeCheck(true));
            // When the window changes its own visibility, for example on an overlay click
            // (CloseOnOverlayClick is on), VisibleChangedHandler runs and applies the checkbox
            // selection the same way Ok does.
            __builder.AddComponentParameter(6, "VisibleChanged", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, (Func<bool, Task>)VisibleChangedHandler)));
            __builder.AddComponentParameter(7, "PersistContent", RuntimeHelpers.TypeCheck(false));
            RenderTreeBuilder renderTreeBuilder = __builder;
            // On Mobile and Tablet the window fills the screen: height and width become "100%;"
            // here, and ShowFilter moves the window to 0px/0px. On other devices both values are
            // passed as empty strings.
            PririDex.Common.Enum.DeviceClass deviceMode = StateProvider.DeviceMode;
            bool flag;
            switch (deviceMode)
            {
                case PririDex.Common.Enum.DeviceClass.Mobile:
                case PririDex.Common.Enum.DeviceClass.Tablet:
                    flag = true;
                    break;
                default:
                    flag = false;
                    break;
            }
            renderTreeBuilder.AddComponentParameter(8, "Height", RuntimeHelpers.TypeCheck(flag ? "100%;" : ""));
            renderTreeBuilder = __builder;
            deviceMode = StateProvider.DeviceMode;
            bool flag2;
            switch (deviceMode)
            {
                case PririDex.Common.Enum.DeviceClass.Mobile:
                case PririDex.Common.Enum.DeviceClass.Tablet:
                    flag2 = true;
                    break;
                default:
                    flag2 = false;
                    break;
            }
            renderTreeBuilder.AddComponentParameter(9, "Width", RuntimeHelpers.TypeCheck(flag2 ? "100%;" : ""));
            __builder.AddComponentParameter(10, "Left", RuntimeHelpers.TypeCheck(WindowLeft));
            // Left and Top are bound both ways, so a dragged position is kept in WindowLeft and
            // WindowTop until the next ShowFilter overwrites it with the click coordinates.
            __builder.AddComponentParameter(11, "LeftChanged", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => WindowLeft = __value, WindowLeft))));
            __builder.AddComponentParameter(12, "Top", RuntimeHelpers.TypeCheck(WindowTop));
            __builder.AddComponentParameter(13, "TopChanged", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => WindowTop = __value, WindowTop))));
            __builder.AddAttribute(14, "WindowContent", (RenderFragment)delegate (RenderTreeBuilder __builder2)
            {
                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "style", "min-width: 250px;");
                __builder2.OpenElement(17, "div");
                __builder2.AddAttribute(18, "class", "sm-filter-buttons");
                __builder2.OpenComponent<TelerikButton>(19);
                __builder2.AddComponentParameter(20, "Class", "sm-filter-buttons");
                __builder2.AddComponentParameter(21, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(22, "Size", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(23, "FillMode", RuntimeHelpers.TypeCheck("clear"));
                // Removes this column's filter from the grid and closes the window, without
                // looking at the checkbox selection.
                __builder2.AddComponentParameter(24, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, (Func<MouseEventArgs, Task>)((MouseEventArgs args) => DeleteFilter(args)))));
                __builder2.AddAttribute(25, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<TelerikSvgIcon>(26);
                    // The clear icon uses the "error" colour while the column already has a filter
                    // (FilterIsSet).
                    __builder3.AddComponentParameter(27, "ThemeColor", RuntimeHelpers.TypeCheck(GetThemeColorFilter()));
                    __builder3.AddComponentParameter(28, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.FilterClear));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(29, " Filter löschen\r\n                    ");
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(30, "\r\n                ");
                __builder2.OpenElement(31, "div");
                __builder2.AddAttribute(32, "class", "sm-filter-buttons");
                __builder2.OpenComponent<TelerikButton>(33);
                __builder2.AddComponentParameter(34, "Class", "sm-filter-buttons");
                __builder2.AddComponentParameter(35, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(36, "Size", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(37, "FillMode", RuntimeHelpers.TypeCheck("clear"));
                // Replaces this column's filter with one Contains condition per value pasted from
                // the clipboard.
                __builder2.AddComponentParameter(38, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, (Func<MouseEventArgs, Task>)((MouseEventArgs args) => ReadClipboardData(args)))));
                __builder2.AddAttribute(39, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<TelerikSvgIcon>(40);
                    __builder3.AddComponentParameter(41, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.ClipboardText));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(42, " Zwischenablage einfügen\r\n                    ");
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(43, "\r\n                ");
                __builder2.OpenElement(44, "div");
                __builder2.AddAttribute(45, "class", "sm-filter-buttons");
                __builder2.OpenComponent<TelerikButton>(46);
                __builder2.AddComponentParameter(47, "Class", "sm-filter-buttons");
                __builder2.AddComponentParameter(48, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(49, "Size", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(50, "FillMode", RuntimeHelpers.TypeCheck("clear"));
                // Unique-values action: keeps the rows whose value occurs only once among the
                // loaded values (see FilterDuplicateData).
                __builder2.AddComponentParameter(51, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, (Func<MouseEventArgs, Task>)((MouseEventArgs args) => FilterDuplicateData(args)))));
                __builder2.AddAttribute(52, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<TelerikSvgIcon>(53);
                    __builder3.AddComponentParameter(54, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.CopyFormat));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(55, " Unikate anzeigen\r\n                    ");
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(56, "\r\n                ");
                __builder2.OpenElement(57, "div");
                __builder2.AddAttribute(58, "class", "sm-filter-buttons");
                __builder2.OpenComponent<TelerikButton>(59);
                __builder2.AddComponentParameter(60, "Class", "sm-filter-buttons");
                __builder2.AddComponentParameter(61, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(62, "Size", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(63, "FillMode", RuntimeHelpers.TypeCheck("clear"));
                // Keeps only the rows whose value occurs more than once among the loaded values
                // (see ShowDuplicateData()).
                __builder2.AddComponentParameter(64, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, (Func<MouseEventArgs, Task>)((MouseEventArgs args) => ShowDuplicateData(args)))));
                __builder2.AddAttribute(65, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<TelerikSvgIcon>(66);
                    __builder3.AddComponentParameter(67, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.Copy));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(68, " Doppelte Daten anzeigen\r\n                    ");
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(69, "\r\n                ");
                __builder2.OpenElement(70, "div");
                __builder2.AddAttribute(71, "class", "sm-filter-buttons");
                __builder2.OpenComponent<TelerikButton>(72);
                __builder2.AddComponentParameter(73, "Class", "sm-filter-buttons");
                __builder2.AddComponentParameter(74, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(75, "Size", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(76, "FillMode", RuntimeHelpers.TypeCheck("clear"));
                __builder2.AddComponentParameter(77, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Only expands or collapses the operator list. The callback is created on this
                    // component, so the component re-renders afterwards and the chevron icon
                    // flips.
                    _showAvailableFilters = !_showAvailableFilters;
                })));
                __builder2.AddAttribute(78, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<TelerikSvgIcon>(79);
                    __builder3.AddComponentParameter(80, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.Filter));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(81, " Verfügbare Filter\r\n                        ");
                    __builder3.OpenComponent<TelerikSvgIcon>(82);
                    __builder3.AddComponentParameter(83, "Icon", RuntimeHelpers.TypeCheck(_showAvailableFilters ? SvgIcon.ChevronDown : SvgIcon.ChevronRight));
                    __builder3.CloseComponent();
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                // Renders one button per AvailableFilters entry, in array order. A click applies
                // that operator at once through SelectAvailableFilter, without waiting for Ok.
                if (_showAvailableFilters)
                {
                    __builder2.OpenElement(84, "div");
                    __builder2.AddAttribute(85, "style", "padding-left: 16px;");
                    (string, FilterOperator)[] availableFilters = AvailableFilters;
                    for (int i = 0; i < availableFilters.Length; i++)
                    {
                        // The tuple is declared inside the loop, so each OnClick lambda captures
                        // its own entry. If the lambdas captured the loop index instead, every
                        // button would see the index's final value.
                        var availableFilter = availableFilters[i];
                        __builder2.OpenElement(86, "div");
                        __builder2.AddAttribute(87, "class", "sm-filter-buttons");
                        __builder2.OpenComponent<TelerikButton>(88);
                        __builder2.AddComponentParameter(89, "Class", "sm-filter-buttons");
                        __builder2.AddComponentParameter(90, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                        __builder2.AddComponentParameter(91, "Size", RuntimeHelpers.TypeCheck("sm"));
                        __builder2.AddComponentParameter(92, "FillMode", RuntimeHelpers.TypeCheck("clear"));
                        __builder2.AddComponentParameter(93, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)(() => SelectAvailableFilter(availableFilter.Item2)))));
                        __builder2.AddAttribute(94, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                        {
                            __builder3.OpenElement(95, "span");
                            // The check mark shows which operator is in effect. It is hidden
                            // rather than removed, so it still takes its space and the labels of
                            // all rows line up.
                            __builder3.AddAttribute(96, "style", "visibility: " + ((availableFilter.Item2 == _activeFilterOperator) ? "visible" : "hidden") + ";");
                            __builder3.OpenComponent<TelerikSvgIcon>(97);
                            __builder3.AddComponentParameter(98, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.Check));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(99, "\r\n                                    ");
                            __builder3.AddContent(100, availableFilter.Item1);
                        });
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(101, "div");
                RenderTreeBuilder renderTreeBuilder2 = __builder2;
                PririDex.Common.Enum.DeviceClass deviceMode2 = StateProvider.DeviceMode;
                bool flag3;
                switch (deviceMode2)
                {
                    case PririDex.Common.Enum.DeviceClass.Mobile:
                    case PririDex.Common.Enum.DeviceClass.Tablet:
                        flag3 = true;
                        break;
                    default:
                        flag3 = false;
                        break;
                }
                // The value list scrolls on its own. Its height is capped at the viewport height
                // minus 150px on Mobile and Tablet, and at 300px otherwise.
                renderTreeBuilder2.AddAttribute(102, "style", (flag3 ? "max-height: calc(100vh - 150px);" : "max-height: 300px;") + " overflow-y: auto;");
                __builder2.OpenComponent<TelerikCheckBoxListFilter>(103);
                // The items are FilterValues, shown and matched by their Display text, so the
                // descriptors the list produces carry strings. This is why SetFilterAsync
                // recognises the empty bucket by its "(Leer)" label.
                __builder2.AddComponentParameter(104, "Data", RuntimeHelpers.TypeCheck(_filterData.Cast<object>()));
                __builder2.AddComponentParameter(105, "Field", RuntimeHelpers.TypeCheck("Display"));
                __builder2.AddComponentParameter(106, "FilterDescriptor", RuntimeHelpers.TypeCheck(CompositeFilterDescriptor));
                // Ticking boxes only edits this local CompositeFilterDescriptor. The grid is not
                // touched until SetFilterAsync runs on Ok or when the window closes.
                __builder2.AddComponentParameter(107, "FilterDescriptorChanged", (Action<CompositeFilterDescriptor>)delegate (CompositeFilterDescriptor __value)
                {
                    CompositeFilterDescriptor = __value;
                });
                __builder2.AddComponentReferenceCapture(108, delegate (object __value)
                {
                    _checkBoxFilter = (TelerikCheckBoxListFilter)__value;
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(109, "\r\n\r\n                ");
                __builder2.OpenElement(110, "div");
                __builder2.AddAttribute(111, "class", "button-container");
                __builder2.OpenComponent<TelerikButton>(112);
                __builder2.AddComponentParameter(113, "Class", "sm-dialog-buttons");
                __builder2.AddComponentParameter(114, "ThemeColor", RuntimeHelpers.TypeCheck("base"));
                __builder2.AddComponentParameter(115, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(116, "Size", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(117, "FillMode", RuntimeHelpers.TypeCheck("solid"));
                // Ok applies the checkbox selection, via CloseWindow and then SetFilterAsync.
                __builder2.AddComponentParameter(118, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, (Func<MouseEventArgs, Task>)((MouseEventArgs args) => CloseWindow(args)))));
                __builder2.AddAttribute(119, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<TelerikSvgIcon>(120);
                    __builder3.AddComponentParameter(121, "ThemeColor", RuntimeHelpers.TypeCheck("success"));
                    __builder3.AddComponentParameter(122, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.CheckCircle));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(123, " Ok\r\n                    ");
                });
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(124, "\r\n                    ");
                __builder2.OpenComponent<TelerikButton>(125);
                __builder2.AddComponentParameter(126, "Class", "sm-dialog-buttons");
                __builder2.AddComponentParameter(127, "ThemeColor", RuntimeHelpers.TypeCheck("base"));
                __builder2.AddComponentParameter(128, "Rounded", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(129, "Size", RuntimeHelpers.TypeCheck("sm"));
                __builder2.AddComponentParameter(130, "FillMode", RuntimeHelpers.TypeCheck("solid"));
                // Cancel drops the selection and leaves the grid filters unchanged.
                __builder2.AddComponentParameter(131, "OnClick", RuntimeHelpers.TypeCheck(EventCallback.Factory.Create(this, (Func<MouseEventArgs, Task>)((MouseEventArgs args) => CancelWindow(args)))));
                __builder2.AddAttribute(132, "ChildContent", (RenderFragment)delegate (RenderTreeBuilder __builder3)
                {
                    __builder3.OpenComponent<TelerikSvgIcon>(133);
                    __builder3.AddComponentParameter(134, "ThemeColor", RuntimeHelpers.TypeCheck("error"));
                    __builder3.AddComponentParameter(135, "Icon", RuntimeHelpers.TypeCheck(SvgIcon.XCircle));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(136, " Abbrechen\r\n                    ");
                });
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            });
            __builder.CloseComponent();
        }
    }

    public SmStringColumnFilter()
    {
    }

    /// <summary>
    /// True when the grid already held a filter for this column at the time the window was opened.
    /// It is set by InitializeCurrentSelection.
    /// </summary>
    private bool FilterIsSet { get; set; }

    /// <summary>
    /// Window position as pixel strings. ShowFilter replaces these defaults with the coordinates
    /// passed to it.
    /// </summary>
    private string WindowLeft { get; set; } = "50px";

    private string WindowTop { get; set; } = "50px";

    private bool WindowVisible { get; set; } = false;

    /// <summary>
    /// Entries for the checkbox list: one per distinct non-empty value text, sorted, optionally
    /// preceded by the "(Leer)" entry that stands for null and empty values.
    /// </summary>
    private List<FilterValues> _filterData = new List<FilterValues>();

    /// <summary>
    /// Label and operator for each entry of the operator list. The array order is the display
    /// order.
    /// </summary>
    private static readonly (string Label, FilterOperator Operator)[] AvailableFilters = new(string, FilterOperator)[]
    {
        ("Enthält...", FilterOperator.Contains),
        ("Enthält nicht...", FilterOperator.DoesNotContain),
        ("Beginnt mit...", FilterOperator.StartsWith),
        ("Endet mit...", FilterOperator.EndsWith),
        ("Ist gleich...", FilterOperator.IsEqualTo),
        ("Ist nicht gleich...", FilterOperator.IsNotEqualTo),
        ("Ist null...", FilterOperator.IsNull),
        ("Ist nicht null...", FilterOperator.IsNotNull),
    };

    /// <summary>
    /// Rows the distinct values are taken from in the in-memory case. In the server case this list
    /// stays empty and serves only the emptiness check in ShowFilter.
    /// </summary>
    private List<SeltavanItem> GridDataEx { get; set; } = new List<SeltavanItem>();

    /// <summary>
    /// The grid that opened the window. ShowFilter replaces the initial instance, and ClearData
    /// sets the property to null.
    /// </summary>
    private SmGrid MainGrid { get; set; } = new SmGrid();

    /// <summary>
    /// The Telerik grid taken from MainGrid. Every action reads its state and writes it back with
    /// SetStateAsync, and returns early when this property is null.
    /// </summary>
    private TelerikGrid<SeltavanItem> Grid { get; set; }

    /// <summary>
    /// The selection bound to the checkbox list: an OR of one descriptor per ticked value.
    /// </summary>
    private CompositeFilterDescriptor CompositeFilterDescriptor { get; set; } = new CompositeFilterDescriptor();

    /// <summary>
    /// Row count per value text, with string.Empty as the key for null and empty values. The
    /// duplicate and unique actions pick the keys with a count above 1. In the in-memory case it
    /// counts every value, including those cut from _filterData by the distinct-value limit.
    /// </summary>
    private Dictionary<string, int> _dataCounter = new Dictionary<string, int>();
    /// <summary>
    /// The operator that gets the check mark in the operator list. ShowFilter resolves it again on
    /// each call.
    /// </summary>
    private FilterOperator _activeFilterOperator = FilterOperator.Contains;

    /// <summary>
    /// Opens the window at (x, y) for the given column of the grid. If gridData is passed, the
    /// values are computed from those rows; if it is null, the server is asked for the column's
    /// distinct values for the view in dtsInfo. The window stays hidden when no values are found.
    /// </summary>
    public async Task ShowFilter(List<SeltavanItem> gridData, DtsInfo dtsInfo, SmGrid grid, ColumnSetting column, int x, int y)
    {
        MainGrid = grid;
        _Column = column;
        Grid = grid.GetGrid();
        GridState<SeltavanItem> gridState = grid.GetGrid().GetState();

        // The helper receives this column's current composite filter (or null) and the operator
        // that the grid's filter row holds for the field.
        _activeFilterOperator = SmStringColumnFilterDescriptorHelper.ResolveActiveOperator(
            FindOwnColumnFilter(gridState.FilterDescriptors ?? new List<IFilterDescriptor>()),
            grid.GetFilterRowOperator(column.FieldName));
        // The operator list opens already expanded whenever an operator other than Contains is in
        // effect.
        _showAvailableFilters = _activeFilterOperator != FilterOperator.Contains;

        // Clears the values from a previous opening. The request below sets
        // _filterDataLoadedFromServer again.
        _dataCounter.Clear();
        _filterData.Clear();
        _filterDataLoadedFromServer = false;

        // Builds the pre-ticked selection from the grid's current filter before the values load,
        // so the checkbox list starts with the existing choice.
        InitializeCurrentSelection(gridState);
        GridDataEx = await RequestCurrentMainGridData(gridData, gridState, dtsInfo);
        // The emptiness test depends on the source. In the server case the returned rows list is
        // always empty and _filterData holds the values; in the in-memory case the rows decide,
        // because FillList has not run yet. A failed request leaves the flag false and the rows
        // empty, so the window also stays hidden.
        if (_filterDataLoadedFromServer ? _filterData.Count == 0 : GridDataEx.Count == 0)
        {
            WindowVisible = false;
            await InvokeAsync(new Action(StateHasChanged));
            return;
        }

        // Formatted with the invariant culture, so the CSS value does not depend on the current
        // culture.
        WindowLeft = x.ToString(CultureInfo.InvariantCulture) + "px";
        WindowTop = y.ToString(CultureInfo.InvariantCulture) + "px";
        WindowVisible = true;

        // In the server case, _filterData and _dataCounter were already filled while the response
        // was read.
        if (!_filterDataLoadedFromServer)
        {
            FillList();
        }

        bool fullScreen;
        switch (StateProvider.DeviceMode)
        {
            case PririDex.Common.Enum.DeviceClass.Mobile:
            case PririDex.Common.Enum.DeviceClass.Tablet:
                fullScreen = true;
                break;
            default:
                fullScreen = false;
                break;
        }

        // Full-screen windows are pinned to the top-left corner, overriding the click position set
        // above.
        if (fullScreen)
        {
            WindowTop = "0px";
            WindowLeft = "0px";
        }

        await InvokeAsync(new Action(StateHasChanged));
    }

    /// <summary>
    /// Returns "error" while the column has a filter, and an empty string (the default colour)
    /// otherwise.
    /// </summary>
    private string GetThemeColorFilter()
    {
        return FilterIsSet ? "error" : "";
    }
    /// <summary>
    /// Fills _filterData and _dataCounter from GridDataEx for the current column. Example: rows
    /// with the values "B", "A", null and "A" give _dataCounter {"B":1, "A":2, "":1}. _filterData
    /// then holds "(Leer)" first, followed by "A" and "B" in the order FilterValueSortComparer
    /// gives.
    /// </summary>
    private void FillList()
    {
        // Tracks which value texts already have a list entry, so each text appears once however
        // many rows carry it.
        HashSet<string> existingKeys = new HashSet<string>();
        bool hasEmptyValues = false;

        for (int j = 0; j < GridDataEx.Count; j++)
        {
            // Null rows, and rows without the column's field, are skipped and counted nowhere.
            if (GridDataEx[j] != null)
            {
                IDictionary<string, object> gridDataItem = GridDataEx[j];

                if (_Column != null && gridDataItem.TryGetValue(_Column.FieldName, out object value))
                {
                    // Null and empty text share one bucket under string.Empty. The bucket gets no
                    // list entry here but sets hasEmptyValues, which adds the "(Leer)" entry at
                    // the end.
                    if (value == null || value.ToString() == string.Empty)
                    {
                        if (!_dataCounter.TryAdd(string.Empty, 1))
                        {
                            _dataCounter[string.Empty]++;
                        }

                        hasEmptyValues = true;
                    }
                    else
                    {
                        // Values are grouped by their ToString text. The first row with a given
                        // text supplies the stored Value object.
                        string filterValue = value.ToString();

                        if (existingKeys.Add(filterValue))
                        {
                            _filterData.Add(new FilterValues()
                            {
                                Display = filterValue,
                                Value = value,
                            });
                        }

                        if (!_dataCounter.ContainsKey(filterValue))
                        {
                            _dataCounter.Add(filterValue, 1);
                        }
                        else
                        {
                            _dataCounter[filterValue]++;
                        }
                    }
                }
            }
        }

        // Sorting happens before the cap, so the values kept are the first ones in sort order.
        _filterData.Sort(new FilterValueSortComparer());

        // The limit defaults to 1000. It is replaced by the MaxDistinctValues database setting
        // whenever that setting parses as an integer.
        int maxDistinctValues = 1000;
        SettingsParameter configuredMaxDistinctValuesSetting = StateProvider.GetDatabaseParameter()?.GetSetting("IXVONIXClient", "RadGridView", "MaxDistinctValues");
        if (configuredMaxDistinctValuesSetting != null
            && !string.IsNullOrEmpty(configuredMaxDistinctValuesSetting.Value)
            && int.TryParse(configuredMaxDistinctValuesSetting.Value, out int configuredMaxDistinctValues))
        {
            maxDistinctValues = configuredMaxDistinctValues;
        }

        // Example: with 1200 distinct values and a limit of 1000, entries 0 to 999 are kept and
        // the last 200 are dropped, while _dataCounter keeps counts for all 1200.
        if (_filterData.Count > maxDistinctValues)
        {
            _filterData.RemoveRange(maxDistinctValues, _filterData.Count - maxDistinctValues);
        }

        // Inserted after the cap, so the "(Leer)" entry is never cut off and the list can hold one
        // entry more than the limit.
        if (hasEmptyValues)
        {
            _filterData.Insert(0, new FilterValues()
            {
                Display = "(Leer)",
                Value = string.Empty,
            });
        }
    }

    /// <summary>
    /// Clear-filter action: removes this column's composite filter and applies the state only if
    /// one was found. It returns without changes when there is no grid or no filter descriptor
    /// list.
    /// </summary>
    private async Task DeleteFilterAsync()
    {
        if (Grid == null)
        {
            return;
        }

        GridState<SeltavanItem> gridState = Grid.GetState();
        if (gridState.FilterDescriptors == null)
        {
            return;
        }

        bool filterChanged = false;
        // DeleteFilter reports through the ref flag whether anything was removed, so the state is
        // applied only when the filters changed.
        DeleteFilter(gridState, ref filterChanged);

        if (filterChanged)
        {
            // SetStateAsync applies the edited state, and MainGrid.UpdateFilterDisplay then
            // receives the same state.
            await Grid.SetStateAsync(gridState);
            if (MainGrid != null)
            {
                await MainGrid.UpdateFilterDisplay(gridState, true);
            }
        }
    }

    /// <summary>
    /// Removes from gridState every top-level composite whose first child is a plain
    /// FilterDescriptor on this column, and sets filterChanged when it removes one. The match rule
    /// is the same as in FindOwnColumnFilter, but this method removes all matches, not only the
    /// first. Composites whose first child targets another field stay, even if later children use
    /// this column.
    /// </summary>
    private void DeleteFilter(GridState<SeltavanItem> gridState, ref bool filterChanged)
    {
        // Loops over a copy, so removing entries from gridState.FilterDescriptors does not shift
        // the indexes being walked.
        List<IFilterDescriptor> filters = gridState.FilterDescriptors.ToList();
        for (int i = 0; i < filters.Count; i++)
        {
            if (filters[i] is CompositeFilterDescriptor descriptor && descriptor.FilterDescriptors.Count > 0 &&
                descriptor.FilterDescriptors[0] is FilterDescriptor filterDescriptor && filterDescriptor.Member == _Column.FieldName)
            {
                // The matched first child is also taken out of the composite itself. Code that
                // needs the old filter's value must read it before calling this method (see
                // SelectAvailableFilter).
                descriptor.FilterDescriptors.Remove(filterDescriptor);
                gridState.FilterDescriptors.Remove(filters[i]);
                filterChanged = true;
            }
        }
    }

    /// <summary>
    /// Duplicate action: replaces this column's filter with an OR of IsEqualTo conditions, one per
    /// value counted more than once. Example: counts {"A":3, "B":1, "":2} give "equals A" OR the
    /// helper's empty-value conditions, so rows with "B" disappear. When there are no duplicates,
    /// only the removal takes effect.
    /// </summary>
    private async Task ShowDuplicateData()
    {
        if (Grid == null)
        {
            return;
        }

        GridState<SeltavanItem> gridState = Grid.GetState();
        if (gridState.FilterDescriptors == null)
        {
            return;
        }

        bool filterChanged = false;
        // The old column filter is removed first, so afterwards the new composite is the only
        // filter on this column.
        DeleteFilter(gridState, ref filterChanged);

        if (_dataCounter.Count > 0)
        {
            List<string> duplicateValues = new List<string>();
            foreach (KeyValuePair<string, int> res in _dataCounter)
            {
                if (res.Value > 1)
                {
                    duplicateValues.Add(res.Key);
                }
            }

            if (duplicateValues.Count > 0)
            {
                CompositeFilterDescriptor duplicateDescriptor = new CompositeFilterDescriptor()
                {
                    LogicalOperator = FilterCompositionLogicalOperator.Or,
                };
                for (int i = 0; i < duplicateValues.Count; i++)
                {
                    // The string.Empty key stands for both null and empty cells, so it goes to the
                    // helper instead of becoming an IsEqualTo on the empty string. The flag is
                    // false here and true in FilterDuplicateData.
                    if (duplicateValues[i] == string.Empty)
                    {
                        SmStringColumnFilterDescriptorHelper.AddEmptyFilters(duplicateDescriptor, _Column.FieldName, _Column.ColumnType, false);
                    }
                    else
                    {
                        FilterDescriptor descriptor = new FilterDescriptor()
                        {
                            Value = duplicateValues[i],
                            Operator = FilterOperator.IsEqualTo,
                            Member = _Column.FieldName,
                            MemberType = _Column.ColumnType,
                        };
                        duplicateDescriptor.FilterDescriptors.Add(descriptor);
                    }
                }

                // Added as one more top-level composite. When its first child is a plain
                // descriptor on this column, FindOwnColumnFilter and DeleteFilter recognise it the
                // next time.
                gridState.FilterDescriptors.Add(duplicateDescriptor);
                filterChanged = true;
            }
        }

        if (filterChanged)
        {
            await Grid.SetStateAsync(gridState);
            if (MainGrid != null)
            {
                await MainGrid.UpdateFilterDisplay(gridState, true);
            }
        }
    }

    /// <summary>
    /// Clipboard action: replaces this column's filter with an OR of Contains conditions, one per
    /// pasted piece.
    /// </summary>
    private async Task ReadClipboardData()
    {
        if (Grid == null)
        {
            return;
        }

        GridState<SeltavanItem> gridState = Grid.GetState();
        if (gridState.FilterDescriptors == null)
        {
            return;
        }

        bool filterChanged = false;

        // The clipboard is read before the old filter is removed, so nothing changes if the read
        // throws.
        string txt = await ClipboardService.ReadTextAsync();

        // Line breaks and tabs become "~" and asterisks are dropped; the text is then split on
        // ",", ";" and "~". Example: "A1\r\nB*2\tC3;D4" splits into A1, B2, C3 and D4.
        string[] values = txt.Replace(Environment.NewLine, "~").Replace("*", "").Replace("\r", "").Replace("\n", "").Replace("\t", "~").Split(",;~".ToCharArray());

        DeleteFilter(gridState, ref filterChanged);

        if (values.Length > 0 && values.Length > 0)
        {
            CompositeFilterDescriptor duplicateDescriptor = new CompositeFilterDescriptor()
            {
                LogicalOperator = FilterCompositionLogicalOperator.Or,
            };

            for (int i = 0; i < values.Length; i++)
            {
                // Blank pieces, such as the one between two adjacent commas, are skipped. The
                // other pieces keep any surrounding spaces, because they are not trimmed.
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    // Uses Contains rather than IsEqualTo, so a pasted fragment matches every cell
                    // that includes it.
                    FilterDescriptor descriptor = new FilterDescriptor()
                    {
                        Value = values[i],
                        Operator = FilterOperator.Contains,
                        Member = _Column.FieldName,
                        MemberType = _Column.ColumnType,
                    };
                    duplicateDescriptor.FilterDescriptors.Add(descriptor);
                }
            }

            gridState.FilterDescriptors.Add(duplicateDescriptor);
            filterChanged = true;
        }

        if (filterChanged)
        {
            await Grid.SetStateAsync(gridState);
            if (MainGrid != null)
            {
                await MainGrid.UpdateFilterDisplay(gridState, true);
            }
        }
    }

    /// <summary>
    /// Unique action: replaces this column's filter with an AND of IsNotEqualTo conditions, one per
    /// value counted more than once, which leaves the rows whose value occurs once. Example: counts
    /// {"A":3, "B":1, "C":1} give "not equal to A", so only the "B" and "C" rows stay.
    /// </summary>
    private async Task FilterDuplicateData()
    {
        if (Grid == null)
        {
            return;
        }

        GridState<SeltavanItem> gridState = Grid.GetState();
        if (gridState.FilterDescriptors == null)
        {
            return;
        }

        bool filterChanged = false;
        DeleteFilter(gridState, ref filterChanged);

        if (_dataCounter.Count > 0)
        {
            List<string> duplicateValues = new List<string>();
            foreach (KeyValuePair<string, int> res in _dataCounter)
            {
                if (res.Value > 1)
                {
                    duplicateValues.Add(res.Key);
                }
            }

            if (duplicateValues.Count > 0)
            {
                CompositeFilterDescriptor descriptorX = new CompositeFilterDescriptor()
                {
                    LogicalOperator = FilterCompositionLogicalOperator.And,
                };
                for (int i = 0; i < duplicateValues.Count; i++)
                {
                    if (duplicateValues[i] == string.Empty)
                    {
                        // For the empty bucket the helper gets true, the opposite flag to
                        // ShowDuplicateData, and its conditions join this AND composite.
                        SmStringColumnFilterDescriptorHelper.AddEmptyFilters(descriptorX, _Column.FieldName, _Column.ColumnType, true);
                    }
                    else
                    {
                        FilterDescriptor descriptor = new FilterDescriptor()
                        {
                            Value = duplicateValues[i],
                            Operator = FilterOperator.IsNotEqualTo,
                            Member = _Column.FieldName,
                            MemberType = _Column.ColumnType,
                        };
                        descriptorX.FilterDescriptors.Add(descriptor);
                    }
                }

                gridState.FilterDescriptors.Add(descriptorX);
                filterChanged = true;
            }
        }

        if (filterChanged)
        {
            await Grid.SetStateAsync(gridState);
            if (MainGrid != null)
            {
                await MainGrid.UpdateFilterDisplay(gridState, true);
            }
        }
    }

    /// <summary>
    /// Applies the checkbox selection: builds a fresh OR composite from the ticked descriptors for
    /// this column, then swaps it in for the column's old filter. When nothing is ticked the method
    /// changes nothing, so the column's previous filter stays in the grid.
    /// </summary>
    private async Task SetFilterAsync()
    {
        if (Grid == null)
        {
            return;
        }

        GridState<SeltavanItem> gridState = Grid.GetState();
        if (gridState.FilterDescriptors == null)
        {
            return;
        }

        bool filterChanged = false;

        if (CompositeFilterDescriptor.FilterDescriptors.Count > 0)
        {
            CompositeFilterDescriptor descriptor = new CompositeFilterDescriptor
            {
                LogicalOperator = FilterCompositionLogicalOperator.Or,
            };

            for (int j = 0; j < CompositeFilterDescriptor.FilterDescriptors.Count; j++)
            {
                // Only plain FilterDescriptor entries are copied. The operator comes from the
                // list's descriptor, and the field and type come from _Column.
                if (CompositeFilterDescriptor.FilterDescriptors[j] is FilterDescriptor existingDescriptor)
                {
                    FilterDescriptor newDescriptor = new FilterDescriptor();
                    // A ticked "(Leer)" entry arrives as its Display text and becomes the helper's
                    // empty-value conditions, as in ShowDuplicateData.
                    if (existingDescriptor.Value?.ToString() == "(Leer)")
                    {
                        SmStringColumnFilterDescriptorHelper.AddEmptyFilters(descriptor, _Column.FieldName, _Column.ColumnType, false);
                    }
                    else
                    {
                        newDescriptor.Value = existingDescriptor.Value;
                        newDescriptor.Operator = existingDescriptor.Operator;
                        newDescriptor.Member = _Column.FieldName;
                        newDescriptor.MemberType = _Column.ColumnType;
                        descriptor.FilterDescriptors.Add(newDescriptor);
                    }
                }
            }

            // The old filter is removed only after the new composite is built, and only when
            // something is ticked.
            DeleteFilter(gridState, ref filterChanged);
            gridState.FilterDescriptors.Add(descriptor);
            filterChanged = true;
        }

        if (filterChanged)
        {
            await Grid.SetStateAsync(gridState);
            if (MainGrid != null)
            {
                await MainGrid.UpdateFilterDisplay(gridState, true);
            }
        }
    }

    /// <summary>
    /// Gets the rows or values the window lists, filtered as the grid currently is but ignoring
    /// this column's own filter. With gridData, the rows are filtered in memory and returned.
    /// Without it, the distinct values come from the server directly into _filterData and
    /// _dataCounter, and an empty list is returned.
    /// </summary>
    private async Task<List<SeltavanItem>> RequestCurrentMainGridData(List<SeltavanItem> gridData, GridState<SeltavanItem> gridState, DtsInfo dtsInfo)
    {
        List<IFilterDescriptor> distinctValueFilters = BuildDistinctValueFilters(gridState);

        // Skip is 0 and Take is left unset. Groups and sorts are copied from the grid state.
        DataSourceRequest request = new DataSourceRequest()
        {
            Filters = distinctValueFilters,
            Groups = gridState.GroupDescriptors.ToList(),
            Skip = 0,
            Sorts = gridState.SortDescriptors.ToList(),
        };

        List<SeltavanItem> result;
        if (gridData != null)
        {
            // ToDataSourceResult applies the request's filters, sorts and groups to the in-memory
            // list.
            DataSourceResult resp = gridData.ToDataSourceResult(request);
            // When the grid is grouped, Data holds AggregateFunctionsGroup objects rather than
            // rows, so AddGroupItems flattens them and the rows keep the grouped order.
            if (gridState.GroupDescriptors.Any())
            {
                IEnumerable<AggregateFunctionsGroup> respGroup = resp.Data.Cast<AggregateFunctionsGroup>();
                result = new List<SeltavanItem>();
                foreach (AggregateFunctionsGroup group in respGroup)
                {
                    AddGroupItems(group.Items, result);
                }
            }
            else
            {
                result = resp.Data.Cast<SeltavanItem>().ToList();
            }
        }
        else
        {
            result = new List<SeltavanItem>();

            if (MainGrid != null)
            {
                // A background-task entry shows the given message while the request runs. Its
                // cancellation token is passed on to the request.
                BaCopTask task = BacopHelper.AddTask(StateProvider, SeltavanClient, "Filterdaten werden abgefragt", "", true);
                task.Cancellation = new CancellationTokenSource();

                try
                {
                    task.Start();
                    GetColumnDistinctValuesResponse distinctValues = await GetColumnDistinctValuesAsync(
                        StateProvider.GetHttpClient(),
                        StateProvider.GetTokenId(),
                        dtsInfo,
                        request,
                        task.Cancellation.Token);
                    // Any non-null response counts as loaded, including one that carries an error
                    // text. A null comes from a failed, cancelled or empty response.
                    _filterDataLoadedFromServer = distinctValues != null;

                    // An error text from the server is shown, and the window then stays hidden
                    // because _filterData is still empty.
                    if (!string.IsNullOrWhiteSpace(distinctValues?.ErrorMessage))
                    {
                        await ShowFilterErrorAsync(distinctValues.ErrorMessage);
                        return new List<SeltavanItem>();
                    }

                    if (distinctValues != null)
                    {
                        DistinctColumnValue emptyValue = null;
                        // The entry with a null Value is the empty bucket. It is held back so that
                        // "(Leer)" can be placed at the top after sorting.
                        foreach (DistinctColumnValue distinctValue in distinctValues.Values)
                        {
                            if (distinctValue.Value == null)
                            {
                                emptyValue = distinctValue;
                                continue;
                            }

                            _filterData.Add(new FilterValues()
                            {
                                Display = distinctValue.Value,
                                Value = distinctValue.Value,
                            });
                            // Counts come from the server, so the duplicate and unique actions
                            // work on server totals. The indexer overwrites any earlier count for
                            // the same text.
                            _dataCounter[distinctValue.Value] = distinctValue.Count;
                        }

                        _filterData.Sort(new FilterValueSortComparer());
                        if (emptyValue != null)
                        {
                            _filterData.Insert(0, new FilterValues()
                            {
                                Display = "(Leer)",
                                Value = string.Empty,
                            });
                            _dataCounter[string.Empty] = emptyValue.Count;
                        }
                    }
                }
                catch (OperationCanceledException) when (task.Cancellation.IsCancellationRequested)
                {
                    // A cancelled request ends with no values and no message. Other failures are
                    // shown to the user.
                    return new List<SeltavanItem>();
                }
                catch (Exception ex)
                {
                    await ShowFilterErrorAsync(ex.Message);
                    return new List<SeltavanItem>();
                }
                finally
                {
                    // The progress entry is stopped and removed on every path, including the early
                    // returns above.
                    task.Stop();
                    BacopHelper.RemoveTask(task);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Walks nested groups down to their rows and adds the rows to the result.
    /// </summary>
    private static void AddGroupItems(IEnumerable items, List<SeltavanItem> result)
    {
        foreach (object item in items)
        {
            if (item is AggregateFunctionsGroup subGroup)
            {
                AddGroupItems(subGroup.Items, result);
            }
            else
            {
                result.Add((SeltavanItem)item);
            }
        }
    }

    /// <summary>
    /// The distinct values are computed under the same filters and search text the grid currently
    /// applies, excluding this column's own filter.
    /// </summary>
    private List<IFilterDescriptor> BuildDistinctValueFilters(GridState<SeltavanItem> gridState)
    {
        // Starts from a copy, so the grid state's own list is left unchanged.
        List<IFilterDescriptor> filters = gridState.FilterDescriptors?.ToList() ?? new List<IFilterDescriptor>();
        // Each top-level filter is tested on its own through FindOwnColumnFilter. Every composite
        // recognised as this column's filter is dropped, so the listed values are not narrowed by
        // the column's current choice.
        filters.RemoveAll(f => FindOwnColumnFilter(new[] { f }) != null);
        if (gridState.SearchFilter is not null)
        {
            // The grid's search filter is added, so the values match the rows the current search
            // leaves visible.
            filters.Add(gridState.SearchFilter);
        }

        return filters;
    }

    /// <summary>
    /// Returns the first top-level composite whose first child is a plain FilterDescriptor on this
    /// column's field, or null. Only the first child is checked, and a plain FilterDescriptor at
    /// top level is never matched.
    /// </summary>
    private CompositeFilterDescriptor FindOwnColumnFilter(IEnumerable<IFilterDescriptor> filters)
    {
        foreach (IFilterDescriptor filter in filters)
        {
            if (filter is CompositeFilterDescriptor descriptor && descriptor.FilterDescriptors.Count > 0
                && descriptor.FilterDescriptors[0] is FilterDescriptor filterDescriptor
                && filterDescriptor.Member == _Column?.FieldName)
            {
                return descriptor;
            }
        }

        return null;
    }

    /// <summary>
    /// Resets the checkbox selection to an empty OR composite. If the column already has a filter,
    /// the selection is refilled with the descriptors the helper reconstructs from it, so
    /// previously chosen values show as ticked.
    /// </summary>
    private void InitializeCurrentSelection(GridState<SeltavanItem> gridState)
    {
        CompositeFilterDescriptor = new CompositeFilterDescriptor
        {
            LogicalOperator = FilterCompositionLogicalOperator.Or,
        };

        CompositeFilterDescriptor existingFilter = FindOwnColumnFilter(gridState.FilterDescriptors ?? new List<IFilterDescriptor>());

        // Controls the colour of the clear icon.
        FilterIsSet = existingFilter != null;

        if (existingFilter == null)
        {
            return;
        }

        foreach (FilterDescriptor selectedDescriptor in SmStringColumnFilterDescriptorHelper.ReconstructSelection(existingFilter.FilterDescriptors))
        {
            CompositeFilterDescriptor.FilterDescriptors.Add(selectedDescriptor);
        }
    }

    /// <summary>
    /// Posts the column's distinct-value query to the server and returns the parsed response. It
    /// returns null on a non-success status, on cancellation or on an exception; every case except
    /// cancellation shows an error message.
    /// </summary>
    private async Task<GetColumnDistinctValuesResponse> GetColumnDistinctValuesAsync(System.Net.Http.HttpClient httpClient, string token, DtsInfo dtsInfo, DataSourceRequest dtsRequest, CancellationToken cancelToken)
    {
        try
        {
            // Unlike FillList, this method uses the setting only when it parses to a value above
            // 0. The limit is sent to the server as MaxRowCount.
            int maxDistinctValues = 1000;
            SettingsParameter configuredMaxDistinctValuesSetting = StateProvider.GetDatabaseParameter()?.GetSetting("IXVONIXClient", "RadGridView", "MaxDistinctValues");
            if (int.TryParse(configuredMaxDistinctValuesSetting?.Value, out int configuredMaxDistinctValues) && configuredMaxDistinctValues > 0)
            {
                maxDistinctValues = configuredMaxDistinctValues;
            }

            // The same camelCase options serialise the inner grid request, serialise the outer
            // request body and read the reply.
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };

            // The DataSourceRequest is sent as UTF-8 JSON bytes inside the outer request, not as a
            // nested object.
            byte[] dtsRequestBytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dtsRequest, options));

            GetColumnDistinctValuesRequest request = new GetColumnDistinctValuesRequest()
            {
                Token = token,
                ViewName = dtsInfo?.ViewName,
                ColumnName = _Column?.FieldName,
                DtsRequest = dtsRequestBytes,
                MaxRowCount = maxDistinctValues,
            };

            // The endpoint path is appended to the text of the client's BaseAddress.
            System.Net.Http.HttpResponseMessage response = await httpClient.PostAsJsonAsync(httpClient.BaseAddress?.ToString() + "OpenViewAdvanced/GetColumnDistinctValues", request, options, cancelToken);
            if (!response.IsSuccessStatusCode)
            {
                // The message shows the numeric status and the reason phrase, or a fixed text when
                // there is no reason phrase.
                await ShowFilterErrorAsync($"HTTP {(int)response.StatusCode}: {response.ReasonPhrase ?? "Filterdaten konnten nicht geladen werden."}");
                return null;
            }

            return await response.Content.ReadFromJsonAsync<GetColumnDistinctValuesResponse>(options, cancelToken);
        }
        catch (OperationCanceledException) when (cancelToken.IsCancellationRequested)
        {
            // Cancellation through the passed token returns null without a message.
            return null;
        }
        catch (Exception ex)
        {
            await ShowFilterErrorAsync(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Shows an error message box, using a fixed text when errorMessage is blank. Nothing is shown
    /// when the handler from StateProvider is not an SmMessageBox.
    /// </summary>
    private async Task ShowFilterErrorAsync(string errorMessage)
    {
        if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
        {
            await messageBox.ShowMessageBoxAsync(
                string.IsNullOrWhiteSpace(errorMessage) ? "Filterdaten konnten nicht geladen werden." : errorMessage,
                MessageType.Error,
                MessageBoxButtons.OK);
        }
    }

    /// <summary>
    /// Drops everything ShowFilter captured. With _Column null the window leaves the render tree,
    /// and with Grid null a later SetFilterAsync returns at once.
    /// </summary>
    private void ClearData()
    {
        _filterData.Clear();
        _Column = null;
        Grid = null;
        CompositeFilterDescriptor = new CompositeFilterDescriptor();
        _dataCounter.Clear();
        _filterDataLoadedFromServer = false;
        MainGrid = null;
        _showAvailableFilters = false;
    }

    /// <summary>
    /// Whether the operator list is expanded.
    /// </summary>
    private bool _showAvailableFilters = false;
    /// <summary>
    /// True once the server has answered. It tells ShowFilter which emptiness test applies and that
    /// FillList must be skipped.
    /// </summary>
    private bool _filterDataLoadedFromServer = false;

    /// <summary>
    /// Switches this column's filter to newOperator at once and keeps the current value. Example: a
    /// filter Contains "abc" becomes StartsWith "abc" when the StartsWith entry is clicked. IsNull
    /// and IsNotNull are applied without a value. For other operators with no current value, the
    /// column's filter is removed and only the filter row's operator is set.
    /// </summary>
    private async Task SelectAvailableFilter(FilterOperator newOperator)
    {
        await RunWithWaitIndicatorAsync("Filter wird angewendet", async () =>
        {
            if (Grid != null && MainGrid != null && _Column != null)
            {
                GridState<SeltavanItem> gridState = Grid.GetState();
                if (gridState.FilterDescriptors != null)
                {
                    // IsNull and IsNotNull need no operand, so they always produce a filter.
                    bool removeFilter = newOperator is FilterOperator.IsNull or FilterOperator.IsNotNull;
                    CompositeFilterDescriptor currentDescriptor = FindOwnColumnFilter(gridState.FilterDescriptors);
                    // Read before DeleteFilter runs, because DeleteFilter takes this first child
                    // out of the composite.
                    object currentValueObj = currentDescriptor?.FilterDescriptors.OfType<FilterDescriptor>().FirstOrDefault()?.Value;

                    bool filterChanged = false;
                    DeleteFilter(gridState, ref filterChanged);

                    if (removeFilter || !string.IsNullOrEmpty(currentValueObj?.ToString()))
                    {
                        CompositeFilterDescriptor newDescriptor = new CompositeFilterDescriptor();
                        newDescriptor.FilterDescriptors.Add(new FilterDescriptor(_Column.FieldName, newOperator, removeFilter ? null : currentValueObj) { MemberType = _Column.ColumnType });
                        gridState.FilterDescriptors.Add(newDescriptor);
                    }

                    // The filter row's operator is set for the field in both branches, before the
                    // state is applied.
                    await MainGrid.SetFilterRowOperatorAsync(_Column.FieldName, newOperator);
                    await Grid.SetStateAsync(gridState);
                    await MainGrid.UpdateFilterDisplay(gridState, true);
                }
            }
        });

        // RunWithWaitIndicatorAsync has already hidden the window. ClearData runs before
        // CloseWindow, so CloseWindow's SetFilterAsync finds no grid and does not apply the
        // checkbox selection over this filter.
        ClearData();
        await CloseWindow(new MouseEventArgs());
    }

    /// <summary>
    /// Hides the window and re-renders first, then runs the action while a background-task entry
    /// shows the message. The entry is stopped and removed even if the action throws, and the
    /// exception still propagates.
    /// </summary>
    private async Task RunWithWaitIndicatorAsync(string message, Func<Task> action)
    {
        WindowVisible = false;
        await InvokeAsync(new Action(StateHasChanged));

        BaCopTask task = BacopHelper.AddTask(StateProvider, SeltavanClient, message, "", true);
        try
        {
            await action();
        }
        finally
        {
            task.Stop();
            BacopHelper.RemoveTask(task);
        }
    }

    /// <summary>
    /// The button handlers share one pattern: run the action, then ClearData, then CloseWindow.
    /// Because ClearData sets Grid to null, the SetFilterAsync inside CloseWindow returns at once
    /// and the checkbox selection is not applied on top of the action.
    /// </summary>
    public async Task ShowDuplicateData(MouseEventArgs args)
    {
        await RunWithWaitIndicatorAsync("Doppelte Daten werden gefiltert", ShowDuplicateData);
        ClearData();
        await CloseWindow(args);
    }

    /// <summary>
    /// Runs without the wait indicator, so the window stays visible while the clipboard is read.
    /// </summary>
    public async Task ReadClipboardData(MouseEventArgs args)
    {
        await ReadClipboardData();
        ClearData();
        await CloseWindow(args);
    }

    public async Task FilterDuplicateData(MouseEventArgs args)
    {
        await RunWithWaitIndicatorAsync("Unikate werden gefiltert", FilterDuplicateData);
        ClearData();
        await CloseWindow(args);
    }

    /// <summary>
    /// The clear action, which also runs without the wait indicator.
    /// </summary>
    public async Task DeleteFilter(MouseEventArgs args)
    {
        await DeleteFilterAsync();
        ClearData();
        await CloseWindow(args);
    }

    /// <summary>
    /// Ok path: applies the checkbox selection through SetFilterAsync, then clears and hides. When
    /// the other handlers call it after ClearData, it only hides the window.
    /// </summary>
    public async Task CloseWindow(MouseEventArgs args)
    {
        await SetFilterAsync();
        ClearData();
        WindowVisible = false;
        await InvokeAsync(new Action(StateHasChanged));
    }

    /// <summary>
    /// Closes without touching the grid, and the selection is discarded.
    /// </summary>
    public async Task CancelWindow(MouseEventArgs args)
    {
        ClearData();
        WindowVisible = false;
        await InvokeAsync(new Action(StateHasChanged));
    }

    /// <summary>
    /// Supplies the device mode, database settings, HTTP client, token and message box handler used
    /// above.
    /// </summary>
    [Inject] IAccountManagement StateProvider { get; set; }

    [Inject] IImageCacheService ImageCacheService { get; set; }

    [Inject] IHelperService HelperService { get; set; }

    [Inject] ICameraService CameraService { get; set; }

    [Inject] SplashScreenHandler Splash { get; set; }

    [Inject] MemoryLogger Logger { get; set; }

    [Inject] ThemeFactory ThemesFactory { get; set; }

    [Inject] MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject] OptionsWindowHandler OptionsWindowHandling { get; set; }

    /// <summary>
    /// Source of the pasted text in ReadClipboardData.
    /// </summary>
    [Inject] ClipboardService ClipboardService { get; set; }

    [Inject] BasicObjectManager Bom { get; set; }

    [Inject] ISeltavanClientClient SeltavanClient { get; set; }

    [Inject] IJSRuntime Js { get; set; }

    /// <summary>
    /// Called when the window changes its own visibility. Closing this way applies the selection as
    /// Ok does; opening only records the new state.
    /// </summary>
    private async Task VisibleChangedHandler(bool currVisible)
    {
        if (!currVisible)
        {
            await SetFilterAsync();
            ClearData();
        }

        WindowVisible = currVisible;
    }
}
