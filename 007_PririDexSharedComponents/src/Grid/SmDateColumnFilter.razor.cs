/*
 * Shows a modal date filter for one grid column: a Telerik window with a date range picker and
 * quick-pick toggles (days, last 7 days, weeks, months, years) that read and write that column's
 * entries in the Telerik grid's filter state. ShowFilter binds the component to an SmGrid and
 * column, places the window, and sets the toggles or picker from the filters already present. Ok,
 * or closing the window through VisibleChanged, runs SetFilterAsync. It drops every top-level
 * composite holding a descriptor for the column and adds one new composite. The new state goes to
 * the grid, and SmGrid refreshes its filter display. Every closing path ends in ClearData, which
 * nulls the column so nothing renders until the next ShowFilter.
 */
using PririDex.Common;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.Services;
using System.Linq;
using Telerik.DataSource;
using PririDex.Common.Helpers;
using Telerik.DataSource.Extensions;
using Telerik.SvgIcons;
using Microsoft.JSInterop;
using FilterOperator = Telerik.DataSource.FilterOperator;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// One instance is reused for many openings: the column, grid references, picker values and
    /// toggles live in instance state set by ShowFilter and reset by ClearData, so each close path
    /// must clear before the next ShowFilter or old picks would carry over.
    /// </summary>
    public class SmDateColumnFilter : ComponentBase
    {
        /// <summary>
        /// Raw CSS emitted as markup on each render of the window; it pads the window content,
        /// truncates long checkbox labels with an ellipsis and gives the filter rows a
        /// left-aligned, full-width look with a hover colour, falling back to fixed colours when
        /// the theme variables are absent.
        /// </summary>
        private const string FilterWindowStyle = @"<style>
        .sm-filter-window .k-window-content {
            padding-left: 10px;
            padding-right: 10px;
            padding-top: 10px;
            padding-bottom: 10px;
            background-color: var(--kendo-color-surface, #fafafa);
        }

        .k-checkbox-label {
            overflow: hidden;
            text-overflow: ellipsis;
            white-space: nowrap;
        }

        .sm-filter-buttons {
            width: 100%;
            background-color: var(--kendo-color-surface, #fafafa);
            justify-content: left;
        }

        .sm-dialog-buttons {
            width: 100px;
            margin-left: 5px;
        }

        .button-container {
            text-align: right; /* Ensure buttons are aligned to the right */
        }

        .sm-filter-buttons:hover {
            width: 100%;
            background-color: var(--kendo-color-base-hover, #ebebeb);
            justify-content: left;
        }
    </style>";

        /// <summary>
        /// Column being filtered; its FieldName is the Member every lookup, removal and new
        /// descriptor uses. While it is null BuildRenderTree emits nothing.
        /// </summary>
        private ColumnSetting _Column;
        /// <summary>
        /// Quick-pick toggle states, one per button. Several may be on at once; SetFilterAsync then
        /// joins their ranges with Or.
        /// </summary>
        private bool _todaySelected;
        private bool _tomorrowSelected;
        private bool _yesterdaySelected;
        private bool _last7Days;
        private bool _currentWeek;
        private bool _lastWeek;
        private bool _nextWeek;
        private bool _currentMonth;
        private bool _nextMonth;
        private bool _lastMonth;
        private bool _currentYear;
        private bool _nextYear;
        private bool _lastYear;

        /// <summary>
        /// Only drives the colour of the delete button's icon through GetThemeColorFilter.
        /// </summary>
        bool FilterIsSet { get; set; }

        bool WindowVisible { get; set; }
        /// <summary>
        /// Window position as CSS strings; LeftChanged and TopChanged write back here so a dragged
        /// window keeps its place when the component re-renders.
        /// </summary>
        string WindowLeft { get; set; } = "50px";
        string WindowTop { get; set; } = "50px";
        /// <summary>
        /// Telerik grid whose GridState is read for the initial picks and written by SetFilterAsync
        /// and DeleteFilterAsync.
        /// </summary>
        TelerikGrid<SeltavanItem> Grid { get; set; }
        /// <summary>
        /// Wrapping SmGrid, told through UpdateFilterDisplay after the grid state changes; may be
        /// null, and each call site checks it.
        /// </summary>
        SmGrid MainGrid { get; set; }

        /// <summary>
        /// Two-way bound to the date range picker; both must be non-null for the range branch of
        /// SetFilterAsync, which also requires no toggle to be on.
        /// </summary>
        DateTime? StartValue { get; set; }
        DateTime? EndValue { get; set; }
        /// <summary>
        /// Passed to the range picker as its DebounceDelay parameter.
        /// </summary>
        int DebounceDelay { get; set; } = 200;
        CompositeFilterDescriptor CompositeFilterDescriptor { get; set; } = new CompositeFilterDescriptor();

        #region IDialogMembers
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

        #endregion

        /// <summary>
        /// Renders the style block and a modal TelerikWindow whose visibility, position and content
        /// come from this component's state; sequence numbers are fixed constants so the diff can
        /// match nodes between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // After ClearData, or before the first ShowFilter, the component renders nothing at
            // all, including the window.
            if (_Column == null)
                return;

            builder.AddMarkupContent(0, FilterWindowStyle);
            builder.OpenComponent<TelerikWindow>(1);
            builder.AddComponentParameter(2, "Class", "sm-filter-window");
            builder.AddComponentParameter(3, "Visible", WindowVisible);
            builder.AddComponentParameter(4, "Width", "350px");
            // Closing by overlay click still reaches VisibleChangedHandler with false, which
            // applies the current picks just like Ok.
            builder.AddComponentParameter(5, "CloseOnOverlayClick", true);
            builder.AddComponentParameter(6, "Modal", true);
            builder.AddComponentParameter(7, "VisibleChanged", EventCallback.Factory.Create<bool>(this, VisibleChangedHandler));
            builder.AddComponentParameter(8, "PersistContent", false);
            builder.AddComponentParameter(9, "Left", WindowLeft);
            // Without these callbacks the window would be re-rendered at the Left and Top values
            // set in ShowFilter after being dragged.
            builder.AddComponentParameter(10, "LeftChanged", EventCallback.Factory.Create<string>(this, value => WindowLeft = value));
            builder.AddComponentParameter(11, "Top", WindowTop);
            builder.AddComponentParameter(12, "TopChanged", EventCallback.Factory.Create<string>(this, value => WindowTop = value));
            // Window body is built by a separate method so the region-based helpers there can
            // start their own sequence numbering.
            builder.AddAttribute(13, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the window body: the range picker, a delete row, thirteen toggle rows and the Ok
        /// and Abbrechen buttons. Regions wrap each helper call because every helper call restarts
        /// its sequence numbers at 0, which Blazor only allows inside its own region.
        /// </summary>
        private void BuildWindowContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "max-height: 300px; overflow-y: auto;");
            builder.OpenComponent<TelerikDateRangePicker<DateTime?>>(2);
            builder.AddComponentParameter(3, "Id", "outbound-date");
            builder.AddComponentParameter(4, "DebounceDelay", DebounceDelay);
            builder.AddComponentParameter(5, "Orientation", CalendarOrientation.Horizontal);
            builder.AddComponentParameter(6, "ShowWeekNumbers", true);
            builder.AddComponentParameter(7, "StartValue", StartValue);
            builder.AddComponentParameter(8, "StartValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => StartValue = value));
            // The value expressions pair with the StartValue and EndValue bindings so the picker
            // can identify the bound properties, as Blazor input components expect alongside
            // two-way binding.
            builder.AddComponentParameter(9, "StartValueExpression", (Expression<Func<DateTime?>>)(() => StartValue));
            builder.AddComponentParameter(10, "EndValue", EndValue);
            builder.AddComponentParameter(11, "EndValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => EndValue = value));
            builder.AddComponentParameter(12, "EndValueExpression", (Expression<Func<DateTime?>>)(() => EndValue));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sm-filter-buttons");
            builder.OpenComponent<TelerikButton>(15);
            builder.AddComponentParameter(16, "Class", "sm-filter-buttons");
            builder.AddComponentParameter(17, "Rounded", "sm");
            builder.AddComponentParameter(18, "Size", "sm");
            builder.AddComponentParameter(19, "FillMode", "clear");
            // Delete row: removes the column's filters from the grid and closes without applying
            // anything (see DeleteFilter(MouseEventArgs)).
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteFilter));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikSvgIcon>(22);
                // Red icon when ShowFilter found an active filter for this column, otherwise the
                // theme's default colour.
                content.AddComponentParameter(23, "ThemeColor", GetThemeColorFilter());
                content.AddComponentParameter(24, "Icon", SvgIcon.FilterClear);
                content.CloseComponent();
                content.AddContent(25, " Filter löschen");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Each toggle gets its current flag and a setter lambda; a click runs the setter
            // through an EventCallback bound to this component, which then re-renders with the new
            // flag.
            builder.OpenRegion(26);
            BuildToggleButton(builder, _todaySelected, value => _todaySelected = value, SvgIcon.CalendarDate, "Heute");
            builder.CloseRegion();

            builder.OpenRegion(27);
            BuildToggleButton(builder, _yesterdaySelected, value => _yesterdaySelected = value, SvgIcon.CalendarDate, "Gestern");
            builder.CloseRegion();

            builder.OpenRegion(28);
            BuildToggleButton(builder, _tomorrowSelected, value => _tomorrowSelected = value, SvgIcon.CalendarDate, "Morgen");
            builder.CloseRegion();

            builder.OpenRegion(29);
            BuildToggleButton(builder, _last7Days, value => _last7Days = value, SvgIcon.Calendar, "Während der letzten 7 Tage");
            builder.CloseRegion();

            builder.OpenRegion(30);
            BuildToggleButton(builder, _currentWeek, value => _currentWeek = value, SvgIcon.Calendar, "aktuelle Woche");
            builder.CloseRegion();

            builder.OpenRegion(31);
            BuildToggleButton(builder, _lastWeek, value => _lastWeek = value, SvgIcon.Calendar, "letzte Woche");
            builder.CloseRegion();

            builder.OpenRegion(32);
            BuildToggleButton(builder, _nextWeek, value => _nextWeek = value, SvgIcon.Calendar, "nächste Woche");
            builder.CloseRegion();

            builder.OpenRegion(33);
            BuildToggleButton(builder, _currentMonth, value => _currentMonth = value, SvgIcon.Calendar, "aktueller Monat");
            builder.CloseRegion();

            builder.OpenRegion(34);
            BuildToggleButton(builder, _nextMonth, value => _nextMonth = value, SvgIcon.Calendar, "nächster Monat");
            builder.CloseRegion();

            builder.OpenRegion(35);
            BuildToggleButton(builder, _lastMonth, value => _lastMonth = value, SvgIcon.Calendar, "letzter Monat");
            builder.CloseRegion();

            builder.OpenRegion(36);
            BuildToggleButton(builder, _currentYear, value => _currentYear = value, SvgIcon.Calendar, "aktuelles Jahr");
            builder.CloseRegion();

            builder.OpenRegion(37);
            BuildToggleButton(builder, _nextYear, value => _nextYear = value, SvgIcon.Calendar, "nächstes Jahr");
            builder.CloseRegion();

            builder.OpenRegion(38);
            BuildToggleButton(builder, _lastYear, value => _lastYear = value, SvgIcon.Calendar, "letztes Jahr");
            builder.CloseRegion();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "button-container");

            builder.OpenRegion(41);
            // Ok applies the current picks via SetFilterAsync before clearing and hiding.
            BuildDialogButton(builder, CloseWindow, "success", SvgIcon.CheckCircle, "Ok");
            builder.CloseRegion();

            builder.OpenRegion(42);
            // Abbrechen hides and clears without touching the grid state.
            BuildDialogButton(builder, CancelWindow, "error", SvgIcon.XCircle, "Abbrechen");
            builder.CloseRegion();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders one full-width toggle row. The selected value is captured when rendered, so the
        /// icon switches to a success-coloured check circle only after the setter has run and the
        /// component has re-rendered.
        /// </summary>
        private void BuildToggleButton(RenderTreeBuilder builder, bool selected, Action<bool> selectedChanged, ISvgIcon icon, string text)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sm-filter-buttons");
            builder.OpenComponent<TelerikToggleButton>(2);
            builder.AddComponentParameter(3, "Class", "sm-filter-buttons");
            builder.AddComponentParameter(4, "Rounded", "sm");
            builder.AddComponentParameter(5, "Size", "sm");
            builder.AddComponentParameter(6, "FillMode", "clear");
            builder.AddComponentParameter(7, "Selected", selected);
            // Wrapping the Action in an EventCallback with this as receiver makes Blazor re-render
            // the component after the flag changes.
            builder.AddComponentParameter(8, "SelectedChanged", EventCallback.Factory.Create<bool>(this, selectedChanged));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikSvgIcon>(10);
                content.AddComponentParameter(11, "ThemeColor", selected ? "success" : "base");
                content.AddComponentParameter(12, "Icon", selected ? SvgIcon.CheckCircle : icon);
                content.CloseComponent();
                content.AddContent(13, " " + text);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one solid dialog button whose click awaits the given handler; the icon takes the
        /// given theme colour while the button itself stays base-coloured.
        /// </summary>
        private void BuildDialogButton(RenderTreeBuilder builder, Func<MouseEventArgs, Task> onClick, string iconColor, ISvgIcon icon, string text)
        {
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Class", "sm-dialog-buttons");
            builder.AddComponentParameter(2, "ThemeColor", "base");
            builder.AddComponentParameter(3, "Rounded", "sm");
            builder.AddComponentParameter(4, "Size", "sm");
            builder.AddComponentParameter(5, "FillMode", "solid");
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikSvgIcon>(8);
                content.AddComponentParameter(9, "ThemeColor", iconColor);
                content.AddComponentParameter(10, "Icon", icon);
                content.CloseComponent();
                content.AddContent(11, " " + text);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens the window for one column at page position x/y. It first reads back the existing
        /// filters. Week, month and year toggles come from CheckFilter and day toggles from
        /// CheckRange. Only when no toggle matched is the picker filled from GetFilter. Must be
        /// called before anything renders, because _Column gates rendering.
        /// </summary>
        public async Task ShowFilter(SmGrid grid, ColumnSetting column, int x, int y)
        {
            this._Column = column;

            Grid = grid.GetGrid();
            MainGrid = grid;

            // Invariant formatting keeps the CSS value culture-independent; x = 120 gives "120px".
            WindowLeft = x.ToString(CultureInfo.InvariantCulture) + "px";
            WindowTop = y.ToString(CultureInfo.InvariantCulture) + "px";

            WindowVisible = true;
            CompositeFilterDescriptor = new CompositeFilterDescriptor();

            // Without a grid, toggles and picker keep whatever state they had, which after
            // ClearData is all off and empty.
            if (Grid != null)
            {
                // Week toggles are detected when both the start and the end produced by
                // DateTimeHelper.CalculateDateTime for the same offset (+0, -1, +1) appear as
                // dates among the column's descriptors, matching the expressions SetFilterAsync
                // uses.
                _currentWeek = CheckFilter(Grid.GetState(), [DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO+0"), DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO+0")]);
                _lastWeek = CheckFilter(Grid.GetState(), [DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO-1"), DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO-1")]);
                _nextWeek = CheckFilter(Grid.GetState(), [DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO+1"), DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO+1")]);

                // Month bounds: the 1st of the month, and the 1st plus one month minus one day;
                // for a 30-day month this gives day 1 and day 30. The next and previous months
                // shift the 1st by +1 and -1 month before the same step.
                DateTime[] monthsMo = [new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1)];
                DateTime[] monthsNMo = [new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1), new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(2).AddDays(-1)];
                DateTime[] monthsVMo = [new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-1), new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddDays(-1)];
                // Year bounds run from 1 January to 31 December of the current, next and previous
                // year.
                DateTime[] yearsMo = [new DateTime(DateTime.Now.Year, 1, 1), new DateTime(DateTime.Now.Year, 12, 31)];
                DateTime[] yearsNMo = [new DateTime(DateTime.Now.Year + 1, 1, 1), new DateTime(DateTime.Now.Year + 1, 12, 31)];
                DateTime[] yearsVMo = [new DateTime(DateTime.Now.Year - 1, 1, 1), new DateTime(DateTime.Now.Year - 1, 12, 31)];
                _currentMonth = CheckFilter(Grid.GetState(), monthsMo);
                _nextMonth = CheckFilter(Grid.GetState(), monthsNMo);
                _lastMonth = CheckFilter(Grid.GetState(), monthsVMo);
                _currentYear = CheckFilter(Grid.GetState(), yearsMo);
                _nextYear = CheckFilter(Grid.GetState(), yearsNMo);
                _lastYear = CheckFilter(Grid.GetState(), yearsVMo);

                // Day-level toggles are only read back when none of the week, month or year
                // toggles matched; otherwise they remain as they were.
                if (!_currentWeek && !_lastWeek && !_nextWeek && !_currentMonth && !_nextMonth && !_lastMonth && !_currentYear && !_lastYear && !_nextYear)
                {
                    _todaySelected = CheckRange(Grid.GetState().FilterDescriptors, DateTime.Now.Date, DateTime.Now.Date);
                    _yesterdaySelected = CheckRange(Grid.GetState().FilterDescriptors, DateTime.Now.Date.AddDays(-1), DateTime.Now.Date.AddDays(-1));
                    _tomorrowSelected = CheckRange(Grid.GetState().FilterDescriptors, DateTime.Now.Date.AddDays(1), DateTime.Now.Date.AddDays(1));
                    // Last 7 days is recognised by a range from seven days before today to today.
                    _last7Days = CheckRange(Grid.GetState().FilterDescriptors, DateTime.Now.Date.AddDays(-7), DateTime.Now.Date);
                }
            }

            // With no toggle selected the picker shows the column's stored range, if any; the
            // range and the toggles are not shown together.
            if (!IsToggleSelected())
            {
                // DateTime.MaxValue marks "no descriptor found"; GetFilter only overwrites it on a
                // match, so an untouched value leaves the picker unchanged.
                DateTime? startDate = DateTime.MaxValue;
                DateTime? endDate = DateTime.MaxValue;
                if (Grid != null)
                {
                    // The return value is not used; only the ref results matter here.
                    GetFilter(Grid.GetState(), ref startDate, ref endDate);
                }
                if (startDate != null && startDate != DateTime.MaxValue)
                {
                    StartValue = startDate;
                }
                if (endDate != null && endDate != DateTime.MaxValue)
                {
                    EndValue = endDate;
                }
            }

            // A partial range (only one end found) does not count as a set filter.
            FilterIsSet = IsToggleSelected() || (StartValue != null && EndValue != null);

            // ShowFilter is called from outside this component's event handlers, so the re-render
            // is dispatched through InvokeAsync onto the renderer's context.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Reports whether the descriptors contain a start descriptor (IsGreaterThanOrEqualTo)
        /// dated start and an end descriptor dated end for this column, comparing dates only. Both
        /// must sit in the same composite level, or a nested composite must satisfy the check on
        /// its own. That level-by-level rule lets each Or child built by AddDateFilter be
        /// recognised separately.
        /// </summary>
        private bool CheckRange(IEnumerable<IFilterDescriptor> descriptors, DateTime start, DateTime end)
        {
            bool hasStart = false;
            bool hasEnd = false;
            foreach (IFilterDescriptor descriptor in descriptors)
            {
                if (descriptor is FilterDescriptor fd && fd.Member == _Column.FieldName && fd.Value is DateTime value)
                {
                    // Any operator other than IsGreaterThanOrEqualTo counts as an end bound; an
                    // end stored as 23:59 on the end day still matches because only .Date is
                    // compared.
                    if (fd.Operator == FilterOperator.IsGreaterThanOrEqualTo)
                        hasStart |= value.Date == start.Date;
                    else
                        hasEnd |= value.Date == end.Date;
                }
                else if (descriptor is CompositeFilterDescriptor child && CheckRange(child.FilterDescriptors, start, end))
                {
                    return true;
                }
            }
            // Empty descriptors, or only one bound found, give false.
            return hasStart && hasEnd;
        }

        /// <summary>
        /// An empty string leaves the icon in its default colour.
        /// </summary>
        private string GetThemeColorFilter()
        {
            if (FilterIsSet)
                return "error";

            return "";
        }

        /// <summary>
        /// Removes this column's filters from the live grid state; Grid and FilterDescriptors are
        /// checked first because ClearData nulls Grid and the state may have no descriptor list.
        /// </summary>
        private async Task DeleteFilterAsync()
        {
            if (Grid == null)
                return;

            GridState<SeltavanItem> gridState = Grid.GetState();
            if (gridState.FilterDescriptors == null)
                return;

            bool filterChanged = false;
            DeleteFilter(gridState, ref filterChanged);
            // The grid state and the SmGrid display are only pushed when at least one descriptor
            // was removed.
            if (filterChanged)
            {
                await Grid.SetStateAsync(gridState);
                if (MainGrid != null)
                    await MainGrid.UpdateFilterDisplay(gridState, true);
            }

        }

        /// <summary>
        /// Copies the dates of this column's start and end descriptors into startDate and endDate,
        /// truncated to the day. It looks into top-level composites and, through the overload, any
        /// nested composites; top-level plain descriptors are not inspected. When several
        /// descriptors match, the last one visited wins. Non-DateTime values throw in the cast and
        /// are skipped by the empty catch.
        /// </summary>
        private bool GetFilter(GridState<SeltavanItem> gridState, ref DateTime? startDate, ref DateTime? endDate)
        {
            // Iterates a copy of the top-level list.
            List<IFilterDescriptor> filterDescriptors = gridState.FilterDescriptors.ToList<IFilterDescriptor>();
            for (int i = 0; i < filterDescriptors.Count; i++)
            {
                CompositeFilterDescriptor compositeFilterDescriptor = filterDescriptors[i] as CompositeFilterDescriptor;
                if (compositeFilterDescriptor != null && compositeFilterDescriptor.FilterDescriptors.Count > 0)
                {
                    for (int j = 0; j < compositeFilterDescriptor.FilterDescriptors.Count; j++)
                    {
                        FilterDescriptor filterDescriptor = compositeFilterDescriptor.FilterDescriptors[j] as FilterDescriptor;
                        if (filterDescriptor != null)
                        {
                            if (filterDescriptor.Member == _Column.FieldName)
                            {
                                try
                                {
                                    if (filterDescriptor.Value is not null)
                                    {
                                        DateTime dt = (DateTime)filterDescriptor.Value;
                                        // Any operator other than IsGreaterThanOrEqualTo is
                                        // treated as the end bound, matching how SetFilterAsync
                                        // builds its pairs.
                                        if (filterDescriptor.Operator == FilterOperator.IsGreaterThanOrEqualTo)
                                        {
                                            startDate = dt.Date;
                                        }
                                        else
                                        {
                                            endDate = dt.Date;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            CompositeFilterDescriptor arrayFilter = compositeFilterDescriptor.FilterDescriptors[j] as CompositeFilterDescriptor;
                            if (arrayFilter != null)
                            {
                                bool res = GetFilter(arrayFilter, ref startDate, ref endDate);

                                if (res == true)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Nested counterpart of GetFilter: same matching on the column and operator, recursing
        /// into child composites. There is no null check here; a null Value makes the unboxing cast
        /// throw, and the empty catch skips it.
        /// </summary>
        private bool GetFilter(CompositeFilterDescriptor compositeFilter, ref DateTime? startDate, ref DateTime? endDate)
        {
            if (compositeFilter.FilterDescriptors.Count > 0)
            {
                for (int j = 0; j < compositeFilter.FilterDescriptors.Count; j++)
                {
                    FilterDescriptor filterDescriptor = compositeFilter.FilterDescriptors[j] as FilterDescriptor;
                    if (filterDescriptor != null)
                    {
                        if (filterDescriptor.Member == _Column.FieldName)
                        {
                            try
                            {
                                DateTime dt = (DateTime)filterDescriptor.Value;
                                if (filterDescriptor.Operator == FilterOperator.IsGreaterThanOrEqualTo)
                                {
                                    startDate = dt.Date;
                                }
                                else
                                {
                                    endDate = dt.Date;
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        CompositeFilterDescriptor arrayFilter = compositeFilter.FilterDescriptors[j] as CompositeFilterDescriptor;
                        if (arrayFilter != null)
                        {
                            bool res = GetFilter(arrayFilter, ref startDate, ref endDate);

                            if (res == true)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when every given date is found by the single-date CheckFilter. Dates are
        /// matched independently, so the start and the end may come from different descriptors and
        /// operators are ignored. An empty array gives false because check starts as dTimes.Length
        /// &gt; 0.
        /// </summary>
        private bool CheckFilter(GridState<SeltavanItem> gridState, DateTime[] dTimes)
        {
            bool check = (dTimes.Length > 0);
            foreach (DateTime dt in dTimes)
            {
                if (!CheckFilter(gridState, dt))
                {
                    check = false;
                    break;
                }
            }

            return check;
        }
        /// <summary>
        /// Searches top-level composites and their nested composites for any descriptor of this
        /// column whose value has the same calendar date as dt; the first hit returns true.
        /// Top-level plain descriptors are not inspected.
        /// </summary>
        private bool CheckFilter(GridState<SeltavanItem> gridState, DateTime dt)
        {
            List<IFilterDescriptor> filterDescriptors = gridState.FilterDescriptors.ToList<IFilterDescriptor>();
            for (int i = 0; i < filterDescriptors.Count; i++)
            {
                CompositeFilterDescriptor compositeFilterDescriptor = filterDescriptors[i] as CompositeFilterDescriptor;
                if (compositeFilterDescriptor != null && compositeFilterDescriptor.FilterDescriptors.Count > 0)
                {
                    for (int j = 0; j < compositeFilterDescriptor.FilterDescriptors.Count; j++)
                    {
                        FilterDescriptor filterDescriptor = compositeFilterDescriptor.FilterDescriptors[j] as FilterDescriptor;
                        if (filterDescriptor != null)
                        {
                            if (filterDescriptor.Member == _Column.FieldName)
                            {
                                try
                                {
                                    if (filterDescriptor.Value is not null)
                                    {
                                        DateTime date = (DateTime)filterDescriptor.Value;
                                        // Comparing .Date makes an end bound stored as 23:59 match
                                        // its day: 23:59 on the last day of a month still equals
                                        // that last day.
                                        if (date.Date.Equals(dt.Date))
                                        {
                                            return true;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            CompositeFilterDescriptor arrayFilter = compositeFilterDescriptor.FilterDescriptors[j] as CompositeFilterDescriptor;
                            if (arrayFilter != null)
                            {
                                bool res = CheckFilter(arrayFilter, dt);

                                if (res == true)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Nested counterpart of the single-date CheckFilter. A null or non-DateTime Value throws
        /// in the cast and is skipped by the empty catch.
        /// </summary>
        private bool CheckFilter(CompositeFilterDescriptor compositeFilter, DateTime dt)
        {
            if (compositeFilter.FilterDescriptors.Count > 0)
            {
                for (int j = 0; j < compositeFilter.FilterDescriptors.Count; j++)
                {
                    FilterDescriptor filterDescriptor = compositeFilter.FilterDescriptors[j] as FilterDescriptor;
                    if (filterDescriptor != null)
                    {
                        if (filterDescriptor.Member == _Column.FieldName)
                        {
                            try
                            {
                                DateTime date = (DateTime)filterDescriptor.Value;
                                if (date.Date.Equals(dt.Date))
                                {
                                    return true;
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        CompositeFilterDescriptor arrayFilter = compositeFilter.FilterDescriptors[j] as CompositeFilterDescriptor;
                        if (arrayFilter != null)
                        {
                            bool res = CheckFilter(arrayFilter, dt);

                            if (res == true)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes from the grid state every top-level composite that contains a descriptor for
        /// this column, directly or at any nesting depth. The whole composite goes, including any
        /// descriptors for other members inside it. filterChanged is set when a matching descriptor
        /// was removed.
        /// </summary>
        private void DeleteFilter(GridState<SeltavanItem> gridState, ref bool filterChanged)
        {
            // The loop walks a snapshot, so removing entries from gridState.FilterDescriptors does
            // not shift the indices it is walking.
            List<IFilterDescriptor> filterDescriptors = gridState.FilterDescriptors.ToList<IFilterDescriptor>();

            for (int i = 0; i < filterDescriptors.Count; i++)
            {
                CompositeFilterDescriptor compositeFilterDescriptor = filterDescriptors[i] as CompositeFilterDescriptor;
                if (compositeFilterDescriptor != null && compositeFilterDescriptor.FilterDescriptors.Count > 0)
                {
                    for (int j = 0; j < compositeFilterDescriptor.FilterDescriptors.Count; j++)
                    {
                        FilterDescriptor filterDescriptor = compositeFilterDescriptor.FilterDescriptors[j] as FilterDescriptor;
                        if (filterDescriptor != null)
                        {
                            if (filterDescriptor.Member == _Column.FieldName)
                            {
                                // The matching descriptor is removed from its composite and the
                                // composite itself from the grid state.
                                compositeFilterDescriptor.FilterDescriptors.Remove(filterDescriptor);
                                gridState.FilterDescriptors.Remove(filterDescriptors[i]);
                                filterChanged = true;
                            }
                        }
                        else
                        {
                            CompositeFilterDescriptor arrayFilter = compositeFilterDescriptor.FilterDescriptors[j] as CompositeFilterDescriptor;
                            if (arrayFilter != null)
                            {
                                // A nested match removes one descriptor deep inside; the recursive
                                // call's true return then drops the whole top-level composite.
                                bool res = DeleteFilter(arrayFilter, ref filterChanged);

                                if (res == true)
                                {
                                    gridState.FilterDescriptors.Remove(filterDescriptors[i]);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search that removes the first descriptor for this column it meets, sets
        /// filterChanged and returns true; returns false when none is found or the composite is
        /// empty.
        /// </summary>
        private bool DeleteFilter(CompositeFilterDescriptor compositeFilter, ref bool filterChanged)
        {
            if (compositeFilter.FilterDescriptors.Count > 0)
            {
                for (int j = 0; j < compositeFilter.FilterDescriptors.Count; j++)
                {
                    FilterDescriptor filterDescriptor = compositeFilter.FilterDescriptors[j] as FilterDescriptor;
                    if (filterDescriptor != null)
                    {
                        if (filterDescriptor.Member == _Column.FieldName)
                        {
                            compositeFilter.FilterDescriptors.Remove(filterDescriptor);
                            filterChanged = true;
                            return true;
                        }
                    }
                    else
                    {
                        CompositeFilterDescriptor arrayFilter = compositeFilter.FilterDescriptors[j] as CompositeFilterDescriptor;
                        if (arrayFilter != null)
                        {
                            bool res = DeleteFilter(arrayFilter, ref filterChanged);
                            if (res)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// True if any of the thirteen quick-pick toggles is on; this decides between the range
        /// branch and the toggle branch in SetFilterAsync and whether ShowFilter fills the picker.
        /// </summary>
        private bool IsToggleSelected()
        {
            return (_todaySelected || _tomorrowSelected || _yesterdaySelected || _last7Days || _currentWeek || _lastWeek || _nextWeek || _currentMonth || _nextMonth || _lastMonth || _currentYear || _nextYear || _lastYear);
        }

        /// <summary>
        /// Applies the dialog's choice to the grid. It first removes this column's existing
        /// composites, then appends one new composite and pushes the state to the grid. A complete
        /// picker range with no toggle gives an And pair. Otherwise each selected toggle adds an
        /// And pair to an Or group.
        /// </summary>
        private async Task SetFilterAsync()
        {
            if (Grid == null)
                return;

            GridState<SeltavanItem> gridState = Grid.GetState();
            if (gridState.FilterDescriptors == null)
                return;

            bool filterChanged = false;
            // Removing first means reopening and confirming replaces the column's filter instead
            // of stacking a second one.
            DeleteFilter(gridState, ref filterChanged);

            CompositeFilterDescriptor filterDescriptor;
            // Toggles take priority: with any toggle on, the picker range is ignored even if both
            // ends are set.
            if (StartValue != null && EndValue != null && !IsToggleSelected())
            {
                filterDescriptor = new CompositeFilterDescriptor() { LogicalOperator = FilterCompositionLogicalOperator.And };

                FilterDescriptor fdgt = new FilterDescriptor();
                // Start bound is midnight of the start day, inclusive.
                fdgt.Value = ((DateTime)StartValue).Date;
                fdgt.Operator = FilterOperator.IsGreaterThanOrEqualTo;
                fdgt.Member = _Column.FieldName;
                fdgt.MemberType = _Column.ColumnType;
                filterDescriptor.FilterDescriptors.Add(fdgt);

                FilterDescriptor fdlt = new FilterDescriptor();
                // End bound is the last minute of the end day: midnight + 1 day − 1 minute gives
                // 23:59, so values up to 23:59 on that day pass.
                fdlt.Value = ((DateTime)EndValue).Date.AddDays(1).AddMinutes(-1);
                fdlt.Operator = FilterOperator.IsLessThanOrEqualTo;
                fdlt.Member = _Column.FieldName;
                fdlt.MemberType = _Column.ColumnType;
                filterDescriptor.FilterDescriptors.Add(fdlt);
            }
            else
            {
                // Or lets several toggles combine, so today and yesterday together admit either
                // day.
                filterDescriptor = new CompositeFilterDescriptor() { LogicalOperator = FilterCompositionLogicalOperator.Or };
                if (_todaySelected)
                {
                    AddDateFilter(filterDescriptor, DateTime.Now.Date, DateTime.Now.Date);
                }
                if (_yesterdaySelected)
                {
                    AddDateFilter(filterDescriptor, DateTime.Now.Date.AddDays(-1), DateTime.Now.Date.AddDays(-1));
                }
                if (_tomorrowSelected)
                {
                    AddDateFilter(filterDescriptor, DateTime.Now.Date.AddDays(1), DateTime.Now.Date.AddDays(1));
                }
                if (_last7Days)
                {
                    // The range runs from seven days before today through today, so it covers
                    // eight calendar days.
                    AddDateFilter(filterDescriptor, DateTime.Now.Date.AddDays(-7), DateTime.Now.Date);
                }
                if (_currentWeek)
                {
                    AddDateFilter(filterDescriptor, DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO+0"), DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO+0"));
                }
                if (_lastWeek)
                {
                    AddDateFilter(filterDescriptor, DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO-1"), DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO-1"));
                }
                if (_nextWeek)
                {
                    AddDateFilter(filterDescriptor, DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO+1"), DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO+1"));
                }
                if (_currentMonth)
                {
                    // End is built at 23:59:59 on the 1st, moved one month and back one day,
                    // giving 23:59:59 on the month's last day; AddDateFilter then truncates it to
                    // that day and ends at 23:59.
                    AddDateFilter(filterDescriptor, new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 23, 59, 59).AddMonths(1).AddDays(-1));
                }
                if (_nextMonth)
                {
                    AddDateFilter(filterDescriptor, new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1), new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 23, 59, 59).AddMonths(2).AddDays(-1));
                }
                if (_lastMonth)
                {
                    AddDateFilter(filterDescriptor, new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-1), new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 23, 59, 59).AddDays(-1));
                }
                if (_currentYear)
                {
                    // Year bounds 1 January to 31 December; the seconds on the end are discarded
                    // by AddDateFilter's truncation.
                    AddDateFilter(filterDescriptor, new DateTime(DateTime.Now.Year, 1, 1), new DateTime(DateTime.Now.Year, 12, 31, 23, 59, 59));
                }
                if (_nextYear)
                {
                    AddDateFilter(filterDescriptor, new DateTime(DateTime.Now.Year + 1, 1, 1), new DateTime(DateTime.Now.Year + 1, 12, 31, 23, 59, 59));
                }
                if (_lastYear)
                {
                    AddDateFilter(filterDescriptor, new DateTime(DateTime.Now.Year - 1, 1, 1), new DateTime(DateTime.Now.Year - 1, 12, 31, 23, 59, 59));
                }
            }

            // The new composite is appended after the removals, so it becomes the column's only
            // composite at the top level.
            gridState.FilterDescriptors.Add(filterDescriptor);

            // Pushing the state makes the grid re-filter; SmGrid is then told so its own filter
            // indicators follow.
            await Grid.SetStateAsync(gridState);
            if (MainGrid != null)
                await MainGrid.UpdateFilterDisplay(gridState, true);
        }

        /// <summary>
        /// Adds one inclusive day range to parentFilter as an And pair of &gt;= start-of-day and
        /// &lt;= last minute of the end day. Times on both inputs are ignored.
        /// </summary>
        private void AddDateFilter(CompositeFilterDescriptor parentFilter, DateTime startDate, DateTime endDate)
        {
            startDate = startDate.Date;
            endDate = endDate.Date;
            // For an end of today 00:00 this gives today 23:59.
            endDate = endDate.AddDays(1).AddMinutes(-1);
            CompositeFilterDescriptor filterDescriptor = new CompositeFilterDescriptor() { LogicalOperator = FilterCompositionLogicalOperator.And };

            FilterDescriptor fdgt = new FilterDescriptor();
            fdgt.Value = startDate.Date;
            fdgt.Operator = FilterOperator.IsGreaterThanOrEqualTo;
            fdgt.Member = _Column.FieldName;
            fdgt.MemberType = _Column.ColumnType;
            filterDescriptor.FilterDescriptors.Add(fdgt);

            FilterDescriptor fdlt = new FilterDescriptor();
            // Taking .Date of 23:59 and again adding a day minus a minute still yields 23:59 on
            // the same day, so the stored end bound is that day's last minute.
            fdlt.Value = endDate.Date.AddDays(1).AddMinutes(-1);
            fdlt.Operator = FilterOperator.IsLessThanOrEqualTo;
            fdlt.Member = _Column.FieldName;
            fdlt.MemberType = _Column.ColumnType;
            filterDescriptor.FilterDescriptors.Add(fdlt);
            parentFilter.FilterDescriptors.Add(filterDescriptor);
        }

        /// <summary>
        /// Resets all per-opening state. Nulling _Column hides the component on the next render.
        /// Nulling Grid makes later SetFilterAsync or DeleteFilterAsync calls return without
        /// touching any grid.
        /// </summary>
        private void ClearData()
        {
            StartValue = null; EndValue = null;
            _Column = null;
            Grid = null;
            MainGrid = null;
            CompositeFilterDescriptor = new CompositeFilterDescriptor();

            _todaySelected = false;
            _tomorrowSelected = false;
            _yesterdaySelected = false;
            _last7Days = false;
            _currentWeek = false;
            _lastWeek = false;
            _nextWeek = false;
            _currentMonth = false;
            _nextMonth = false;
            _lastMonth = false;
            _currentYear = false;
            _nextYear = false;
            _lastYear = false;
        }
        /// <summary>
        /// Each quick-pick method below sets the picker range for its period and applies it through
        /// CloseWindow. The range branch of SetFilterAsync only uses it when no toggle is on, and
        /// it truncates the end to its date before extending it to 23:59.
        /// </summary>
        public async Task LastYear(MouseEventArgs args)
        {
            StartValue = new DateTime(DateTime.Now.Year - 1, 1, 1);
            EndValue = new DateTime(DateTime.Now.Year - 1, 12, 31, 23, 59, 59);
            await CloseWindow(args);
        }
        public async Task NextYear(MouseEventArgs args)
        {
            StartValue = new DateTime(DateTime.Now.Year + 1, 1, 1);
            EndValue = new DateTime(DateTime.Now.Year + 1, 12, 31, 23, 59, 59);
            await CloseWindow(args);
        }

        public async Task CurrentYear(MouseEventArgs args)
        {
            StartValue = new DateTime(DateTime.Now.Year, 1, 1);
            EndValue = new DateTime(DateTime.Now.Year, 12, 31, 23, 59, 59);
            await CloseWindow(args);
        }

        public async Task LastMonth(MouseEventArgs args)
        {
            StartValue = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-1);
            // 23:59:59 on the 1st of this month minus one day is 23:59:59 on the last day of the
            // previous month.
            EndValue = (new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 23, 59, 59).AddDays(-1));
            await CloseWindow(args);
        }

        public async Task NextMonth(MouseEventArgs args)
        {
            StartValue = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1);
            // Starting from the 1st, two months forward then one day back lands on the last day of
            // next month.
            EndValue = (new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 23, 59, 59).AddMonths(2)).AddDays(-1);
            await CloseWindow(args);
        }

        public async Task CurrentMonth(MouseEventArgs args)
        {
            StartValue = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            EndValue = (new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 23, 59, 59).AddMonths(1)).AddDays(-1);
            await CloseWindow(args);
        }

        public async Task NextWeek(MouseEventArgs args)
        {
            // Week bounds come from the same CalculateDateTime expressions the toggle branch and
            // ShowFilter use, with offset +1 for next week.
            StartValue = DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO+1");
            EndValue = DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO+1");
            await CloseWindow(args);
        }

        public async Task CurrentWeek(MouseEventArgs args)
        {
            StartValue = DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO+0");
            EndValue = DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO+0");
            await CloseWindow(args);
        }

        public async Task LastWeek(MouseEventArgs args)
        {
            StartValue = DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_MO-1");
            EndValue = DateTimeHelper.CalculateDateTime("%CURRENTDATE%+CURRENT_WEEK_SO-1");
            await CloseWindow(args);
        }

        public async Task Last7Days(MouseEventArgs args)
        {
            // Start is seven days before today, so with the end extended to 23:59 the range covers
            // eight calendar days.
            StartValue = DateTime.Now.Date.AddDays(-7);
            EndValue = DateTime.Now.Date;
            await CloseWindow(args);
        }

        public async Task TomorrowFilter(MouseEventArgs args)
        {
            StartValue = DateTime.Now.Date.AddDays(1);
            EndValue = DateTime.Now.Date.AddDays(1);
            await CloseWindow(args);
        }

        public async Task YesterdayFilter(MouseEventArgs args)
        {
            StartValue = DateTime.Now.Date.AddDays(-1);
            EndValue = DateTime.Now.Date.AddDays(-1);
            await CloseWindow(args);
        }

        public async Task TodayFilter(MouseEventArgs args)
        {
            StartValue = DateTime.Now.Date;
            EndValue = DateTime.Now.Date;
            await CloseWindow(args);
        }

        /// <summary>
        /// Removes the column's filters first, while Grid is still set. ClearData then nulls Grid,
        /// so the SetFilterAsync inside CloseWindow returns early and no new filter is added.
        /// </summary>
        public async Task DeleteFilter(MouseEventArgs args)
        {
            await DeleteFilterAsync();
            ClearData();
            await CloseWindow(args);
        }

        /// <summary>
        /// Apply, then clear, then hide. SetFilterAsync must run before ClearData because it needs
        /// Grid, _Column and the picks that ClearData erases.
        /// </summary>
        public async Task CloseWindow(MouseEventArgs args)
        {
            await SetFilterAsync();
            ClearData();
            WindowVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Discards the picks without touching the grid state.
        /// </summary>
        public async Task CancelWindow(MouseEventArgs args)
        {
            ClearData();
            WindowVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Called by the window when its visibility changes from inside it, such as an overlay
        /// click. Closing that way applies the current picks just like Ok, then clears them.
        /// </summary>
        private async Task VisibleChangedHandler(bool currVisible)
        {
            if (!currVisible)
            {
                await SetFilterAsync();
                ClearData();
            }

            // Stores the window's own visibility so the next render passes the same value back and
            // does not reopen it.
            WindowVisible = currVisible;
        }
    }
}
