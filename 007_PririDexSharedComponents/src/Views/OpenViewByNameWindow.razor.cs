/*
 * Shows a modal dialog for picking a view by name and then opening it. ShowWindow resets the
 * dialog, makes it visible and fetches the view list from the "OpenViewAdvanced/GetAllViews"
 * endpoint. The list feeds a filterable combo box that also accepts free text. On Ok, the typed
 * text is matched case-insensitively against the loaded names. A match hides the dialog and sends
 * an "execview:" command through the account management service. A miss keeps the dialog open with
 * an error line. The window reference only exists after the first render, so ShowWindow needs the
 * component to have rendered once before it can show anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using PririDex.Common.DisplaySettings;
using BaseWindow = PririDex.SharedComponents.Controls.SmModalWindow;
using PririDex.Common.Requests;
using System.Text.Json;
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Views;

public class OpenViewByNameWindow: SeltavanComponentBase
{
    /// <summary>
    /// Supplies the token and HTTP client for the view list request, and runs the command that
    /// opens the chosen view.
    /// </summary>
    [Inject]
    private IAccountManagement             StateProvider  { get; set; } = null!;

    [Inject]
    private IImageCacheService             ImageCacheService   { get; set; } = null!;

    [Inject]
    private IHelperService                 HelperService { get; set; } = null!;

    [Inject]
    private ICameraService                 CameraService { get; set; } = null!;

    [Inject]
    private SplashScreenHandler            Splash              { get; set; } = null!;

    [Inject]
    private MemoryLogger                   Logger              { get; set; } = null!;

    [Inject]
    private ThemeFactory                   ThemesFactory       { get; set; } = null!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling       { get; set; } = null!;

    [Inject]
    private OptionsWindowHandler           OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private ClipboardService               ClipboardService    { get; set; } = null!;

    [Inject]
    private BasicObjectManager             Bom                 { get; set; } = null!;
   
    [Inject]
    private ISeltavanClientClient            SeltavanClient        { get; set; } = null!;

    [Inject]
    private IJSRuntime                     Js { get; set; } = null!;

    /// <summary>
    /// Replaced with a new list on each ShowWindow call rather than changed in place. It serves
    /// both as the combo box data and as the lookup list for the Ok handler.
    /// </summary>
    List<string> _viewNames = new();
    /// <summary>
    /// Two-way bound to the combo box text. Because custom values are allowed, it can hold any
    /// typed string, not only a listed name.
    /// </summary>
    private string _selectedViewName = string.Empty;
    /// <summary>
    /// Shown under the combo box when not empty. A failed Ok click sets it and only ShowWindow
    /// clears it, so it stays visible while the user keeps typing.
    /// </summary>
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Null until the first render assigns it through the reference capture. Every method checks it
    /// before changing visibility.
    /// </summary>
    private BaseWindow? _baseWindow;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", "Sm-OpenViewByNameWindow");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.SmModalWindow>(3);
        __builder.AddComponentParameter(4, "WindowTitle", (object)"View öffnen");
        __builder.AddComponentParameter(5, "AllowCloseWindow", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
        __builder.AddComponentParameter(6, "Width", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(400));
        __builder.AddAttribute(7, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // The inner content is built only while the modal is visible, so a hidden window
            // renders no combo box and no error text.
            if (_baseWindow?.IsVisible == true)
            {
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "style", "padding: 12px 10px;");
                __builder2.AddMarkupContent(10, "<label for=\"open-view-by-name\" style=\"display: block; margin-bottom: 4px;\">View</label>\r\n                    ");
                __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikComboBox<string, string>>(11);
                __builder2.AddComponentParameter(12, "Id", "open-view-by-name");
                __builder2.AddComponentParameter(13, "Data", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck((global::System.Collections.Generic.IEnumerable<global::System.String>)(_viewNames)));
                // Lets the user type a name that is not in the list. The Ok handler then checks
                // the text against _viewNames instead of relying on the combo box.
                __builder2.AddComponentParameter(14, "AllowCustom", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                __builder2.AddComponentParameter(15, "Filterable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                // Filters the dropdown by substring, so typing part of a name narrows the list to
                // entries that contain it.
                __builder2.AddComponentParameter(16, "FilterOperator", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck((global::Telerik.Blazor.StringFilterOperator)(global::Telerik.Blazor.StringFilterOperator.Contains)));
                __builder2.AddComponentParameter(17, "Width", "100%");
                __builder2.AddComponentParameter(18, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_selectedViewName));
                // Writes each typed or picked value into _selectedViewName, which the Ok handler
                // reads.
                __builder2.AddComponentParameter(19, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (global::System.Action<global::System.String>)((__value) => { _selectedViewName = __value; }), _selectedViewName))));
                __builder2.AddComponentParameter(20, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck((global::System.Linq.Expressions.Expression<global::System.Func<global::System.String>>)(() => _selectedViewName)));
                __builder2.CloseComponent();
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    __builder2.OpenElement(21, "div");
                    __builder2.AddAttribute(22, "style", "color: #d32f2f; margin-top: 4px; font-size: 0.9em;");
                    __builder2.AddContent(23, _errorMessage);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }

        }
        ));
        __builder.AddAttribute(24, "ButtonBar", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            if (_baseWindow?.IsVisible == true)
            {
                __builder2.OpenElement(25, "div");
                __builder2.AddAttribute(26, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
                __builder2.OpenElement(27, "div");
                __builder2.AddAttribute(28, "style", "margin-right: 10px;");
                // The Ok button calls OnAcceptClickHandler and the second button calls
                // OnCancelClickHandler.
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(29);
                __builder2.AddComponentParameter(30, "Caption", "Ok");
                __builder2.AddComponentParameter(31, "ImageFile", "check.ico");
                __builder2.AddComponentParameter(32, "Width", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(150));
                __builder2.AddComponentParameter(33, "Height", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(32));
                __builder2.AddComponentParameter(34, "ButtonIconPosition", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                __builder2.AddComponentParameter(35, "ButtonTextPosition", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                __builder2.AddComponentParameter(36, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnAcceptClickHandler)));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(37, "\r\n                    ");
                __builder2.OpenElement(38, "div");
                __builder2.AddAttribute(39, "style", "margin-right: 10px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(40);
                __builder2.AddComponentParameter(41, "Caption", "Abbrechen");
                __builder2.AddComponentParameter(42, "ImageFile", "forbidden.ico");
                __builder2.AddComponentParameter(43, "Width", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(150));
                __builder2.AddComponentParameter(44, "Height", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(32));
                __builder2.AddComponentParameter(45, "ButtonIconPosition", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                __builder2.AddComponentParameter(46, "ButtonTextPosition", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                __builder2.AddComponentParameter(47, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnCancelClickHandler)));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }
        ));
        // Stores the modal instance after render. ShowWindow and both click handlers depend on it
        // to show or hide the window.
        __builder.AddComponentReferenceCapture(48, (__value) => { _baseWindow = (PririDex.SharedComponents.Controls.SmModalWindow)__value; });
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    public async Task ShowWindow()
    {
        // Clearing all three fields first keeps the previous text, error and list from appearing
        // while the new list loads.
        _selectedViewName = string.Empty;
        _errorMessage = string.Empty;
        _viewNames = new List<string>();

        // Before the first render there is no window reference, so the list is still fetched but
        // nothing becomes visible.
        if (_baseWindow != null)
        {
            // The window is made visible before the request, so it opens with an empty list and
            // fills in once the response arrives.
            _baseWindow.IsVisible = true;
        }

        PostData<GetViewsResponse> postDown = new PostData<GetViewsResponse>(StateProvider);
        // Only the view names are read from the response, and the request asks for no query
        // definitions.
        GetAllViewsRequest request = new GetAllViewsRequest
        {
            Token = StateProvider.GetTokenId(),
            GetQueryDefinition = false
        };

        GetViewsResponse? response = await postDown.PostDataObject("OpenViewAdvanced/GetAllViews", StateProvider.GetHttpClient(), request, typeof(GetAllViewsRequest));

        // A null response or a missing Views collection leaves the list empty, so any typed name
        // then fails the Ok check.
        if (response?.Views != null)
        {
            // Drops null, empty and whitespace-only names; the null-forgiving step holds because
            // the filter already removed nulls. Example: names "A", null, " " and "B" give ["A",
            // "B"].
            _viewNames = response.Views
                .Select(view => view.ViewName)
                .Where(viewName => !string.IsNullOrWhiteSpace(viewName))
                .Select(viewName => viewName!)
                .ToList();
        }

        // InvokeAsync runs the re-render on the component's dispatcher, because execution may
        // resume elsewhere after the awaited request.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only hides the window; the fields stay as they are until the next ShowWindow resets them.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        if (_baseWindow != null)
        {
            _baseWindow.IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        // Returns the list's own spelling of the match: typing "kunden" with "Kunden" listed
        // resolves to "Kunden". If names differ only by case, the first in server order wins.
        // Empty input never matches, because blank names were filtered out.
        string? resolvedName = _viewNames.FirstOrDefault(viewName => string.Equals(viewName, _selectedViewName, StringComparison.OrdinalIgnoreCase));

        if (resolvedName is null)
        {
            // The window stays open with the message; input "xyz" gives "View 'xyz' nicht
            // gefunden.".
            _errorMessage = $"View '{_selectedViewName}' nicht gefunden.";
            await InvokeAsync(StateHasChanged);
            return;
        }

        // The window is hidden and re-rendered before the command is awaited, so it closes before
        // the view opens.
        if (_baseWindow != null)
        {
            _baseWindow.IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        // The command is "execview:" followed by the resolved name, for example "execview:Kunden",
        // sent with this component as the sender.
        await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs { Command = $"execview:{resolvedName}" });
    }
}
