/*
 * Wraps TelerikCheckBox so that it is drawn with a visible, theme-coloured outline, and forwards
 * its own parameters unchanged to the inner component. Each render emits a style block followed by
 * a span with class sm-checkbox-wrap. The style rule targets the .k-checkbox inside that span,
 * giving it a 1 pixel border, a fixed 16 by 16 pixel size and native appearance. A reference to
 * the inner checkbox is captured during rendering for code that needs to call it directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using QRCoder;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Linq.Expressions;
using Telerik.Blazor.Components;
using PririDex.Common.Infrastructure;
using PririDex.Common.Identity;

#nullable enable
namespace PririDex.SharedComponents.Controls;

/// <summary>
/// TValue is passed to the inner TelerikCheckBox as TValue?, so Value, ValueChanged and
/// ValueExpression here all use that same type.
/// </summary>
public class SmTelerikCheckBox<TValue> : ComponentBase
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

    [Parameter] public string? Id { get; set; }
    [Parameter] public int? TabIndex { get; set; }
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }
    [Parameter] public Expression<Func<TValue?>>? ValueExpression { get; set; }
    [Parameter] public bool Indeterminate { get; set; }
    /// <summary>
    /// Defaults to true, so the checkbox stays usable unless a parent explicitly disables it.
    /// </summary>
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public string? Size { get; set; }
    [Parameter] public string? Title { get; set; }

    /// <summary>
    /// Set by the reference capture when the inner component is rendered. It stays null until the
    /// first render has been applied, so use it from OnAfterRender or later.
    /// </summary>
    public TelerikCheckBox<TValue?>? CheckBoxRef { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A plain style element is not scoped, so this rule applies to every .sm-checkbox-wrap
        // .k-checkbox on the page, and each instance adds another copy of the same rule.
        __builder.AddMarkupContent(0, "<style>\r\n    .sm-checkbox-wrap .k-checkbox {\r\n        /* The theme text colour keeps the outline visible on every swatch; a fixed black border vanishes on the dark ones. */\r\n        border: 1px solid var(--kendo-color-on-app-surface);\r\n        width: 16px;\r\n        height: 16px;\r\n        appearance: auto;\r\n    }\r\n</style>\r\n\r\n");
        __builder.OpenElement(1, "span");
        __builder.AddAttribute(2, "class", "sm-checkbox-wrap");
        __builder.OpenComponent<TelerikCheckBox<TValue?>>(3);
        __builder.AddComponentParameter(4, "Id", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((Id)))!);
        __builder.AddComponentParameter(5, "TabIndex", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>((TabIndex)))!);
        __builder.AddComponentParameter(6, "Value", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<TValue?>((Value)))!);
        // Hands the parent's ValueChanged on to the inner checkbox, so binding on the wrapper
        // reaches the parent. The wrapper never changes Value itself; the new value arrives when
        // the parent re-renders it.
        __builder.AddComponentParameter(7, "ValueChanged", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<TValue?>>((EventCallback.Factory.Create<TValue?>(this, ValueChanged)))));
        // Forwards the binding expression so the inner checkbox can identify the bound field, for
        // example for validation inside an EditForm.
        __builder.AddComponentParameter(8, "ValueExpression", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Expression<Func<TValue?>>>((ValueExpression)))!);
        __builder.AddComponentParameter(9, "Indeterminate", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((Indeterminate)))!);
        __builder.AddComponentParameter(10, "Enabled", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((Enabled)))!);
        __builder.AddComponentParameter(11, "Size", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((Size)))!);
        __builder.AddComponentParameter(12, "Title", (object)(Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((Title)))!);
        __builder.AddComponentReferenceCapture(13, (__value) => {
            // The cast matches the component type opened above, so it holds for every captured
            // reference.
            CheckBoxRef = (Telerik.Blazor.Components.TelerikCheckBox<TValue?>)__value;
        }
        );
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
