/*
 * Code-behind for a field picker that offers available grid columns, marks those in a pending
 * list, and moves keyboard focus when asked. It keeps no selection state of its own: the parent
 * owns the pending field ids, and toggle, commit and cancel only forward to the parent's
 * callbacks. Focus requests arrive as a changing version number that is handled after rendering.
 */
using Microsoft.AspNetCore.Components;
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

public partial class TreeViewSettingsPortraitPicker : ComponentBase
{
    private TelerikButton? _addButton;
    private TelerikButton? _cancelButton;
    /// <summary>
    /// Last FocusRequestVersion acted on; it starts at 0, so focus only moves once the parent
    /// passes a different value.
    /// </summary>
    private int _appliedFocusRequestVersion;

    [Parameter]
    public int FocusRequestVersion { get; set; }

    [Parameter, EditorRequired]
    public string ComponentId { get; set; } = string.Empty;

    [Parameter, EditorRequired]
    public IReadOnlyList<GridColumnModel> AvailableFields { get; set; } =
        Array.Empty<GridColumnModel>();

    [Parameter, EditorRequired]
    public IReadOnlyList<string> PendingFieldIds { get; set; } = Array.Empty<string>();

    [Parameter, EditorRequired]
    public EventCallback<string> TogglePending { get; set; }

    [Parameter, EditorRequired]
    public EventCallback Commit { get; set; }

    [Parameter, EditorRequired]
    public EventCallback Cancel { get; set; }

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

    /// <summary>
    /// Runs after every render, but the version check limits focus to once per new request. If the
    /// parent raises the version from 0 to 1, the next render focuses the add button when fields
    /// are pending, or the cancel button otherwise; later renders at version 1 return early. The
    /// version is stored before the button checks, so a request with neither button reference set
    /// is used up without moving focus.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_appliedFocusRequestVersion == FocusRequestVersion)
            return;

        _appliedFocusRequestVersion = FocusRequestVersion;

        if (PendingFieldIds.Count > 0 && _addButton is not null)
            await _addButton.FocusAsync();
        else if (_cancelButton is not null)
            await _cancelButton.FocusAsync();
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Name" and "name" count as different fields.
    /// </summary>
    private bool IsPending(string fieldId) =>
        PendingFieldIds.Contains(fieldId, StringComparer.Ordinal);

    private Task TogglePendingAsync(string fieldId) => TogglePending.InvokeAsync(fieldId);

    private Task CommitAsync() => Commit.InvokeAsync();

    private Task CancelAsync() => Cancel.InvokeAsync();

    /// <summary>
    /// Builds an element id, such as "grid-field-picker-row-Name" for ComponentId "grid", kind
    /// "row" and field "Name".
    /// </summary>
    private string GetItemId(string kind, string fieldId) =>
        $"{ComponentId}-field-picker-{kind}-{fieldId}";
}
