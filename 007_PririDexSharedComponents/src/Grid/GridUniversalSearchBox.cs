/*
 * Renders a search box as a toolbar item: a search icon, a text input, and a clear button that
 * appears only while SearchBoxValue is non-empty. Every keystroke turns the typed text into a
 * query that starts with "smart_search:" and a column marker picked by SearchAllColumns. That
 * query is stored in SearchBoxValue, sent to the two-way binding callback if one is attached, and
 * then raised through OnSearch. ClearSearch and SetSearchTextBox follow the same order: set the
 * value, notify the binding, and raise OnSearch.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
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
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Grid;

public class GridUniversalSearchBox : TableSearchBox
{
    [Inject]
    private IImageCacheService ImageCacheService { get; set; }

    [Inject]
    private IHelperService HelperService { get; set; }
    [Inject]
    private ICameraService CameraService { get; set; }

    [Inject]
    private SplashScreenHandler Splash { get; set; }

    [Inject]
    private MemoryLogger Logger { get; set; }

    [Inject]
    private ThemeFactory ThemesFactory { get; set; }

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject]
    private ClipboardService ClipboardService { get; set; }

    [Inject]
    private BasicObjectManager Bom { get; set; }

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; }

    /// <summary>
    /// Handlers get the full query with its prefix from typing, the raw text from SetSearchTextBox,
    /// and an empty string from ClearSearch.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSearch { get; set; }

    /// <summary>
    /// When true, typed text gets the "on_any_column:" marker; when false, it gets
    /// "on_selected_column:".
    /// </summary>
    [Parameter]
    public bool SearchAllColumns { get; set; } = true;

    /// <summary>
    /// Holds the prefixed query and is written back into the input's value attribute. After a
    /// re-render the input therefore shows the prefix, and the next keystroke arrives with it
    /// already in place.
    /// </summary>
    [Parameter]
    public string SearchBoxValue { get; set; }

    [Parameter]
    public EventCallback<string> SearchBoxValueChanged { get; set; }

    /// <summary>
    /// Runs when the clear icon is clicked. The binding receives null, but OnSearch receives an
    /// empty string.
    /// </summary>
    public async Task ClearSearch()
    {
        SearchBoxValue = null;

        if (SearchBoxValueChanged.HasDelegate)
        {
            await SearchBoxValueChanged.InvokeAsync(SearchBoxValue);
        }

        await OnSearch.InvokeAsync(string.Empty); // Clear entire search
    }
    /// <summary>
    /// Unlike typing, the text is used exactly as given, with no prefix or column marker added.
    /// </summary>
    public async Task SetSearchTextBox(string text)
    {
        SearchBoxValue = text;

        if (SearchBoxValueChanged.HasDelegate)
        {
            await SearchBoxValueChanged.InvokeAsync(text);
        }

        await OnSearch.InvokeAsync(text);
    }

    /// <summary>
    /// The sequence numbers are fixed constants that the renderer diffs against. The clear span
    /// keeps numbers 16–20 whether or not it is emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "k-toolbar-item");
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "k-grid-search k-searchbox k-input");
        __builder.OpenComponent<TelerikIcon>(4);
        __builder.AddComponentParameter(5, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>("Search"));
        __builder.AddComponentParameter(6, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("k-input-icon"));
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n        ");
        __builder.OpenElement(8, "span");
        // Stops keydown events in the input from bubbling to keydown handlers on enclosing
        // elements.
        __builder.AddAttribute(9, "onkeydown", "event.stopPropagation()");
        __builder.OpenElement(10, "input");
        // oninput fires on every character, so each keystroke runs a search.
        __builder.AddAttribute(11, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnInput));
        __builder.AddAttribute(12, "value", SearchBoxValue);
        __builder.AddAttribute(13, "type", "text");
        __builder.AddAttribute(14, "class", "k-input-inner");
        __builder.AddAttribute(15, "placeholder", Placeholder);
        __builder.CloseElement();
        __builder.CloseElement();

        // The clear button only renders when there is text to clear; null and empty both hide it.
        if (!String.IsNullOrEmpty(SearchBoxValue))
        {
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearSearch));
            __builder.AddAttribute(18, "class", "k-clear-value");
            __builder.OpenComponent<TelerikIcon>(19);
            __builder.AddComponentParameter(20, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>("X"));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private async Task OnInput(ChangeEventArgs args)
    {
        // A null event or value counts as empty text. With SearchAllColumns true, that still
        // becomes "smart_search:on_any_column:".
        var txt = args?.Value?.ToString() ?? "";

        string searchCol = "";
        if(SearchAllColumns) //Suche über alle Spalten
        {
            searchCol = "on_any_column:";
        }
        else //Suche in ausgewählter Spalte
        {
            searchCol = "on_selected_column:";
        }

        // Text that already carries the prefix and a column marker is kept as is; text with the
        // prefix but no marker gets the column marker inserted after every occurrence of
        // "smart_search:", instead of gaining a second prefix.
        if (!txt.StartsWith("smart_search:"))
        {
            // Example: typing "abc" with SearchAllColumns false gives
            // "smart_search:on_selected_column:abc".
            txt = "smart_search:" + searchCol + txt;
        }
        else if (!txt.StartsWith("smart_search:on_any_column:") && !txt.StartsWith("smart_search:on_selected_column:"))
        {
            // Example: "smart_search:abc" with SearchAllColumns true becomes
            // "smart_search:on_any_column:abc".
            txt = txt.Replace("smart_search:", "smart_search:" + searchCol);
        }

        SearchBoxValue = txt;

        // The binding is awaited first, so the parent's bound value is already updated when
        // OnSearch runs.
        if (SearchBoxValueChanged.HasDelegate)
        {
            await SearchBoxValueChanged.InvokeAsync(txt);
        }

        await OnSearch.InvokeAsync(txt);
    }


}
