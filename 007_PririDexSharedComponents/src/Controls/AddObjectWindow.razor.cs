/*
 * Shows a modal window in which a new object is created on a profile card when the server asks for
 * it. Setting ProfileCardModel registers a server callback named "ShowAddObjectWindow" plus the
 * model's CallBackId. When the server invokes it, the JSON message is stored and the window is
 * made visible, and the next after-render loads the card for the message's class and creates the
 * object. Ok stores the data after checks and Cancel leaves update mode; each path sends the
 * message back with its result to "AddObjectWindowResult" plus the CallBackId and raises OnClose.
 * A static counter tracks visible windows, and the dispose methods unregister the callback and
 * tear down the card.
 */
using System.Text.Json;
using global::PririDex.Common.Dialog;
using global::PririDex.Common.Enum;
using global::PririDex.Common.Infrastructure;
using global::PririDex.Common.Requests;
using global::PririDex.Common.Serialization;
using global::PririDex.SharedComponents.ProfileCard.Model;
using log4net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using global::PririDex.Infrastructure.Service;
using global::PririDex.Common.Objects.Seltavan;
using global::PririDex.Common.BaCop;
using global::PririDex.Common.DisplaySettings;
using global::PririDex.Common.Logging;
using global::PririDex.Common.Icons;
using global::PririDex.SharedComponents.Application;
using global::PririDex.SharedComponents.DisplaySettings;
using global::PririDex.SharedComponents.Loading;
using global::PririDex.SharedComponents.Services;
using global::PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Fenster für das Hinzufügen von Objekten, basiert auf Modal-Fenster (Zeigt den gesamten Bildschirm an und der Hintergrund ist abgedunkelt).
/// Zeigt einen ProfileCard zur Erstellung des neuen Objektes an.
/// </summary>
public class AddObjectWindow : SeltavanBaseWindow
{
    /// <summary>
    /// Zähler für die Anzahl der sichtbaren AddObjectWindows
    /// </summary>
    public static int AddObjectWindowCount = 0;

    /// <summary>
    /// Inject ImageCacheService.
    /// </summary>
    [Inject]
    IImageCacheService ImageCacheService { get; set; }
    /// <summary>
    /// Inject HelperService.
    /// </summary>
    [Inject]
    IHelperService HelperService { get; set; }

    /// <summary>
    /// Inject CameraService.
    /// </summary>
    [Inject]
    ICameraService CameraService { get; set; }
    /// <summary>
    /// Inject SplashScreenHandler.
    /// </summary>
    [Inject]
    SplashScreenHandler Splash { get; set; }

    /// <summary>
    /// Inject Logger.
    /// </summary>
    [Inject]
    MemoryLogger Logger { get; set; }

    /// <summary>
    /// Inject ThemeFactory.
    /// </summary>
    [Inject]
    ThemeFactory ThemesFactory { get; set; }
        

    /// <summary>
    /// Inject MandantSelectionWindowsHandling.
    /// </summary>
    [Inject]
    MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    /// <summary>
    /// Inject OptionsWindowHandling.
    /// </summary>
    [Inject]
    OptionsWindowHandler OptionsWindowHandling { get; set; }

    /// <summary>
    /// Inject ClipboardService.
    /// </summary>
    [Inject]
    ClipboardService ClipboardService { get; set; }

    /// <summary>
    /// Inject BasicObjectManager.
    /// </summary>
    [Inject]
    BasicObjectManager Bom { get; set; }

    /// <summary>
    /// Inject des Server Facade.
    /// </summary>
    [Inject]
    ISeltavanClientClient SeltavanClient { get; set; }

    /// <summary>
    /// IJSRuntime.
    /// </summary>
    [Inject]
    IJSRuntime Js { get; set; }

    /// <summary>
    /// Optionale Angabe für die Größe des Modals.
    /// <para>Z.B. CSS width in %, em, cm, mm, rem, px, deg, auto. width="25%" width="50cm"</para>
    /// <para>Values of kTelerikWindowTrueMaximized and kTelerikWindowTrueFullscreen are also supported. They make the window cover the full viewport.</para>
    /// </summary>
    public String Size { get; set; }

    /// <summary>
    /// The TelerikWindow always gets 100% width and height; the Size parameter is passed separately
    /// and can override this with the true-maximized or fullscreen values.
    /// </summary>
    private String WidthStyle => "100%";
    private String HeightStyle => "100%";

    /// <summary>
    /// Set once by StartDisposeAsync and never reset. While it is true, rendering emits only the
    /// style block and OnAfterRenderSafeAsync does nothing.
    /// </summary>
    private bool _isDisposing = false;

    /// <summary>
    /// Anzeigen des Fensters
    /// </summary>
    public override bool IsVisible
    {
        get
        {
            return base.IsVisible;
        }

        set
        {
            // The shared counter only changes on a real transition. For example, setting true
            // twice in a row adds one, not two, so it stays consistent with the windows actually
            // shown.
            if (base.IsVisible != value)
            {
                if (value == true)
                {
                    AddObjectWindowCount++;
                }
                else
                {
                    AddObjectWindowCount--;
                }
                base.IsVisible = value; 
            }
        }
    }

    /// <summary>
    /// Referenz auf das ProfileCard.
    /// </summary>
    private global::PririDex.SharedComponents.ProfileCard.ProfileCard ProfileCard { get; set; }


    /// <summary>
    /// C#-Event , das ausgelöst wird, wenn das Fenster geschlossen wird.
    /// </summary>
    [Parameter]
    public EventCallback<Common.Enum.DialogResult> OnClose { get; set; }


    private ProfileCardModel _profileCardModel = null;

    public ProfileCardModel ProfileCardModel
    {
        get
        {
            return _profileCardModel;
        }

        set
        {
            // The callback for the previous model's CallBackId is removed before switching models,
            // so the old id no longer opens this window. The returned task is discarded, so the
            // catch only sees exceptions thrown before the first await.
            if (_profileCardModel != null)
            {
                try
                {
                    _ = SeltavanClient.UnRegisterCallBackMethod("ShowAddObjectWindow" + _profileCardModel.CallBackId);
                }
                catch { }
            }
            _profileCardModel = value;
            if (_profileCardModel != null)
            {
                try
                {
                    // From now on, server calls to this method name are handled by
                    // ShowAddObjectWindow.
                    SeltavanClient.RegisterCallBackMethod("ShowAddObjectWindow" + _profileCardModel.CallBackId, ShowAddObjectWindow);
                }
                catch { }
            }
            StateHasChanged();
        }
    }

    /// <summary>
    /// Aufbau der Oberfläche: modales Fenster mit ProfileCard sowie Ok- und Abbrechen-Schaltfläche.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The style block is emitted before the dispose check, so it stays in the output even
        // while disposing. It removes the padding of the window content for the "demo-window"
        // class.
        builder.AddMarkupContent(0, "<style>\r\n\r\n    .demo-window .k-window-content {\r\n    padding: 0px;\r\n    }\r\n\r\n</style>");
        if (_isDisposing)
        {
            return;
        }

        builder.OpenComponent<TelerikWindow>(1);
        builder.AddComponentParameter(2, "Class", "demo-window");
        builder.AddComponentParameter(3, "Width", WidthStyle);
        builder.AddComponentParameter(4, "Height", HeightStyle);
        builder.AddComponentParameter(5, "Size", Size);
        builder.AddComponentParameter(6, "Modal", true);
        // With PersistContent false the content is not kept while hidden, so the card is rebuilt
        // on each showing.
        builder.AddComponentParameter(7, "PersistContent", false);
        builder.AddComponentParameter(8, "Visible", IsVisible);
        // Closing through the window itself is routed through the IsVisible setter, so the
        // visible-window counter is also decremented in that case.
        builder.AddComponentParameter(9, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => IsVisible = visible));
        builder.AddAttribute(10, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.CloseComponent();
    }

    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        // Nothing is rendered while hidden or disposing, so in those states no ProfileCard
        // reference is captured.
        if (!IsVisible || _isDisposing)
        {
            return;
        }

        builder.OpenElement(11, "div");
        // The card area leaves 40px at the bottom for the button row rendered below it.
        builder.AddAttribute(12, "style", "width: calc(100% - 2px); height: calc(100% - 40px);");
        builder.OpenComponent<global::PririDex.SharedComponents.ProfileCard.ProfileCard>(13);
        // The reference is only assigned during rendering. That is why the card is loaded in
        // OnAfterRenderSafeAsync and not in the callback itself.
        builder.AddComponentReferenceCapture(14, card => ProfileCard = (global::PririDex.SharedComponents.ProfileCard.ProfileCard)card);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "style", "display: flex; width: 100%; height: 40px; align-items: center;");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "data-pc-save-focus");
        builder.AddAttribute(19, "style", "margin-right: 10px; margin-left: 10px;");
        builder.OpenComponent<CoButton>(20);
        builder.AddComponentParameter(21, "Caption", "Ok");
        builder.AddComponentParameter(22, "ImageFile", "check.ico");
        builder.AddComponentParameter(23, "Width", 150);
        builder.AddComponentParameter(24, "Height", 32);
        builder.AddComponentParameter(25, "ButtonIconPosition", IconPosition.Left);
        builder.AddComponentParameter(26, "ButtonTextPosition", TextPosition.Center);
        // The Ok button leads to saving; the Abbrechen button below leads to OnCancelClickHandler.
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\r\n                    ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "style", "margin-left: 10px;");
        builder.OpenComponent<CoButton>(31);
        builder.AddComponentParameter(32, "Caption", "Abbrechen");
        builder.AddComponentParameter(33, "ImageFile", "forbidden.ico");
        builder.AddComponentParameter(34, "Width", 150);
        builder.AddComponentParameter(35, "Height", 32);
        builder.AddComponentParameter(36, "ButtonIconPosition", IconPosition.Left);
        builder.AddComponentParameter(37, "ButtonTextPosition", TextPosition.Center);
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on the thread pool when the server calls the registered method. The sender argument is
    /// not used, and the returned string is the same whether or not the message could be read.
    /// </summary>
    private async Task<String> ShowAddObjectWindow(String sender, String showMessageBoxMessage)
    {

        _ = await Task.Run(() =>
        {
            // Uses the same TypeConverter as SendMessageBackAsync, so the message can be
            // serialized back in the same shape.
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Converters = { new Common.Objects.Seltavan.TypeConverter() } };
            var obj = System.Text.Json.JsonSerializer.Deserialize<Common.Infrastructure.AddObjectWindowMessage>(showMessageBoxMessage, options);
            if (obj != null)
            {
                // If deserialization yields null, no state changes and the window stays hidden.
                _addObjectWindowMessage = obj;
                this._renderCurrentObject = true;
                this.IsVisible = true;
                // This runs off the renderer's thread, so the re-render is marshalled through
                // InvokeAsync and not awaited.
                _ = InvokeAsync(StateHasChanged);
            }
            return obj;
        });
        return "Not shown";
    }

    /// <summary>
    /// A one-shot flag set by each incoming message and cleared by the first after-render that sees
    /// it, so each message loads the card once.
    /// </summary>
    private bool _renderCurrentObject = false;

    private AddObjectWindowMessage _addObjectWindowMessage = null;

    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if (_isDisposing) return;
        if (_renderCurrentObject && _addObjectWindowMessage != null)
        {
            // The flag is cleared before the awaits below, so a render that happens during loading
            // does not start a second load. If the card reference is still null at this point, the
            // message is not loaded on a later render.
            _renderCurrentObject = false;
            {
                if (ProfileCard != null)
                {
                    if (_addObjectWindowMessage.ClassId != null)
                    {
                        // The card's own Ok/Cancel buttons are hidden in update mode, since this
                        // window supplies its own.
                        ProfileCard.ShowOkCancelButtonsOnUpdate = false;
                        // The card is loaded for the class first. The object is created only
                        // afterwards, and only if loading produced a model and the message carries
                        // a key. A message without ClassId just triggers a re-render.
                        await ProfileCard.SetProfileCardAsync(_addObjectWindowMessage.ClassId.Value);
                        if (_addObjectWindowMessage != null && ProfileCard.ProfileCardModel != null )
                        {
                            if (_addObjectWindowMessage.ObjectNewKey != null)
                            {
                                await ProfileCard.ProfileCardModel.CreateObjectAsync(_addObjectWindowMessage.ObjectNewKey);
                            }
                        }
                    }
                }
                await InvokeAsync(StateHasChanged);
            }
            
        }
    }

    /// <summary>
    /// Idempotent through _isDisposing. Order: hide the window (updating the counter), unregister
    /// the callback, release control briefly, dispose the card, then re-render. With the flag
    /// already set, that re-render emits only the style block.
    /// </summary>
    public async Task StartDisposeAsync()
    {
        if (_isDisposing) return;
        _isDisposing = true;

        IsVisible = false;

        if (_profileCardModel != null)
        {
            try
            {
                await SeltavanClient.UnRegisterCallBackMethod("ShowAddObjectWindow" + _profileCardModel.CallBackId);
            }
            catch { }
        }

        await Task.Delay(1);

        if (ProfileCard != null)
        {
            try
            {
                // The card's own StartDisposeAsync runs before its DisposeAsync. Errors from
                // either are ignored, and the reference is cleared in every case.
                await ProfileCard.StartDisposeAsync();
                await ProfileCard.DisposeAsync();
            }
            catch { }
            finally
            {
                ProfileCard = null;
            }
        }

        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch { }

        await Task.Yield();
        await Task.Delay(1);
    }


    /// <summary>
    /// Calls StartDisposeAsync if it has not run yet. When disposing, it unregisters the callback
    /// again and disposes the card only if a reference is still set, which StartDisposeAsync
    /// normally cleared. It then resets all message state before the base class disposes.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {

        if (_isDisposing == false)
        {
            try
            {
                await StartDisposeAsync();
            }
            catch { }
        }

        if (disposing)
        {
            if (_profileCardModel != null)
            {
                try
                {
                    await SeltavanClient.UnRegisterCallBackMethod("ShowAddObjectWindow" + _profileCardModel.CallBackId);
                }
                catch { }
            }

            if (ProfileCard != null)
            {
                try
                {
                    await ProfileCard.DisposeAsync();
                }
                catch { }
                finally
                {
                    ProfileCard = null;
                }
            }
            _profileCardModel = null;
            _addObjectWindowMessage = null;
            _renderCurrentObject = false;
        }

        await base.DisposeAsyncCore(disposing);
    }


    private async Task SendMessageBackAsync(PririDex.Common.Dialog.DialogResult dlgResult)
    {
        // Any failure to get the client info is treated like a missing client: nothing is sent.
        Common.Infrastructure.SeltavanClientInfo cInfo = null;
        try
        {
            cInfo = await SeltavanClient.GetSeltavanClient();
        }
        catch
        {
        }
        if (cInfo == null)
        {
            return;
        }

        // Without a registered model or a received message there is no callback id or payload, so
        // the result is dropped silently.
        if (_profileCardModel == null || _addObjectWindowMessage == null)
        {
            return;
        }

        _addObjectWindowMessage.Result = dlgResult;
        // The reply is addressed to the current client id. The method name uses the CallBackId of
        // the model set through the ProfileCardModel property, not the one on the card's own
        // model.
        var header = new Common.Infrastructure.SeltavanClientHeader { Recipient = cInfo.ClientId, Method = "AddObjectWindowResult" + _profileCardModel.CallBackId };

        var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Converters = { new Common.Objects.Seltavan.TypeConverter() } };
        var jsonOrder = System.Text.Json.JsonSerializer.Serialize(_addObjectWindowMessage, options);
        //Call back...
        _ = await SeltavanClient.CallMethodAsync(header, jsonOrder);
    }


    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        var saveModel = ProfileCard?.ProfileCardModel;
        // TryBeginSave hands out a save scope or null. When a model exists but no scope is given,
        // a save is already in progress and the click is ignored, which guards against double
        // clicks. The scope is released in the finally block.
        var saveScope = saveModel?.TryBeginSave();
        try
        {
            if (saveModel != null && saveScope == null) return;

            if (ProfileCard != null && ProfileCard.ProfileCardModel != null && ProfileCard.ProfileCardModel.ObjDataModel != null)
            {
                // When CheckRequiredFields reports true, a message box is shown, the card is
                // refreshed and the window stays open without saving.
                if (await ProfileCard.ProfileCardModel.ObjDataModel.CheckRequiredFields() == true)
                {
                    if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBoxWindow)
                    {
                        await messageBoxWindow.ShowMessageBoxAsync(53, PririDex.Common.Dialog.MessageType.Information, PririDex.Common.Dialog.MessageBoxButtons.Ok, (string[])null, default(System.Func<PririDex.Common.Dialog.DialogResult, System.Threading.Tasks.Task>));
                    }
                    await ProfileCard.UpdateProfileCardAsync();
                    return;
                }
                // Outside update mode the Ok click has no effect beyond the checks above.
                if (ProfileCard.ProfileCardModel != null && ProfileCard.ProfileCardModel.IsInUpdateMode)
                {
                    #region  Überprüfung, ob beim Anlegen eine Methode existiert, ansonsten Objekt wieder löschen
                    var options = StandardSerializerOptions.GetOptions();
                    // Before storing, the server is sent the class id together with the OnCreate
                    // and AfterCreate event names.
                    var request = new CheckClassScriptRequest { ClassId = ProfileCard.ProfileCardModel.ClassId, EventTypes = new[] { "OnCreate", "AfterCreate" } };
                    var request_json = JsonSerializer.Serialize(request, options);
                    // Message an den Server schicken
                    await BacopHelper.SendMessage(StateProvider, SeltavanClient, "CheckScriptMethods", request_json, string.Empty);
                    #endregion

                    

                    // Erst prüfen, ob alle Eingaben ok sind
                    var result = await saveModel.StoreObjectDataAsync(saveScope);
                    // If storing fails, the window stays open and nothing is sent to the server.
                    if (result == false)
                    {
                        // Fehlermeldung wird vom UI ObjDataModel angezeigt (falls Fehler vorhanden)
                        return; // Nicht schließen wenn Daten nicht store-bar sind
                    }
                    // CallBackWert zurückgeben
                    await SendMessageBackAsync(PririDex.Common.Dialog.DialogResult.Ok);
                    // The server receives the result first, then the window is hidden, then
                    // OnClose reports Accept. Note that the server reply uses
                    // Common.Dialog.DialogResult while OnClose uses Common.Enum.DialogResult.
                    this.IsVisible = false;
                    await this.OnClose.InvokeAsync(PririDex.Common.Enum.DialogResult.Accept);
                }
            }
        }
        finally
        {
            saveScope?.Dispose();
        }
    }

    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        // Cancel is ignored while a save is running, so it cannot interrupt StoreObjectDataAsync.
        if (ProfileCard?.ProfileCardModel?.IsSaving == true)
        {
            return;
        }

        // Only in update mode does Cancel act. It leaves update mode with the argument false,
        // reports Cancel to the server, hides the window and raises OnClose with Cancel. Outside
        // update mode the button does nothing.
        if (ProfileCard != null && ProfileCard.ProfileCardModel != null && ProfileCard.ProfileCardModel.IsInUpdateMode)
        {
            await ProfileCard.ProfileCardModel.CancelUpdateModeAsync(false);
            await SendMessageBackAsync(PririDex.Common.Dialog.DialogResult.Cancel);
            this.IsVisible = false;
            await this.OnClose.InvokeAsync(PririDex.Common.Enum.DialogResult.Cancel);
        }

    }
}
