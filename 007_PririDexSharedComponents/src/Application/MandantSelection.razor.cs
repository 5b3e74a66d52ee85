/*
 * Shows a modal Telerik window in which the signed-in user picks one of their groups flagged
 * IstMandant from a drop-down, with Ok and Abbrechen buttons; the markup is built by hand in
 * BuildRenderTree. A caller opens it through ShowSettings, which copies visibility from
 * MandantSelectionWindowsHandler.IsShowing, preselects the group whose name matches the stored
 * "eANVTyp" setting and fills the list. Ok saves the chosen group's name through
 * SmGridHelper.UpdateParameter and, when AllowCancel is true, also clears the view cache and sends
 * a "std.CloseAll" command. It then hides the window, calls Close on the handler and raises
 * OnWindowClosed with an empty string, while Abbrechen only hides the window.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;

using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Application
{
    /// <summary>
    /// Modal dialog in which the signed-in user picks the tenant group to work in. The choice is
    /// stored as the "eANVTyp" setting under "IXVONIXClient"/"Application".
    /// </summary>
    public class MandantSelection : ComponentBase
    {
        /// <summary>
        /// Drives the TelerikWindow Visible parameter, and while it is false BuildWindowContent
        /// renders nothing.
        /// </summary>
        private bool IsVisible { get; set; }

        /// <summary>
        /// Injected service to manage identity states
        /// </summary>
        [Inject]
        private IAccountManagement StateProvider { get; set; } = null!;

        /// <summary>
        /// Offers a service which cachs images to use
        /// </summary>
        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = null!;

        /// <summary>
        /// Injects a helper service for the application
        /// </summary>
        [Inject]
        private IHelperService HelperService { get; set; } = null!;

        /// <summary>
        /// Injected service takes photo async
        /// </summary>
        [Inject]
        private ICameraService CameraService { get; set; } = null!;

        [Inject]
        private SplashScreenHandler Splash { get; set; }

        [Inject]
        private MemoryLogger Logger { get; set; } = null!;

        /// <summary>
        /// Injected service handles new themes
        /// </summary>
        [Inject]
        private ThemeFactory ThemesFactory { get; set; }

        /// <summary>
        /// Injected service handles mandant selection window
        /// </summary>
        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        /// <summary>
        /// Injected service handles options window
        /// </summary>
        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; }


        /// <summary>
        /// Injected service handles clipboard access
        /// </summary>
        [Inject]
        private ClipboardService ClipboardService { get; set; }

        [Inject]
        private BasicObjectManager Bom { get; set; } = null!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        [Parameter]
        public EventCallback<string> OnWindowClosed { get; set; }

        /// <summary>
        /// Groups offered in the drop-down; empty until ShowSettings runs with a signed-in user.
        /// Because Where is deferred, the IstMandant filter is evaluated again each time the
        /// drop-down enumerates this sequence.
        /// </summary>
        private IEnumerable<Group> _comboBoxData = new List<Group>();

        /// <summary>
        /// Id of the chosen group, bound to the drop-down's Id value field; -1 until a stored or
        /// picked group sets it.
        /// </summary>
        private int SelectedValue { get; set; } = -1;

        /// <summary>
        /// When false, the Abbrechen button is disabled and Ok skips clearing the view cache and
        /// closing the open tabs.
        /// </summary>
        [Parameter]
        public bool AllowCancel { get; set; } = true;


        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Must be called after the handler's IsShowing has been set. Without a signed-in user only
        /// IsVisible changes, and the list and selection keep whatever values they had before.
        /// </summary>
        public void ShowSettings()
        {
            IsVisible = MandantSelectionWindowsHandling.IsShowing;
            if (MandantSelectionWindowsHandling.IsShowing && StateProvider.GetUser() != null)
            {
                if (StateProvider.GetDatabaseParameter() != null)
                {
                    // The stored value is a group name, not an Id, so it is matched against
                    // Group.Name by exact equality.
                    var selectedGrp = StateProvider.GetDatabaseParameter().GetSettingsValue("IXVONIXClient", "Application", "eANVTyp", true);

                    var selectedGroup = StateProvider.GetUser()?.Groups?.Where(x => x.Name == selectedGrp).ToList();

                    // If no group matches, SelectedValue keeps its previous value. Example: stored
                    // "A" with groups A (Id 5) and B (Id 7) gives SelectedValue 5.
                    if (selectedGroup != null && selectedGroup.Count > 0)
                    {
                        SelectedValue = selectedGroup [0].Id;
                    }
                }

                var grps = StateProvider.GetUser()?.Groups;
                if (grps != null)
                {
                    _comboBoxData = grps.Where(x=>x.IstMandant);
                }
            }

            // Forces a re-render so the window picks up the new visibility, list and selection.
            StateHasChanged();
        }

        /// <summary>
        /// Only hides the window locally; the handler's Close is not called and OnWindowClosed is
        /// not raised.
        /// </summary>
        private async Task OnCancelClickHandler(MouseEventArgs e)
        {
        
            IsVisible = false;

            // InvokeAsync runs the re-render through the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Saves the selection, then closes the dialog and notifies the parent. The close steps run
        /// even when nothing was saved.
        /// </summary>
        private async Task OnAcceptClickHandler(MouseEventArgs e)
        {
            var grps = StateProvider.GetUser()?.Groups;
            if (grps != null)
            {
                var selectedGroup = grps.Where(x => x.Id == SelectedValue).ToList();

                // Nothing is saved when SelectedValue matches no group (for example still -1) or
                // the matched group has an empty name.
                if (selectedGroup != null&&selectedGroup.Count>0&&!string.IsNullOrEmpty(selectedGroup[0].Name))
                {
                   // The group's name, not its Id, is written back, mirroring how ShowSettings
                   // reads it.
                   await SmGridHelper.UpdateParameter(StateProvider, "IXVONIXClient", "Application", "eANVTyp", selectedGroup[0].Name, true);

                    if(AllowCancel)
                    {
                        //clear memory caches
                        await SmGridHelper.ClearViewCache(StateProvider.GetHttpClient(), StateProvider.GetTokenId(), CancellationToken.None);

                        // Any exception from closing the tabs is swallowed, so the window still
                        // closes and the parent is still notified.
                        try
                        {
                            //close menu tabs
                            await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs
                            {
                                Command = "std.CloseAll",
                                Script = ""
                            });
                        }
                        catch
                        {

                        }
                    }
                }
            }

            IsVisible = false;

            // Reached on every Ok path, whether or not a group was saved.
            MandantSelectionWindowsHandling.Close();



            await InvokeAsync(StateHasChanged);

            // The parent receives an empty string rather than the selected group.
            if (OnWindowClosed.HasDelegate)
            {
                //inform parent.
                await OnWindowClosed.InvokeAsync("");
            }

            
        }

        /// <summary>
        /// Sequence numbers are fixed literals so the renderer's diff matches frames across
        /// renders. VisibleChanged writes back to IsVisible whenever the window changes its own
        /// visibility.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Telerik.Blazor.Components.TelerikWindow>(0);
            builder.AddComponentParameter(1, "Class", "smgridviewsettings-window");
            builder.AddComponentParameter(2, "Modal", true);
            builder.AddComponentParameter(3, "PersistContent", false);
            builder.AddComponentParameter(4, "Visible", IsVisible);
            builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
            builder.AddAttribute(6, "WindowTitle", (RenderFragment)(title => title.AddContent(7, "Mandantauswahl")));
            // The content fragment reads IsVisible each time it renders, and PersistContent is
            // false, so the content is not kept while the window is hidden.
            builder.AddAttribute(8, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns early while hidden so the drop-down and buttons are not built at all.
        /// </summary>
        private void BuildWindowContent(RenderTreeBuilder builder)
        {
            if (!IsVisible)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "width: 100%; height: calc(100% - 40px);");
            // Items are Group objects, shown by Name, and the bound value is the int Id.
            builder.OpenComponent<Telerik.Blazor.Components.TelerikDropDownList<Group, int>>(2);
            builder.AddComponentParameter(3, "Data", _comboBoxData);
            builder.AddComponentParameter(4, "TextField", "Name");
            builder.AddComponentParameter(5, "ValueField", "Id");
            builder.AddComponentParameter(6, "Filterable", false);
            builder.AddComponentParameter(7, "Value", SelectedValue);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, value => SelectedValue = value));
            // ValueExpression goes with Value and ValueChanged, the same trio that @bind-Value
            // would produce.
            builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<int>>)(() => SelectedValue));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "style", "display: flex; width: 100%; height: 40px; align-items: center;");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", "margin-right: 10px; margin-left: 10px;");
            builder.OpenComponent<CoButton>(14);
            builder.AddComponentParameter(15, "Caption", "Ok");
            builder.AddComponentParameter(16, "ImageFile", "check.ico");
            builder.AddComponentParameter(17, "Width", 150);
            builder.AddComponentParameter(18, "Height", 32);
            builder.AddComponentParameter(19, "ButtonIconPosition", IconPosition.Left);
            builder.AddComponentParameter(20, "ButtonTextPosition", TextPosition.Center);
            builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "style", "margin-left: 10px;");
            builder.OpenComponent<CoButton>(24);
            builder.AddComponentParameter(25, "Caption", "Abbrechen");
            builder.AddComponentParameter(26, "ImageFile", "forbidden.ico");
            builder.AddComponentParameter(27, "Width", 150);
            // Follows AllowCancel, so a forced selection can only be left through Ok.
            builder.AddComponentParameter(28, "Enabled", AllowCancel);
            builder.AddComponentParameter(29, "Height", 32);
            builder.AddComponentParameter(30, "ButtonIconPosition", IconPosition.Left);
            builder.AddComponentParameter(31, "ButtonTextPosition", TextPosition.Center);
            builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

    }

   
}
