/*
 * Renders a portrait-mode column picker: each available grid column becomes a keyed row with a
 * checkbox and a label, followed by add and cancel buttons. The component keeps no selection state
 * of its own. Checkbox values are read from PendingColumnIds on every render, and each checkbox
 * change, add click or cancel click is handed to the parent through TogglePending, Commit or
 * Cancel. After a render, focus moves to the add or cancel button, but only when the parent
 * changes FocusRequestVersion. The CSS for the picker is written inline at the top of the rendered
 * markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.DisplaySettings;

public class GridViewSettingsPortraitPicker : ComponentBase
{
    /// <summary>
    /// Emitted as raw markup on every render, ahead of the section, so the picker carries its own
    /// layout rules; rows and action buttons get a 44px minimum height.
    /// </summary>
    private const string PickerStyles =
        "<style>\r\n" +
        "    .view-dialog-grid-portrait-picker {\r\n        display: grid;\r\n        gap: 0.75rem;\r\n        min-width: 0;\r\n    }\r\n\r\n" +
        "    .view-dialog-grid-portrait-picker-list {\r\n        display: grid;\r\n        gap: 0.5rem;\r\n    }\r\n\r\n" +
        "    .view-dialog-grid-portrait-picker-row {\r\n        display: grid;\r\n        grid-template-columns: auto minmax(0, 1fr);\r\n        align-items: center;\r\n        gap: 0.75rem;\r\n        min-height: 44px;\r\n        padding: 0.25rem 0.5rem;\r\n        border: 1px solid var(--kendo-color-border, #b6b6b6);\r\n    }\r\n\r\n" +
        "    .view-dialog-grid-portrait-picker-row-label {\r\n        overflow-wrap: anywhere;\r\n    }\r\n\r\n" +
        "    .view-dialog-grid-portrait-picker-actions {\r\n        display: flex;\r\n        flex-wrap: wrap;\r\n        gap: 0.5rem;\r\n    }\r\n\r\n" +
        "    .view-dialog-grid-portrait-picker-actions .k-button {\r\n        min-height: 44px;\r\n    }\r\n" +
        "</style>\r\n\r\n";

    private TelerikButton? _addButton;
    private TelerikButton? _cancelButton;
    /// <summary>
    /// The FocusRequestVersion value that focus was last applied for. It starts at 0, so a parent
    /// that passes 0 gets no focus move on the first render; any other value triggers exactly one
    /// move per change.
    /// </summary>
    private int _appliedFocusRequestVersion;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = default!;

    [Inject]
    private IHelperService HelperService { get; set; } = default!;

    [Inject]
    private ICameraService CameraService { get; set; } = default!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = default!;

    [Inject]
    private MemoryLogger Logger { get; set; } = default!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = default!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = default!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = default!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Parameter]
    [EditorRequired]
    public string ComponentId { get; set; } = string.Empty;

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<GridColumnModel> AvailableColumns { get; set; } = Array.Empty<GridColumnModel>();

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<string> PendingColumnIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// The parent changes this value to ask for focus; OnAfterRenderAsync compares it with
    /// _appliedFocusRequestVersion.
    /// </summary>
    [Parameter]
    public int FocusRequestVersion { get; set; }

    [Parameter]
    [EditorRequired]
    public EventCallback<string> TogglePending { get; set; }

    [Parameter]
    [EditorRequired]
    public EventCallback Commit { get; set; }

    [Parameter]
    [EditorRequired]
    public EventCallback Cancel { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, so every loop pass reuses 12 to 30. The diff tells rows
    /// apart by the SetKey(columnId) key instead, and Blazor throws if two sibling rows share a
    /// key, so column ids must be unique.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, PickerStyles);

        builder.OpenElement(1, "section");
        builder.AddAttribute(2, "id", ComponentId + "-picker");
        builder.AddAttribute(3, "class", "view-dialog-grid-portrait-picker");
        builder.AddAttribute(4, "aria-labelledby", ComponentId + "-picker-heading");

        builder.OpenElement(5, "h3");
        builder.AddAttribute(6, "id", ComponentId + "-picker-heading");
        builder.AddMarkupContent(7, "Spalten auswählen");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n\r\n    ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "view-dialog-grid-portrait-picker-list");
        builder.AddAttribute(11, "role", "list");

        foreach (var column in AvailableColumns)
        {
            var columnId = column.ColumnId;
            // The same id serves as the checkbox Id and the label's for target, which ties the
            // label to that checkbox.
            var toggleId = GetItemId("toggle", columnId);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "id", GetItemId("row", columnId));
            builder.AddAttribute(14, "class", "view-dialog-grid-portrait-picker-row");
            builder.AddAttribute(15, "role", "listitem");
            builder.SetKey(columnId);

            builder.OpenComponent<TelerikCheckBox<bool>>(16);
            builder.AddComponentParameter(17, "Id", toggleId);
            // Recomputed from PendingColumnIds on each render, so a checkbox only shows a new
            // state after the parent updates that list.
            builder.AddComponentParameter(18, "Value", IsPending(columnId));
            builder.AddComponentParameter(19, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, (bool _) => TogglePendingAsync(columnId)));
            builder.CloseComponent();
            builder.AddMarkupContent(20, "\r\n                ");

            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "view-dialog-grid-portrait-picker-row-label");
            builder.AddAttribute(23, "for", toggleId);

            // Null, empty or whitespace-only images produce no img element, and the row shows text
            // alone.
            if (!string.IsNullOrWhiteSpace(column.Image))
            {
                builder.OpenElement(24, "img");
                builder.AddAttribute(25, "width", "16");
                builder.AddAttribute(26, "height", "16");
                builder.AddAttribute(27, "src", column.Image);
                // The empty alt together with aria-hidden marks the icon as decorative, so screen
                // readers use only the display text.
                builder.AddAttribute(28, "alt");
                builder.AddAttribute(29, "aria-hidden", "true");
                builder.CloseElement();
            }

            builder.AddContent(30, column.SettingsDisplayValue);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n\r\n    ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "view-dialog-grid-portrait-picker-actions");

        builder.OpenComponent<TelerikButton>(34);
        builder.AddComponentParameter(35, "Id", ComponentId + "-picker-add");
        // With no pending columns the add button is disabled, so Commit cannot fire on an empty
        // selection.
        builder.AddComponentParameter(36, "Enabled", PendingColumnIds.Any());
        builder.AddComponentParameter(37, "ThemeColor", "primary");
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAsync));
        builder.AddAttribute(39, "ChildContent",
            (RenderFragment)(content => content.AddMarkupContent(40, "\r\n            Hinzufügen\r\n        ")));
        // The captured references are read in OnAfterRenderAsync to move focus; they stay null
        // until the first render has finished.
        builder.AddComponentReferenceCapture(41, reference => _addButton = (TelerikButton)reference);
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\r\n        ");

        builder.OpenComponent<TelerikButton>(43);
        builder.AddComponentParameter(44, "Id", ComponentId + "-picker-cancel");
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddAttribute(46, "ChildContent",
            (RenderFragment)(content => content.AddMarkupContent(47, "\r\n            Abbrechen\r\n        ")));
        builder.AddComponentReferenceCapture(48, reference => _cancelButton = (TelerikButton)reference);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Example: the parent raises the version from 0 to 1 while PendingColumnIds holds one id, so
    /// the add button gets focus. With an empty list, focus goes to cancel instead. Renders where
    /// the version is unchanged do nothing.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_appliedFocusRequestVersion == FocusRequestVersion)
        {
            return;
        }

        // The version is recorded before any await, so a render that runs while FocusAsync is
        // still pending does not repeat the focus request.
        _appliedFocusRequestVersion = FocusRequestVersion;

        // This mirrors the add button's Enabled rule; when the list is empty the add button is
        // disabled, so focus goes to cancel.
        if (PendingColumnIds.Count > 0 && _addButton is not null)
        {
            await _addButton.FocusAsync();
            return;
        }

        if (_cancelButton is not null)
        {
            await _cancelButton.FocusAsync();
        }
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, so "Name" and "name" count as different columns.
    /// The list is scanned once per row on each render.
    /// </summary>
    private bool IsPending(string columnId)
    {
        return PendingColumnIds.Contains(columnId, StringComparer.Ordinal);
    }

    private Task TogglePendingAsync(string columnId)
    {
        // Returns the parent's task, so the EventCallback re-renders the parent once its handler
        // has finished.
        return TogglePending.InvokeAsync(columnId);
    }

    private Task CommitAsync()
    {
        return Commit.InvokeAsync();
    }

    private Task CancelAsync()
    {
        return Cancel.InvokeAsync();
    }

    /// <summary>
    /// Example: ComponentId "grid1", kind "toggle" and columnId "Name" give
    /// "grid1-picker-toggle-Name". The column id is inserted unchanged, so any characters it holds
    /// appear in the element id.
    /// </summary>
    private string GetItemId(string kind, string columnId)
    {
        return $"{ComponentId}-picker-{kind}-{columnId}";
    }
}
