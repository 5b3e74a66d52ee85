/*
 * Renders one in-place editor for a single cart cell, choosing a Telerik input by the column
 * definition's type and binding it two-way to the row's value stored under the definition's column
 * name. Each typed property reads through ReadValue, which turns a missing, null or wrongly typed
 * entry into an empty editor, and writes through WriteValue, which stores the edited value back
 * into the row. No state is kept in the component itself, so every render reflects the row's
 * current contents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using PririDex.Common;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Bridges the stored cart edit-column definition to the generic `CartRowViewModel` value container.
/// </summary>
public class ObjectCartCellEditor : ComponentBase
{
    [Parameter, EditorRequired]
    public CartRowViewModel Row { get; set; } = null!;

    [Parameter, EditorRequired]
    public CartEditColumnDefinition Definition { get; set; } = null!;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private IHelperService HelperService { get; set; } = null!;

    [Inject]
    private ICameraService CameraService { get; set; } = null!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Typed views over the same row entry; only the one matching Definition.ColumnType is bound by
    /// BuildRenderTree, and the others would yield default if read.
    /// </summary>
    private int? IntegerValue
    {
        get => ReadValue<int?>();
        set => WriteValue(value);
    }

    private double? DoubleValue
    {
        get => ReadValue<double?>();
        set => WriteValue(value);
    }

    private DateTime? DateTimeValue
    {
        get => ReadValue<DateTime?>();
        set => WriteValue(value);
    }

    private bool? BooleanValue
    {
        get => ReadValue<bool?>();
        set => WriteValue(value);
    }

    private string TextValue
    {
        get => ReadValue<string>();
        set => WriteValue(value);
    }

    /// <summary>
    /// Each branch uses its own sequence numbers, so switching column type makes the render diff
    /// treat the new editor as a different frame and not reuse the old component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        switch (Definition.ColumnType)
        {
            case CartEditColumnType.Integer:
                builder.OpenComponent<TelerikNumericTextBox<int?>>(0);
                // Zero decimals keeps the numeric box to whole numbers, matching its int? value
                // type.
                builder.AddComponentParameter(1, "Decimals", 0);
                builder.AddComponentParameter(2, "Width", "100%");
                builder.AddComponentParameter(3, "Value", IntegerValue);
                builder.AddComponentParameter(4, "ValueChanged",
                    EventCallback.Factory.Create<int?>(this, value => IntegerValue = value));
                // The expression names the bound property so the input can tie itself to the field
                // for validation; it must point at the same property the callback sets.
                builder.AddComponentParameter(5, "ValueExpression", (Expression<Func<int?>>)(() => IntegerValue));
                builder.CloseComponent();
                return;

            case CartEditColumnType.Double:
                builder.OpenComponent<TelerikNumericTextBox<double?>>(6);
                builder.AddComponentParameter(7, "Width", "100%");
                builder.AddComponentParameter(8, "Value", DoubleValue);
                builder.AddComponentParameter(9, "ValueChanged",
                    EventCallback.Factory.Create<double?>(this, value => DoubleValue = value));
                builder.AddComponentParameter(10, "ValueExpression", (Expression<Func<double?>>)(() => DoubleValue));
                builder.CloseComponent();
                return;

            case CartEditColumnType.DateTime:
                builder.OpenComponent<TelerikDatePicker<DateTime?>>(11);
                // Shows day, month and four-digit year separated by dots, independent of the
                // current culture.
                builder.AddComponentParameter(12, "Format", "dd.MM.yyyy");
                builder.AddComponentParameter(13, "Width", "100%");
                builder.AddComponentParameter(14, "Value", DateTimeValue);
                builder.AddComponentParameter(15, "ValueChanged",
                    EventCallback.Factory.Create<DateTime?>(this, value => DateTimeValue = value));
                builder.AddComponentParameter(16, "ValueExpression", (Expression<Func<DateTime?>>)(() => DateTimeValue));
                builder.CloseComponent();
                return;

            case CartEditColumnType.Boolean:
                builder.OpenComponent<TelerikCheckBox<bool?>>(17);
                builder.AddComponentParameter(18, "Value", BooleanValue);
                builder.AddComponentParameter(19, "ValueChanged",
                    EventCallback.Factory.Create<bool?>(this, value => BooleanValue = value));
                builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<bool?>>)(() => BooleanValue));
                builder.CloseComponent();
                return;

            // Any column type not listed above, text included, is edited as a string; a non-string
            // stored value reads as null, so the box starts empty.
            default:
                builder.OpenComponent<TelerikTextBox>(21);
                builder.AddComponentParameter(22, "Width", "100%");
                builder.AddComponentParameter(23, "Value", TextValue);
                builder.AddComponentParameter(24, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => TextValue = value));
                builder.AddComponentParameter(25, "ValueExpression", (Expression<Func<string>>)(() => TextValue));
                builder.CloseComponent();
                return;
        }
    }

    private T ReadValue<T>()
    {
        // A missing column name, an absent key and a stored null all give default, which is null
        // for every T used here, so the editor shows empty.
        if (string.IsNullOrEmpty(Definition.ColumnName) ||
            !((Dictionary<string, object?>)Row).TryGetValue(Definition.ColumnName, out object? value) ||
            value is null)
        {
            return default!;
        }

        // Unwraps nullable types so a boxed value can be tested: for int? the check runs against
        // int, while string stays string.
        Type expectedType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // A stored long 5 fails the check for int? and is logged and shown as empty, because only
        // an exact runtime type match passes.
        if (!expectedType.IsInstanceOfType(value))
        {
            Log4NetLogger.Debug(
                typeof(ObjectCartCellEditor),
                "Ignoring a cart cell value whose runtime type does not match its editor.",
                new InvalidCastException(
                    $"Cart column '{Definition.ColumnName}' expected {expectedType.FullName} " +
                    $"but received {value.GetType().FullName}."));
            return default!;
        }

        // After the type check the value already has expectedType, so the conversion returns it
        // unchanged; the invariant culture only matters if that check is loosened.
        return (T)Convert.ChangeType(value, expectedType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null is stored as a null entry, not removed, so a later ReadValue still returns default for
    /// that key.
    /// </summary>
    private void WriteValue(object? value)
    {
        // With no column name the edit is dropped silently, mirroring ReadValue, which always
        // returns default in that case.
        if (!string.IsNullOrEmpty(Definition.ColumnName))
        {
            ((Dictionary<string, object?>)Row)[Definition.ColumnName] = value;
        }
    }
}
