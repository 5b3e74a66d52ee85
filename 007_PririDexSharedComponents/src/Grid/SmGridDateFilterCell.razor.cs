/*
 * Renders a compact date picker as a grid filter cell and turns the chosen day into a whole-day
 * range filter on the grid's filter context. A picked value goes through the CurrentValue setter,
 * which stores it, rebuilds the filter through ApplyFilter and AddDateFilter, and reports the
 * value to the parent through ValueChanged. When a null value loses focus, the picker's render key
 * changes so that Blazor recreates it. An optional clear button empties the value and clears the
 * grid's filter.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.SvgIcons;
using PririDex.Common.FilterAndGroups;
using FilterOperator = Telerik.DataSource.FilterOperator;

namespace PririDex.SharedComponents.Grid;

public class SmGridDateFilterCell : ComponentBase
{
    [Inject] private IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject] private IHelperService HelperService { get; set; } = default!;
    [Inject] private ICameraService CameraService { get; set; } = default!;
    [Inject] private SplashScreenHandler Splash { get; set; } = default!;
    [Inject] private MemoryLogger Logger { get; set; } = default!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject] private ClipboardService ClipboardService { get; set; } = default!;
    [Inject] private BasicObjectManager Bom { get; set; } = default!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;

    [Parameter]
    public FilterCellTemplateContext? FilterCellTemplate { get; set; }

    [Parameter]
    public string FieldName { get; set; } = string.Empty;

    private string DateTimeFormat { get; set; } = "dd.MM.yyyy";

    [Parameter]
    public bool ShowClearFilterButton { get; set; } = false;

    [Parameter]
    public EventCallback<DateTime?> ValueChanged { get; set; }

    [Parameter]
    public DateTime? Value { get; set; }

    /// <summary>
    /// Render key for the picker; each change makes Blazor throw away the old picker instance and
    /// build a new one.
    /// </summary>
    private int _pickerKey = 0;

    /// <summary>
    /// The picker is bound to CurrentValue rather than Value, so every selection runs the filter
    /// logic in its setter.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikDatePicker<DateTime?>>(0);
        builder.AddComponentParameter(1, "AllowCaretMode", false);
        builder.AddComponentParameter(2, "Placeholder", "(leer)");
        builder.AddComponentParameter(3, "Size", "sm");
        builder.AddComponentParameter(4, "Rounded", "sm");
        builder.AddComponentParameter(5, "Format", DateTimeFormat);
        builder.AddComponentParameter(6, "AdaptiveMode", AdaptiveMode.None);
        builder.AddComponentParameter(7, "ShowClearButton", false);
        builder.AddComponentParameter(8, "OnBlur", EventCallback.Factory.Create(this, OnPickerBlur));
        builder.AddComponentParameter(9, "Value", CurrentValue);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => CurrentValue = value));
        builder.AddComponentParameter(11, "ValueExpression", (Expression<Func<DateTime?>>)(() => CurrentValue));
        builder.SetKey(_pickerKey);
        builder.CloseComponent();

        // Sequence numbers continue from the picker's so that the optional button's frames stay
        // apart from the picker's.
        if (ShowClearFilterButton)
        {
            builder.OpenComponent<TelerikButton>(13);
            builder.AddComponentParameter(14, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(15, "Class", "ml-sm");
            builder.AddComponentParameter(16, "Icon", SvgIcon.FilterClear);
            builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                // Going through the setter already clears the grid filter and raises ValueChanged;
                // the explicit ClearFilterAsync then runs a second clear.
                CurrentValue = null;
                if (FilterCellTemplate != null)
                    await FilterCellTemplate.ClearFilterAsync();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Only an empty value triggers the rebuild, discarding whatever the picker still shows
    /// although nothing was selected; a set value keeps the existing picker.
    /// </summary>
    private void OnPickerBlur()
    {
        if (Value == null)
            _pickerKey++;
    }

    /// <summary>
    /// Value is the bound parameter. This wrapper adds the side effects of filtering and notifying
    /// the parent on each assignment, including assigning null.
    /// </summary>
    private DateTime? CurrentValue
    {
        get => Value;
        set
        {
            Value = value;
            ApplyFilter(Value);
            if (ValueChanged.HasDelegate)
                ValueChanged.InvokeAsync(Value);
        }
    }

    /// <summary>
    /// Existing filters in the context are always cleared first, so a new date replaces the old
    /// range instead of stacking on it. For null, nothing is added and the grid is left unfiltered.
    /// </summary>
    private async Task ApplyFilter(DateTime? value)
    {
        if (FilterCellTemplate == null)
            return;

        await FilterCellTemplate.ClearFilterAsync();

        if (value != null)
        {
            // The end passed here is 23:59:59 of the same day, but AddDateFilter moves it to the
            // next midnight anyway, so only the date part of both arguments matters.
            AddDateFilter(FilterCellTemplate.FilterDescriptor, value.Value.Date, value.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59));
            await FilterCellTemplate.FilterAsync();
        }
    }

    /// <summary>
    /// Adds an AND pair start &lt;= field &lt; end. For a value on day D at 14:30, start becomes D
    /// 00:00 and end becomes D+1 00:00, so every time on day D matches, including 23:59:59.5, which
    /// an inclusive 23:59:59 bound would miss.
    /// </summary>
    private void AddDateFilter(CompositeFilterDescriptor parentFilter, DateTime startDate, DateTime endDate)
    {
        startDate = startDate.Date; // Sicherstellen, dass die Zeit auf Mitternacht gesetzt ist
        endDate = endDate.Date.AddDays(1); // Setzen auf Mitternacht des nächsten Tages

        CompositeFilterDescriptor parentFilter2Dates = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.And };

        parentFilter2Dates.FilterDescriptors.Add(new FilterDescriptor()
        {
            Value = startDate.Date,
            Operator = FilterOperator.IsGreaterThanOrEqualTo,
            Member = FieldName,
            MemberType = typeof(DateTime?)
        });

        parentFilter2Dates.FilterDescriptors.Add(new FilterDescriptor()
        {
            Value = endDate,
            Operator = FilterOperator.IsLessThan,
            Member = FieldName,
            MemberType = typeof(DateTime?)
        });

        parentFilter.FilterDescriptors.Add(parentFilter2Dates);
    }
}
