/*
 * Drives the layout's side drawer, pin state and center menu, and tears the layout down.
 * ContentState selects the CSS classes: 0 hides the menu content, 1 shows it unpinned, and any
 * other value shows it pinned, with a mobile variant of each. Drawer selection lazily builds and
 * caches a profile card model per drawer item Id, then shows the current user's data in it.
 * DisposeAsync and ResetSessionLayoutStateAsync share ReleaseMenuModulesAsync to free the
 * JavaScript menu modules. The reset also empties the menu collections so that LoadMenus can fill
 * them again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Delegates;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Splash;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Barcode;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.ClientApp.Layout
{
    public partial class MainLayout : IAsyncDisposable
    {
        private bool _menuAutoExpand = true;

        private WindowsMainMenuState _windowsMainMenuState = new();

        private string _uiTestDeepLinkUri = string.Empty;

        private string _currentMenuProfileCardId = string.Empty;
        /// <summary>
        /// Profile card models cached by drawer item Id; a null value is kept and rebuilt on the
        /// next selection of that item.
        /// </summary>
        private readonly Dictionary<string, PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel> _menuCardModels = [];
        /// <summary>
        /// One ProfileCard component per drawer item Id, created on first selection via TryAdd.
        /// </summary>
        private readonly Dictionary<string, PririDex.SharedComponents.ProfileCard.ProfileCard> _menuProfileCardsUi = [];
        private Task _autoLogoffLogoutDone = Task.CompletedTask;

        /// <summary>
        /// Profile card definitions filled by LoadMenus with Dictionary.Add keyed by drawer item
        /// Id, so they must be cleared before a reload or a repeated key throws.
        /// </summary>
        private readonly Dictionary<string, PririDex.Common.Objects.ProfileCard.ProfileCard> _menuProfileCards = [];
        #region Members
        private int ClassId { get; set; } = int.MinValue;
        private int ObjectId { get; set; } = int.MinValue;
        public IEnumerable<MenuItem> MenuItems { get; set; } = [];
        #endregion

        #region Services
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private IServiceProvider ServiceProvider { get; set; }

        [Inject]
        private global::PririDex.Common.Splash.IWaitTemplateService WaitTemplateService { get; set; }

        [Inject]
        private global::PririDex.Common.Splash.ISplashTemplateService SplashTemplateService { get; set; }

        [Inject]
        private global::PririDex.SharedComponents.Loading.SplashScreenHandler SplashHandler { get; set; }

        [Inject]
        private IJSRuntime JsRuntime { get; set; }

        [Inject]
        private IImageCacheService ImageCacheService { get; set; }

        [Inject]
        private MemoryLoggerConfiguration LoggerConfig { get; set; }

        [Inject]
        private MemoryLogger Logger { get; set; }

        [Inject]
        private Microsoft.Extensions.Configuration.IConfiguration Configuration { get; set; }

        [Inject]
        private ThemeFactory ThemesFactory { get; set; }

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        [Inject]
        private OptionsWindowHandler OptionsWindow { get; set; }

        [Inject]
        private ISyncLocalStorageService LocalStorage { get; set; }

        [Inject]
        private LanguageResources LngResources { get; set; }

        [Inject]
        private UserAgentService UserAgentService { get; set; }

        [Inject]
        private BasicObjectManager Bom { get; set; }

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; }

        [Inject]
        private IAccountManagement StateProvider { get; set; }
        #endregion

        #region Fields

        private string _menuSpacing = string.Empty;

        private string _storedSecret = string.Empty;
        private string _appTitle = "CalmeLor";
        private string _issuer = "Example Corp";
        private string _userName = "";
        private string _ntpServer = "pool.ntp.org";
        private int _userId = -1;
        #endregion

        #region Properties

        private bool Expanded { get; set; }

        private Telerik.Blazor.Components.TelerikDrawer<DrawerItem> MenuDrawer { get; set; }
        private DrawerItem SelectedDrawerItem { get; set; }

        private ISvgIcon PinIcon { get; set; } = SvgIcon.Unpin;

        private IEnumerable<DrawerItem> Data { get; set; } = new List<DrawerItem>();

        private List<MenuObject> ContextMenu { get; set; } = [];

        private List<MenuObject> MainMenu { get; set; } = [];
        #endregion

        #region Dynamic styles
        private string GetMainMenuDivClass()
        {
            // The extra class applies only while the menu text is shown beside the icons.
            return _menuTextIsShown ? "sm-mainmenu-div" : string.Empty;
        }

        /// <summary>
        /// Returns a class string with a leading space so it can be appended to another class
        /// attribute; desktop gets an empty string.
        /// </summary>
        private string GetMobileClass()
        {
            if (StateProvider.IsMobileDevice)
            {
                if (MenuDrawer is { Expanded: true })
                {
                    return " mobile-mode-toggle";
                }
                return " mobile-mode";
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps ContentState to the content panel's class, e.g. state 1 on desktop gives
        /// "menu-content-unpinned" and state 2 on a mobile device gives
        /// "menu-content-pinned-nosidebar".
        /// </summary>
        private string GetPinnedState() =>
            ContentState switch
            {
                0 => "menu-content-invisible",
                1 when !StateProvider.IsMobileDevice => "menu-content-unpinned",
                1 => "menu-content-unpinned-nosidebar",
                _ when !StateProvider.IsMobileDevice => "menu-content-pinned",
                _ => "menu-content-pinned-nosidebar"
            };

        /// <summary>
        /// deactivate or activate menu
        /// </summary>
        public void UnpinItem()
        {
            // State 0 hides the menu content; PinItem or a drawer selection brings it back.
            ContentState = 0;
            StateHasChanged();
        }

        /// <summary>
        /// Toggles the menu content between pinned and unpinned.
        /// </summary>
        public void PinItem()
        {
            // Only state 2 counts as pinned, so from state 0 or 1 this pins (state 2), and from 2
            // it unpins to state 1.
            if (ContentState == 2)
            {
                PinIcon = SvgIcon.Unpin;
                ContentState = 1;
            }
            else
            {
                PinIcon = SvgIcon.Pin;
                ContentState = 2;
            }

            StateHasChanged();
        }

        /// <summary>
        /// Closes the drawer when it is expanded, otherwise toggles the center menu.
        /// </summary>
        public async Task ToggleCenterMenu()
        {
            // An open drawer takes priority: the first call closes it and the center menu stays as
            // it was.
            if (MenuDrawer is { Expanded: true })
                await ToggleDrawer();
            else
            {
                _centerMenuIsShown = !_centerMenuIsShown;
            }

            // Rendering is scheduled through InvokeAsync because the method can be called from
            // event handlers outside the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Toggles the menu text and the Telerik.Blazor.Components.TelerikDrawer.
        /// </summary>
        public async Task ToggleDrawer()
        {
            // On a mobile device with a cockpit card, the toggle opens the cockpit instead of the
            // drawer, unless the menu content is already unpinned (state 1) or the center menu is
            // shown.
            if (StateProvider.IsMobileDevice && _cockPitProfileCard != null && !_centerMenuIsShown && ContentState != 1)
            {
                // A toggle within 2 seconds of an outside click that closed the content falls
                // through to the normal toggle below, so the same tap does not reopen the cockpit
                // it just closed.
                if (!_lastOutsideClickContent.HasValue || (DateTime.Now - _lastOutsideClickContent.Value).TotalSeconds >= 2)
                {
                    // Finds the first drawer item whose Text is "Cockpit"; LoadMenus adds that
                    // item first when it exists.
                    var tripple = Data.ToList();
                    DrawerItem? cockpit = null;
                    foreach (var mainMenuItem in tripple)
                    {
                        if (mainMenuItem.Text != "Cockpit")
                        {
                            continue;
                        }

                        cockpit = mainMenuItem;
                        break;
                    }

                    if (cockpit != null)
                    {
                        await SelectedItemChanged(cockpit);
                    }

                    await InvokeAsync(StateHasChanged);
                    return;
                }
            }

            // In Windows main menu mode the JavaScript controller decides the next state; nothing
            // happens before the menu is ready or while no user is authenticated.
            if (UseWindowsMainMenuBehavior)
            {
                if (!_windowsMainMenuReady || !StateProvider.IsAuthenticated())
                {
                    return;
                }

                // Attaching first makes sure the controller exists before requestToggle is called.
                await AttachWindowsMainMenuAsync();
                if (_windowsMainMenuController != null)
                {
                    var intent = await _windowsMainMenuController.InvokeAsync<WindowsMainMenuIntent>("requestToggle");
                    await ApplyWindowsMainMenuIntent(intent);
                }
                return;
            }

            _menuTextIsShown = !_menuTextIsShown;
            // Expanded still holds the value from before MenuDrawer.ToggleAsync below, so the
            // center menu is shown when a collapsed drawer is being opened.
            _centerMenuIsShown = !Expanded;
            // Mobile immer ohne Text starten
            if (StateProvider.IsMobileDevice) _menuTextIsShown = false;
            UpdateMenuText();
            if (MenuDrawer != null)
            {
                await MenuDrawer.ToggleAsync();
            }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The request text is ignored; any request toggles the drawer on the component's
        /// dispatcher.
        /// </summary>
        private Task ConfigurationHelper_ToggleMenuRequest(object sender, string request) => 
            InvokeAsync(ToggleDrawer);

        /// <summary>
        /// Returns the class name with a mobile or non-mobile suffix.
        /// </summary>
        /// <param name="clsName"></param>
        /// <returns></returns>
        private string GetMobileClass(string clsName)
        {
            // Example: "menu" becomes "menu-mobile" on a mobile device and "menu-nomobile"
            // otherwise.
            if (StateProvider.IsMobileDevice)
            {
                return clsName + "-mobile";
            }

            return clsName + "-nomobile";
        }

        private bool IsMobile()
        {
            return !WindowWidthBig;
        }

        private bool WindowWidthBig
        {
            get => _windowWidthBig;
            set
            {
                _windowWidthBig = !value;
                StateHasChanged();
            }
        }

        private bool WindowWidthSmall => !_windowWidthBig;

        /// <summary>
        /// The when guard covers both 0 and 1, so states 0 and 1 share a class and only the mobile
        /// flag tells them apart.
        /// </summary>
        public string GetContentClass() =>
            ContentState switch
            {
                0 or 1 when StateProvider.IsMobileDevice => "content-no-sidenav",
                0 or 1 => "content-with-sidenav",
                _ when StateProvider.IsMobileDevice => "content-pinned-no-sidenav",
                _ => "content-pined-with-sidenav"
            };

        /// <summary>
        /// Setting _shouldRender to true forces rendering; when it is false the base class decides.
        /// </summary>
        protected override bool ShouldRender()
        {
            if (!_shouldRender)
            {
                return base.ShouldRender();
            }

            return _shouldRender;
        }
        #endregion
        #region Methods 
        public async ValueTask DisposeAsync()
        {
            // Set first so that JavaScript callbacks such as HandleOutsideClick arriving during
            // teardown return without touching state.
            _isDisposed = true;
            // Bumps the session counter, as ResetSessionLayoutStateAsync also does.
            _capabilitySession++;
            // Sends "0" to all three AI and feedback switches before the handlers are detached.
            await ConfigurationHelper.InvokeAllowAiWindow(this, "0");
            await ConfigurationHelper.InvokeAllowAiChat(this, "0");
            await ConfigurationHelper.InvokeAllowFeedbackWindow(this, "0");
            ConfigurationHelper.ToggleMenuRequest -= ConfigurationHelper_ToggleMenuRequest;
            await StopAutoLogoffSchedulerAsync();
            AuthenticationStateProvider.AuthenticationStateChanged -= AuthenticationStateProvider_AuthenticationStateChanged;
            ConfigurationHelper.ShowAiWindow -= ConfigurationHelper_ShowAiWindow;
            ConfigurationHelper.ShowLlmSetupWindow -= ConfigurationHelper_ShowLlmSetupWindow;
            StateProvider.OnExecuteCommand -= ExecuteCommandHandler;
            StateProvider.OnViewCountChange -= StateProviderOnOnViewCountChange;
            LoginTelemetry.StartViewStateChanged -= LoginTelemetry_StartViewStateChanged;
            _barcodeDialog = null;
            await ReleaseMenuModulesAsync();
            // The reference field is cleared before the await, so the handle and its reference are
            // released together once.
            if (_outsideClickHandle != null)
            {
                var reference = _outsideClickReference;
                _outsideClickReference = null;
                await ReleaseJavaScriptHandleAsync(_outsideClickHandle, reference);
                _outsideClickHandle = null;
            }
            // Disposes a reference that exists without a handle, which the block above does not
            // reach.
            _outsideClickReference?.Dispose();
            _outsideClickReference = null;
        }

        private async Task ReleaseMenuModulesAsync()
        {
            // Awaiting an attach still in progress, and ignoring its failure, lets it finish
            // before the controller is checked and released below.
            if (_windowsMainMenuAttachTask != null)
            {
                try
                {
                    await _windowsMainMenuAttachTask;
                }
                catch (Exception)
                {
                }
                _windowsMainMenuAttachTask = null;
            }

            if (_windowsMainMenuController != null)
            {
                var reference = _windowsMainMenuReference;
                _windowsMainMenuReference = null;
                await ReleaseJavaScriptHandleAsync(_windowsMainMenuController, reference);
                _windowsMainMenuController = null;
            }
            // Covers a reference left without a controller.
            _windowsMainMenuReference?.Dispose();
            _windowsMainMenuReference = null;

            // Detach runs before the module itself is disposed; failures of either are ignored so
            // the remaining cleanup still runs.
            if (_menuAutoExpandModule != null)
            {
                try
                {
                    await _menuAutoExpandModule.InvokeVoidAsync("detach");
                    await _menuAutoExpandModule.DisposeAsync();
                }
                catch (Exception)
                {
                }
                _menuAutoExpandModule = null;
            }
            _menuHoverRef?.Dispose();
            _menuHoverRef = null;
        }

        private async Task ResetSessionLayoutStateAsync()
        {
            // Skips the reset after disposal, and when none of the initialized, drawer-loaded or
            // start-view flags is set, since then nothing has been built yet.
            if (_isDisposed || (!_isInitialized && !_drawerItemsLoaded && !_startViewsHandled))
            {
                return;
            }

            _isInitialized = false;
            await StopAutoLogoffSchedulerAsync();
            _drawerItemsLoaded = false;
            _startViewsHandled = false;
            _loginChecked = false;
            _windowsMainMenuReady = false;
            // The view count, flags and menu collections go back to their start values so the next
            // login loads menus as on first use.
            _currentViewCount = 0;
            _capabilitySession++;
            // AI and feedback switches are turned off for the new session, as in DisposeAsync.
            await ConfigurationHelper.InvokeAllowAiWindow(this, "0");
            await ConfigurationHelper.InvokeAllowAiChat(this, "0");
            await ConfigurationHelper.InvokeAllowFeedbackWindow(this, "0");
            await ReleaseMenuModulesAsync();
            _windowsMainMenuState = new WindowsMainMenuState();
            Data = new List<DrawerItem>();
            MenuItems = new List<MenuItem>();
            MainMenu = [];
            // The list is cleared in place rather than replaced, because the same instance was
            // handed to StateProvider.SetContextMenu; LoadMenus refills it only when its count is
            // 0.
            ContextMenu.Clear();
            // All three per-item dictionaries are cleared so that LoadMenus can add the new drawer
            // item Ids with Dictionary.Add.
            _menuProfileCards.Clear();
            _menuCardModels.Clear();
            _menuProfileCardsUi.Clear();
            _currentMenuProfileCardId = string.Empty;
            SelectedDrawerItem = null;
            MenuCardModel = null;
            _cockPitProfileCard = null;
            // Clears the menus held by StateProvider so that no menu from the previous session
            // stays visible.
            StateProvider.CenterMenu = null;
            StateProvider.CenterMenuMobile = null;
            StateProvider.MainMenu = null;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Called from JavaScript on a click outside the menu content.
        /// </summary>
        [JSInvokable]
        public async Task HandleOutsideClick()
        {
            if (_isDisposed)
            {
                return;
            }

            // Only unpinned content (state 1) closes on an outside click; pinned content stays.
            if (ContentState == 1)
            {
                ContentState = 0;
                // The time stamp feeds the 2 second check in ToggleDrawer.
                _lastOutsideClickContent = DateTime.Now;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task SelectedItemChanged(DrawerItem selItem)
        {
            // Selecting an item shows hidden content as unpinned; pinned content stays pinned.
            if (ContentState == 0)
                ContentState = 1;
            _centerMenuIsShown = false;
            // Selecting the already selected item does nothing, except the cockpit, which is
            // always processed again.
            if (SelectedDrawerItem == null || SelectedDrawerItem.Id != selItem.Id || selItem.Text == "Cockpit")
            {
                SelectedDrawerItem = selItem;
                _currentMenuProfileCardId = selItem.Id;
                _menuProfileCardsUi.TryAdd(selItem.Id, new PririDex.SharedComponents.ProfileCard.ProfileCard());
                if (selItem.ProfileCard != null && _menuProfileCards.TryGetValue(selItem.Id, out var pcc))
                {
                    if (!_menuCardModels.TryGetValue(selItem.Id, out var pcModel))
                    {
                        // On first selection the model is built, cached and set as MenuCardModel.
                        pcModel = await GetMenuProfileCardModel(pcc);
                        _menuCardModels.Add(selItem.Id, pcModel);
                        MenuCardModel = pcModel;
                    }
                    else if (pcModel == null)
                    {
                        // A cached null model is rebuilt, but MenuCardModel is not reassigned in
                        // this branch.
                        pcModel = await GetMenuProfileCardModel(pcc);
                        _menuCardModels[selItem.Id] = pcModel;
                    }

                    // Renders before the data load so the ProfileCard component exists when the
                    // model displays data.
                    _shouldRender = true;
                    await InvokeAsync(StateHasChanged);

                    if (pcModel != null && _menuProfileCardsUi[selItem.Id] != null)
                    {
                        var user = StateProvider.GetUser();
                        var classManager = StateProvider.GetClassManager();
                        if (classManager != null)
                        {
                            // The card shows the logged-in user as an object of the "Users" class;
                            // int.MinValue is passed for the last two arguments.
                            var cc = await classManager.GetClassByClassNameAsync("Users");
                            if (user != null && cc != null && _menuCardModels[selItem.Id] != null)
                            {
                                await _menuCardModels[selItem.Id]!.DisplayObjectDataAsync(cc.Id, user.Id, int.MinValue, int.MinValue);
                            }
                        }
                    }
                }
            }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Keeps Expanded in step with the drawer, which ToggleDrawer reads.
        /// </summary>
        private Task ExpandedChangedHandler(bool value)
        {
            Expanded = value;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs a center menu entry after closing the drawer or folding the center icons.
        /// </summary>
        private async Task CenterMenuCommand_Clicked(MenuObject obj)
        {
            // Wenn die Drawer-Leiste offen ist, zuerst schließen
            if (MenuDrawer is { Expanded: true })
                await ToggleDrawer();
            else if (_centerMenuIsShown)        // zentrale Icons sind nach oben geklappt
            {
                _centerMenuIsShown = false;
                await InvokeAsync(StateHasChanged);
            }

            var sa = new ExecuteScriptArgs();
            // A non-blank script wins and the command name is then ignored; otherwise the command
            // name is run with an empty script.
            if (!string.IsNullOrWhiteSpace(obj.Script))
            {
                sa!.Script = obj.Script;
                sa.Command = string.Empty;
            }
            else
            {
                sa!.Script = string.Empty;
                sa.Command = obj.CommandName;
            }
            // The clicked menu object travels as the sender so the command handler can read its
            // data.
            sa!.Sender = obj;
            await StateProvider.ExecuteCommandAsync(this, sa);
        }
        #endregion
    }
}
