/*
 * Renders a modal debug window that runs five startup loading steps one at a time, in a fixed
 * order, and shows how long each step took. The render fragments read shared fields. _currentState
 * decides which step button is enabled and which ones carry a check icon, and the _p fields hold
 * each step's measured time. Each click handler first sets _currentState to int.MinValue so that
 * no button is enabled while it awaits, then stores the elapsed wall-clock time and moves the
 * state on to the next step. The window stays hidden until ShowWindow is called, and the Ok button
 * hides it again.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using PririDex.ClientApp.Layout;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;

using PririDex.SharedComponents.Controls;

namespace PririDex.ClientApp.Pages;

public class DebugMode : SeltavanComponentBase
{
    [Inject]
    private IImageCacheService ImageCacheService { get; set; }
    [Inject]
    private MemoryLoggerConfiguration LoggerConfig { get; set; }
    [Inject]
    private MemoryLogger Logger { get; set; }
    [Inject]
    IConfiguration Configuration { get; set; }

    [Inject]
    private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }
    [Inject]
    MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject]
    private OptionsWindowHandler OptionsWindow { get; set; }

    [Inject]
    private ISyncLocalStorageService LocalStorage { get; set; }

    [Inject]
    private LanguageResources LngResources { get; set; }

    [Inject]
    UserAgentService UserAgentService { get; set; }

    [Inject]
    BasicObjectManager Bom { get; set; }
    [Inject]
    ISeltavanClientClient SeltavanClient { get; set; }
    [Inject]
    private PririDex.Common.Identity.IAccountManagement StateProvider { get; set; }

    /// <summary>
    /// Set by the reference capture in BuildRenderTree. It stays null until the modal has rendered
    /// once, and every method that uses it checks for null first.
    /// </summary>
    private SmModalWindow _baseWindow = null;
    public MainLayout MainLayout { get; set; } = null;


    /// <summary>
    /// Values 0 to 4 mean that step is the one enabled. 5 means all steps are done. int.MinValue
    /// means a step is running, so no button is enabled and no button shows a check.
    /// </summary>
    int _currentState = 0;
    /// <summary>
    /// Bound to the checkbox and passed to each account-management startup read. It must be set
    /// before a step is clicked, because each step reads it when it starts.
    /// </summary>
    bool _localData = false;

    /// <summary>
    /// TimeSpan.MinValue marks a step that has not run yet. AddStepButton only appends a time when
    /// the duration is greater than this.
    /// </summary>
    TimeSpan _p0 = TimeSpan.MinValue;
    TimeSpan _p1 = TimeSpan.MinValue;
    TimeSpan _p2 = TimeSpan.MinValue;
    TimeSpan _p3 = TimeSpan.MinValue;
    TimeSpan _p4 = TimeSpan.MinValue;


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", "Sm-DebugMode");
        builder.OpenComponent<SmModalWindow>(3);
        builder.AddComponentParameter(4, "WindowTitle", "Debug Modus");
        builder.AddComponentParameter(5, "WindowIcon", "bug_red.ico");
        builder.AddComponentParameter(6, "AllowCloseWindow", true);
        builder.AddComponentParameter(7, "Width", 400);
        builder.AddAttribute(8, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.AddAttribute(9, "ButtonBar", (RenderFragment)BuildButtonBar);
        builder.AddComponentReferenceCapture(10, value => _baseWindow = (SmModalWindow)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        // Renders nothing until the modal reference exists, because the width style below reads
        // MobileMode from it.
        if (_baseWindow is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", (_baseWindow.MobileMode ? "width: calc(100% - 2px);" : "width: 100%;") + "   height: calc(100% - 40px);");

        builder.OpenComponent<SmTelerikCheckBox<bool>>(2);
        builder.AddComponentParameter(3, "Id", "selectAllCheckbox");
        builder.AddComponentParameter(4, "Value", _localData);
        // ValueChanged and ValueExpression together give the checkbox a two-way binding to
        // _localData.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _localData = value));
        builder.AddComponentParameter(6, "ValueExpression", (Expression<Func<bool>>)(() => _localData));
        builder.CloseComponent();

        builder.AddMarkupContent(7, "<label for=\"selectAllCheckbox\">Nur lokale Daten laden</label>\r\n<br>");
        // Each AddStepButton call uses sequence numbers from its start value up to start+8, so the
        // starts are spaced by 20 with the line breaks at +10. For example, the first button uses
        // 10 to 18 and its line break uses 20. Keep new entries outside these ranges.
        AddStepButton(builder, 10, "Datenmodel laden", _p0, 0, DatenmodelLaden);
        builder.AddMarkupContent(20, "<br>");
        AddStepButton(builder, 30, "Datenbankeinstellungen laden", _p1, 1, DatenbankEinstellungenLaden);
        builder.AddMarkupContent(40, "<br>");
        AddStepButton(builder, 50, "Benutzerrechte laden", _p2, 2, BenutzerrechteLaden);
        builder.AddMarkupContent(60, "<br>");
        AddStepButton(builder, 70, "Profilkarten laden", _p3, 3, ProfilkartenLaden);
        builder.AddMarkupContent(80, "<br>");
        AddStepButton(builder, 90, "Menü laden", _p4, 4, MenueLaden);

        builder.CloseElement();
    }

    /// <summary>
    /// Adds one step button whose look comes from _currentState. With _currentState 2, steps 0 and
    /// 1 show check.ico, step 2 is the only enabled button, and steps 3 and 4 are disabled with no
    /// icon.
    /// </summary>
    private void AddStepButton(RenderTreeBuilder builder, int sequence, string caption, TimeSpan duration, int step, Func<MouseEventArgs, Task> onClick)
    {
        builder.OpenComponent<CoButton>(sequence);
        // A run of 2.25 seconds gives a caption such as "Benutzerrechte laden (2.250)". The
        // decimal separator follows the current culture.
        builder.AddComponentParameter(sequence + 1, "Caption", duration > TimeSpan.MinValue ? caption + " (" + duration.TotalSeconds.ToString("0.000") + ")" : caption);
        builder.AddComponentParameter(sequence + 2, "ImageFile", _currentState > step ? "check.ico" : "");
        builder.AddComponentParameter(sequence + 3, "Width", 290);
        builder.AddComponentParameter(sequence + 4, "Height", 32);
        builder.AddComponentParameter(sequence + 5, "ButtonIconPosition", IconPosition.Right);
        builder.AddComponentParameter(sequence + 6, "ButtonTextPosition", TextPosition.Center);
        builder.AddComponentParameter(sequence + 7, "Enabled", _currentState == step);
        builder.AddComponentParameter(sequence + 8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.CloseComponent();
    }

    private void BuildButtonBar(RenderTreeBuilder builder)
    {
        if (_baseWindow is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: space-between;");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "margin-right: 0px;");
        builder.OpenComponent<CoButton>(4);
        builder.AddComponentParameter(5, "Caption", _baseWindow.MobileMode ? "" : "Ok");
        builder.AddComponentParameter(6, "ImageFile", "check.ico");
        builder.AddComponentParameter(7, "Width", _baseWindow.MobileMode ? 64 : 150);
        builder.AddComponentParameter(8, "Height", _baseWindow.MobileMode ? 38 : 32);
        builder.AddComponentParameter(9, "ButtonIconPosition", _baseWindow.MobileMode ? IconPosition.Center : IconPosition.Left);
        builder.AddComponentParameter(10, "ButtonTextPosition", TextPosition.Center);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Ok_Clicked));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Does nothing if the modal has not rendered yet. Otherwise it makes the modal visible and
    /// re-renders through InvokeAsync, so callers from outside the renderer's context work too.
    /// </summary>
    public async Task ShowWindow()
    {
        if(_baseWindow is not null)
        {
            _baseWindow.IsVisible = true;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Hides the modal but leaves _currentState and the timings as they are, so reopening the
    /// window shows the same progress.
    /// </summary>
    private async Task Ok_Clicked(MouseEventArgs obj)
    {
        if(_baseWindow is not null)
        {
            _baseWindow.IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task MenueLaden(MouseEventArgs obj)
    {
        // If MainLayout has not been set, no menu load happens, but the step is still timed and
        // the state still advances to 5.
        _currentState = int.MinValue;
        DateTime dateTimeX = DateTime.Now;
        if (MainLayout is not null)
        {
            await MainLayout.LoadMenus(true);
        }
        _p4 = DateTime.Now - dateTimeX;
        // 5 is greater than every step index, so all five buttons show the check and none of them
        // stays enabled.
        _currentState = 5;
        await InvokeAsync(StateHasChanged);
    }

    private async Task ProfilkartenLaden(MouseEventArgs obj)
    {
        _currentState = int.MinValue;
        DateTime dateTimeX = DateTime.Now;
        _p3 = DateTime.Now - dateTimeX;
        // Moves the state to 4, which enables the menu step.
        _currentState = 4;
        await InvokeAsync(StateHasChanged);
    }

    private async Task BenutzerrechteLaden(MouseEventArgs obj)
    {
        _currentState = int.MinValue;
        DateTime dateTimeX = DateTime.Now;
        // The same token id pattern is used for all account-management reads. The flag chooses
        // between loading only local data and a full load.
        await StateProvider.StartUpReadUserRights(StateProvider.GetTokenId(), _localData);
        _p2 = DateTime.Now - dateTimeX;
        _currentState = 3;
        await InvokeAsync(StateHasChanged);
    }

    private async Task DatenbankEinstellungenLaden(MouseEventArgs obj)
    {
        _currentState = int.MinValue;
        DateTime dateTimeX = DateTime.Now;
        // Runs after the data model step, because this button is only enabled when _currentState
        // is 1.
        await StateProvider.StartUpReadDatabaseSettings(StateProvider.GetTokenId(), _localData);
        _p1 = DateTime.Now - dateTimeX;
        _currentState = 2;
        await InvokeAsync(StateHasChanged);
    }

    private async Task DatenmodelLaden(MouseEventArgs obj)
    {
        // If the awaited read throws, nothing catches it here, so _currentState stays at
        // int.MinValue and no later step button becomes enabled.
        _currentState = int.MinValue;
        DateTime dateTimeX = DateTime.Now;
        await StateProvider.StartUpReadClassManager(StateProvider.GetTokenId(), _localData);
        _p0 = DateTime.Now - dateTimeX;
        _currentState = 1;
        await InvokeAsync(StateHasChanged);
    }
}
