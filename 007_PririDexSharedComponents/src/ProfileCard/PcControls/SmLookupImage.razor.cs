/*
 * Shows, inside a profile card, the image of the lookup item whose id equals the control's integer
 * value. On initialization it resolves the card's owning class, the column named by the control
 * and that column's referenced lookup class. It then fills Items from local storage when offline,
 * or otherwise from an HTTP lookup request whose non-SVG image paths are rewritten to sized image
 * URLs. Rendering draws an SVG component or an img element, plus a HoverComponent when a column
 * name is set. UpdateUi events trigger re-renders, and disposal unhooks that handler and clears
 * Items.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sentry;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Api.Objects;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;
using System.Net.Http.Json;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Exception = System.Exception;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

public class SmLookupImage : SmBaseValueControl, IDisposable
{
    #region Inject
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

    #region variables/properties
    /// <summary>
    /// Supplies the HTTP client, local storage and online flag; when null, no lookup request is
    /// made.
    /// </summary>
    [Parameter] public IAccountManagement StateManagement { get; set; }
    /// <summary>
    /// When null, OnInitializedSafeAsync skips all loading and Items stays empty.
    /// </summary>
    [Parameter] public ClassManager ClassManager { get => _classManager; set => _classManager = value; }
    private ClassManager _classManager;
    [Parameter] public int ZIndex { get; set; } = 1;
    private List<LookupComboItemModel> Items { get; set; } = new();
    /// <summary>
    /// Falls back to 24 pixels when there is no control or its width is not positive, e.g. width 0
    /// gives "24px" and width 40 gives "40px"; Height follows the same rule.
    /// </summary>
    private string Width => $"{(ControlModel.Control is not null && ControlModel.Control.Width > 0 ? ControlModel.Control.Width : 24)}px";
    private string Height => $"{(ControlModel.Control is not null && ControlModel.Control.Height > 0 ? ControlModel.Control.Height : 24)}px";
    /// <summary>
    /// Takes the larger control dimension and rounds it up to 16, 24, 32, 48 or 64. For example,
    /// 20x40 gives raw 40, which returns 48; 0x0 gives raw 0, which becomes 24; 100x10 returns 64;
    /// a missing control keeps raw 16 and returns 16.
    /// </summary>
    private int GetIconSize()
    {
        int raw = 16;
        if (ControlModel.Control is not null)
            raw = Math.Max(ControlModel.Control.Width, ControlModel.Control.Height);
        if (raw <= 0) raw = 24;
        if (raw <= 16) return 16;
        if (raw <= 24) return 24;
        if (raw <= 32) return 32;
        if (raw <= 48) return 48;
        return 64;
    }
    /// <summary>
    /// Set once by StartDisposeAsync so that repeated renders of a disposed model do not restart
    /// the teardown.
    /// </summary>
    private bool _disposing;
    #endregion

    #region private methods

    /// <summary>
    /// Does nothing when the control has no value object.
    /// </summary>
    private async Task DoubleClick()
    {
        if (ControlValue is null)
            return;

        await ControlValue.OnDoubleClick();
    }

    /// <summary>
    /// Forwards a column drop from the HoverComponent only when the parent bound ColumnDropped.
    /// </summary>
    private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
    {
        if (ColumnDropped.HasDelegate)
            await ColumnDropped.InvokeAsync(args);
    }

    protected override async Task OnInitializedSafeAsync()
    {
        // The subscription is removed in both Dispose and DisposeAsyncCore.
        UpdateUi += UpdateUiHandler;
        if (ClassManager is not null)
        {
            ProfileCardControlModel model = ControlModel;
            if (model is not null && model.Control is not null && model.ProfileCardPage is not null && !string.IsNullOrWhiteSpace(ControlModel.Control.ColumnName))
            {
                Class ownerClass = await ClassManager.GetClassAsync(ControlModel.ProfileCardPage.ProfileCard.ClassId);
                if (ownerClass is not null && ClassManager.HasColumn(ownerClass, ControlModel.Control.ColumnName))
                {
                    ClassColumn column = ClassManager.GetColumn(ownerClass, ControlModel.Control.ColumnName);
                    if (column is not null)
                    {
                        Class lookupClass = await ClassManager.GetClassAsync(column.RefClassId);
                        if (lookupClass is not null)
                        {
                            // Offline, the list cached under "Lookup$" plus the lookup class name
                            // is used. A missing cache entry leaves Items empty, and the return
                            // skips the network request.
                            if (StateManagement is { IsOnline: false })
                            {
                                var cachedList = await StateManagement.GetLocalStorage().GetItemAsync<List<LookupComboItemModel>>("Lookup$" + lookupClass.Name);
                                if (cachedList is not null)
                                    Items = cachedList;
                                return;
                            }
                            await LookupItems(string.Empty, lookupClass.Name, lookupClass);
                        }
                    }
                }
            }
        }
    }

    private async Task LookupItems(string token, string name, Class lkpClass)
    {
        // Returns without touching Items, so the control renders no image.
        if (lkpClass == null || StateManagement == null || StateProvider == null)
            return;

        // The address is the HTTP client's base address plus a query with the URL-encoded lookup
        // name and token id.
        string requestUri = StateManagement.GetHttpClient().BaseAddress?.ToString() + "OpenLookup/GetLookupByName?lookupName=" + System.Web.HttpUtility.UrlEncode(name) + "&token=" + System.Web.HttpUtility.UrlEncode(StateProvider.GetTokenId());
        SeltavanObjects data = null;
        // The telemetry span is finished on both paths, as Ok after any response or with the
        // exception.
        var span = ProfileCardTelemetry.StartChild("profilecard.lookup_load", "lookup " + name);
        try
        {
            HttpResponseMessage response = await LookupRequestGate.GetAsync(StateManagement.GetHttpClient(), requestUri);
            ProfileCardTelemetry.Tag(span, "http.status_code", ((int)response.StatusCode).ToString());
            // A non-success status leaves data null, and only the numeric status tag records it.
            if (response.IsSuccessStatusCode)
            {
                data = await response.Content.ReadFromJsonAsync<SeltavanObjects>();
            }
            ProfileCardTelemetry.Finish(span, SpanStatus.Ok);
        }
        catch (Exception exLookup)
        {
            // The exception is recorded with the lookup class id and not rethrown, so Items keeps
            // its previous content.
            ProfileCardTelemetry.Finish(span, exLookup);
            ProfileCardTelemetry.Capture(exLookup, "SmLookupImage.LookupItems", lkpClass.Id);
        }

        // An empty or failed result keeps the previous Items rather than clearing them.
        if (data is not null && data.Objects.Any() && ClassManager is not null)
        {
            List<LookupComboItemModel> items = DataConverter.ConvertToLookupItems(ds: await DataConverter.ConvertToDataTable(data, ClassManager), cm: ClassManager);
            // Computed once, so every item's URL uses the same icon size.
            var size = GetIconSize();
            for (int i = 0; i < items.Count; i++)
            {
                // The SVG test is case-insensitive through ToUpper. SVG paths stay as they are
                // because BuildRenderTree draws them through SeltavanImage; all other images get a
                // cache URL built from size, class id and the item's key text.
                if (!string.IsNullOrWhiteSpace(items[i].Image) && !items[i].Image.ToUpper().EndsWith(".SVG"))
                {
                    var url = MenuLoader.GetLookupImageUrl(ImageCacheService, StateProvider, size, lkpClass.Id, true, items[i].KeyText);
                    items[i].Image = url;
                }
            }

            // Items is replaced in one assignment after the conversion and URL rewrite.
            Items = items;
        }
    }

    /// <summary>
    /// Must run on the renderer's context, which is why UpdateUiHandler wraps it in InvokeAsync.
    /// </summary>
    private void Update()
    {
        StateHasChanged();
    }
    #endregion
    /// <summary>
    /// Re-renders on every parameter update that carries a control.
    /// </summary>
    protected override Task OnParametersSetSafeAsync()
    {
        if (ControlModel is not null && ControlModel.Control is not null)
            Update();

        return Task.CompletedTask;
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher whatever thread raised
    /// UpdateUi.
    /// </summary>
    private async Task UpdateUiHandler(object sender, PcControl e)
    {
        await InvokeAsync(Update);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        if (!ControlModel.Disposed)
        {
            // Linear search for the first item whose Id matches ControlValueInt. With no value or
            // no match, only the empty hoverable div is drawn.
            LookupComboItemModel? ItemText = null;
            if (ControlValueInt != null)
            {
                foreach (LookupComboItemModel item in Items)
                    if (item.Id == ControlValueInt)
                    {
                        ItemText = item;
                        break;
                    }
            }
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "style", ControlStyle);
            __builder.AddAttribute(3, "class", "hoverable");
            // Carries the same column name that is passed to HoverComponent as ParentId.
            __builder.AddAttribute(4, "data-parent-id", ControlModel.Control.ColumnName);
            __builder.AddAttribute(5, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(DoubleClick)));
            if (ItemText != null && !string.IsNullOrWhiteSpace(ItemText.Image))
            {
                // Same case-insensitive SVG test as in LookupItems; SVG paths keep their original
                // value and render through SeltavanImage, everything else is an image URL.
                if (ItemText.Image.ToString().ToUpper().EndsWith(".SVG"))
                {
                    __builder.OpenComponent<SeltavanImage>(6);
                    __builder.AddComponentParameter(7, "SvgFilePath", (string)RuntimeHelpers.TypeCheck(ItemText.Image));
                    __builder.AddComponentParameter(8, "Width", (string)RuntimeHelpers.TypeCheck(Width));
                    __builder.AddComponentParameter(9, "Height", (string)RuntimeHelpers.TypeCheck(Height));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenElement(10, "img");
                    __builder.AddAttribute(11, "width", Width);
                    __builder.AddAttribute(12, "height", Height);
                    __builder.AddAttribute(13, "src", ItemText.Image);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            if (!string.IsNullOrEmpty(ControlModel.Control.ColumnName))
            {
                // Positions the hover overlay at the control's Left and Top coordinates.
                __builder.OpenComponent<HoverComponent>(14);
                __builder.AddComponentParameter(15, "ParentId", RuntimeHelpers.TypeCheck(ControlModel.Control.ColumnName));
                __builder.AddComponentParameter(16, "Target1X", RuntimeHelpers.TypeCheck(ControlModel.Control.Left));
                __builder.AddComponentParameter(17, "Target1Y", RuntimeHelpers.TypeCheck(ControlModel.Control.Top));
                __builder.AddComponentParameter(18, "ColumnDropped", (EventCallback<ColumnDroppedEventArgs>)RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                __builder.AddComponentParameter(19, "ControlModel", RuntimeHelpers.TypeCheck(ControlModel));
                __builder.CloseComponent();
            }
        }
        else
        {
            // Not awaited. The re-render that StartDisposeAsync triggers lands here again, but the
            // _disposing flag makes that call return at once.
            StartDisposeAsync();
        }
        __builder.CloseElement();
    }
    /// <summary>
    /// Only unsubscribes; clearing Items is left to StartDisposeAsync and DisposeAsyncCore.
    /// </summary>
    void IDisposable.Dispose()
    {
        UpdateUi -= UpdateUiHandler;
    }

    public async Task StartDisposeAsync()
    {
        if (_disposing)
            return;
        _disposing = true;
        // Clearing Items here means any later render finds no matching item and draws no image.
        Items.Clear();
        try
        {
            // Any exception from this final re-render is ignored.
            await InvokeAsync(StateHasChanged);
        }
        catch { }
    }

    /// <summary>
    /// Repeats the unsubscribe and clearing before handing disposal to the base class.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        UpdateUi -= UpdateUiHandler;
        Items.Clear();
        await base.DisposeAsyncCore(disposing);
    }
}
