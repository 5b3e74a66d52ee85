/*
 * Declares the client-side session contract that UI code depends on. It covers login and logout,
 * authentication state and tokens, HTTP clients, and startup loading of class, database and rights
 * data. It also covers caches for views and images, menus, cart, options, device mode, and the
 * events that announce changes. Most members are abstract, so an implementing class supplies the
 * behaviour. SendMessage, SaveDeviceLocalOptions and the members in the default-implementation
 * region have bodies: they forward to another member, complete at once, do nothing, or return a
 * fixed failure, null or false. An implementation that skips those features therefore still
 * compiles and answers consistently.
 */
using PririDex.Common.Grid;
using PririDex.Common.Icons;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.Seltavan;
using System.Net.Http;
using System.Threading.Tasks;
using PririDex.Common.Requests;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Delegates;
using PririDex.Common.Objects.Language;
using PririDex.Common.Logging;
using System;
using System.Collections.Generic;
using PririDex.Common.BaCop;
using Microsoft.CSharp.RuntimeBinder;
using PririDex.Common.Requests.PasswordReset;
using PririDex.Common.Models.DisplaySettings;

namespace PririDex.Common.Identity
{
    public interface IAccountManagement
    {
        /// <summary>
        /// Two-argument login; the three-argument overload in the default region forwards here, so
        /// an implementation writing only this one still serves callers that pass rememberLogin.
        /// </summary>
        Task<FormResult> LoginAsync(string email, string password);
        Task LogoutAsync();
        /// <summary>
        /// LogoutForShutdownAsync's default lands here with redirect false.
        /// </summary>
        Task LogoutAsync(bool redirect);
        bool IsLoggedOut();

        Task<FormResult> RegisterAsync(string email, string password);

        Task AddViewToCache(string viewName, DtsInfo dtsInfo, LoadGridViewSettingsResponse viewSettingsResponse, object dataResult);
        /// <summary>
        /// Try pattern: the bool reports whether a ViewCacheEntry exists for viewName, and only
        /// then is entry meaningful.
        /// </summary>
        bool TryGetViewFromCache(string viewName, out ViewCacheEntry entry);
        ICollection<string> GetCachedViewNames();
        Task<string> UpdatePassword(bool checkOldPassword, string oldPassword, string password);
        Task SaveDatabaseParameter();
        Task<bool> UpdateConnectionStatus();
        IImageCacheService GetImageCacheService();
        void SetImageCacheService(IImageCacheService service);
        void AddDragDropTarget(IDragDropTarget target);
        void RemoveDragDropTarget(IDragDropTarget target);
        Task OnDragDropTarget(DragDropArgs args, SeltavanItem item);

        /// <summary>
        /// The three StartUp readers share the parameter pair jwtToken and onlyLocalData; the
        /// interface itself fixes no order among them.
        /// </summary>
        Task StartUpReadClassManager(string jwtToken, bool onlyLocalData);
        Task StartUpReadDatabaseSettings(string jwtToken, bool onlyLocalData);
        Task StartUpReadUserRights(string jwtToken, bool onlyLocalData);

        Dictionary<string, string> GetQueryData();
        Task<object> GetAuthenticationStateAsync(bool requireMandant);
        Task<bool> CheckAuthenticatedAsync();
        Task<bool> IsDebugMode();
        Task UpdateHttpClient(Uri url);
        /// <summary>
        /// Returns the HttpClient for the current session.
        /// </summary>
        HttpClient GetHttpClient();
        HttpClient GetIconHttpClient();
        string GetTokenId();
        bool IsAuthenticated();
        bool UseSvgIcons();
        double LoginLoadTime { get; set; }
        /// <summary>
        /// IsOnline and IsMandantRequired are nullable, so null is a third state besides true and
        /// false that readers must handle.
        /// </summary>
        bool? IsOnline { get; set; }
        bool? IsMandantRequired { get; set; }
        void MandantNotRequired();
        Task<object> NotifyStateChanged();
        IMemoryInfo GetMemoryInfo();
        object MutationObserver { get; set; }
        bool ShowWaitingIndicator { get; set; }
        /// <summary>
        /// Get-only here, so code holding only this interface can read the flag but not clear it.
        /// </summary>
        bool PasswordNeedsReset { get; }

        void AddTask(BaCopTask t);

        void CancelTasks();

        /// <summary>
        /// Sends data to the connected desktop client as a logged task; msgId names the action.
        /// With returnAck the reply is awaited and returned, otherwise the message goes out and an
        /// empty string comes back at once.
        /// </summary>
        async Task<string?> SendMessage(ISeltavanClientClient client, SeltavanClientHeader header, string data, string msgId, bool returnAck = false, bool isBackground = false)
        {
            // The send is started before returnAck is checked, so the message goes out in both
            // cases; only whether this method waits for the reply differs.
            var reply = BacopHelper.SendMessage(this, client, header, data, msgId, background: isBackground);
            return returnAck ? await reply : string.Empty;
        }

        Task SetShowWaitingIndicator(bool show);

        void RemoveLocalStorageItem(long storageKey);
        ClassManager GetClassManager();
        BasicObjectManager GetObjectManager();
        LanguageData GetLanguageData();
        LookupClassManager GetLookupClassManager();
        DatabaseParameter GetDatabaseParameter();
        /// <summary>The settings the client holds for the user; they tell when the server last answered with them.</summary>
        DatabaseParameter GetPropertySettings();
        /// <summary>The last selection saved for the view in this session, if any.</summary>
        bool TryGetViewSelection(DisplaySettings.ViewDialogViewIdentity view, out ViewSelectionSnapshot selection);
        /// <summary>Keeps the view's selection and saves it on the server (ViewSelection/Save).</summary>
        Task UpsertViewSelectionAsync(SaveViewSelectionRequest selection);
        /// <summary>Forgets the view's selection for this session; the one saved on the server stays.</summary>
        Task RemoveViewSelectionAsync(DisplaySettings.ViewDialogViewIdentity view);
        BaCopMapInstance GetBaCopMapping();
        ISyncLocalStorageService GetLocalStorage();
        /// <summary>
        /// ExecuteCommandAsync and ChangeViewCountAsync each come with and without an explicit
        /// sender argument, while NotifyAsync always takes one.
        /// </summary>
        Task ExecuteCommandAsync(ExecuteScriptArgs args);
        Task NotifyAsync(object sender, string message);
        Task ExecuteCommandAsync(object sender, ExecuteScriptArgs args);
        /// <summary>
        /// These events use AsyncEventHandler delegates, whereas OnDeviceModeChanged further down
        /// is declared as a plain Func&lt;DeviceClass, Task&gt;.
        /// </summary>
        event AsyncEventHandler<string> Notify;
        event AsyncEventHandler<ExecuteScriptArgs> OnExecuteCommand;
        event AsyncEventHandler<ViewControlType> OnChangeViewControlType;
        event AsyncEventHandler<bool> OnClassRightsUpdated;
        Task ChangeViewControlTypeAsync(ViewControlType vct);
        /// <summary>
        /// Cart items are plain strings; GetCartListCount and GetCartItems read the list back, and
        /// CartItemsChanged carries an int.
        /// </summary>
        Task AddItemToCartList(string value);
        /// <summary>
        /// Removes the given item name from the cart list.
        /// </summary>
        Task RemoveItemFromCartList(string value);
        int GetCartListCount();
        List<string> GetCartItems();
        List<MenuObject> GetContextMenu();
        void SetContextMenu(List<MenuObject> contextMenu);
        /// <summary>
        /// Returns the same User type that AdminUserPolicy.IsAdmin and
        /// DeveloperCommandPolicy.CanUse inspect.
        /// </summary>
        User GetUser();
        Guid GetSessionId();
        void SetUploadWindow(object window);
        object GetUploadWindow();
        Task SetMobileModeAsync(DeviceClass deviceClass);
        event Func<DeviceClass, Task> OnDeviceModeChanged;
        DeviceClass DeviceMode { get; set; }
        bool IsMobileDevice { get; set; }
        bool IsButtonsAvailable { get; set; }
        IMouseInfo MouseInfo { get; set; }
        MemoryLogger Logger { get; set; }
        List<MenuObject> MainMenu { get; set; }
        event AsyncEventHandler<int> OnViewCountChange;
        Task ChangeViewCountAsync(int viewCount);
        Task ChangeViewCountAsync(object sender, int viewCount);
        int ViewCount { get; set; }
        object CurrentView { get; set; }
        /// <summary>
        /// Both handlers are stored and returned as object, so callers of GetMessageBoxHandler and
        /// GetMassActionBoxHandler must cast to the concrete type they expect.
        /// </summary>
        void SetMassActionHandler(object msgBox);
        void SetMessageBoxHandler(object msgBox);
        object GetMessageBoxHandler();
        object GetMassActionBoxHandler();
        OptionModel GetOptions();

        /// <summary>
        /// Returns the icon size to use for tree views.
        /// </summary>
        IconSizeEnum GetEffectiveTreeIconSize();
        Task<bool> SaveOptions();
        /// <summary>
        /// Persists the device-local debug-mode and profile-card toggles; the default does nothing.
        /// </summary>
        Task SaveDeviceLocalOptions(bool debugMode, bool showProfileCard)
            => Task.CompletedTask;
        Task LockNotifyCacheAsync(string id);
        Task UnLockNotifyCacheAsync(string id);
        event AsyncEventHandler<int> CartItemsChanged;
        event AsyncEventHandler<MdiFrameOpenViewRequest> OpenViewRequest;
        Task OpenView(MdiFrameOpenViewRequest viewRequest);
        List<MenuObject> CenterMenu { get; set; }
        List<MenuObject> CenterMenuMobile { get; set; }
        Task CallMethod(SeltavanClientHeader header, string message);
        object GetLastSender();
        void SetWaitWindow(IWaitWindow window);
        /// <summary>
        /// The stored-view methods work on ViewCacheEntry, the same type TryGetViewFromCache hands
        /// out; LoadStoredView picks one by string key.
        /// </summary>
        Task ClearStoredViews();
        Task LoadStoredView(string key);
        Task LoadStoredViews();
        Task StoreView(ViewCacheEntry vc);
        Task GetCachedViewObjects(ViewCacheEntry viewCacheEntry);

        #region Members with default implementations

        // The default ignores rememberLogin.
        Task<FormResult> LoginAsync(string email, string password, bool rememberLogin)
            => LoginAsync(email, password);

        // The default declines QR-code login.
        Task<FormResult> LoginWithQrCodeAsync(string code)
            => Task.FromResult(new FormResult { Succeeded = false, ErrorList = new[] { "QR-Code-Anmeldung wird von diesem Client nicht unterstützt." } });

        // The default reports the login-code service as unavailable.
        Task<PasswordResetCodeRequestResult> RequestPasswordResetCodeAsync(string email)
            => Task.FromResult(new PasswordResetCodeRequestResult(PasswordResetCodeRequestStatus.Unavailable));
        /// <summary>
        /// Default fails with one fixed message and ignores email, code and rememberLogin, matching
        /// the Unavailable default of RequestPasswordResetCodeAsync so both steps of code login
        /// decline together.
        /// </summary>
        Task<FormResult> LoginWithPasswordResetAsync(string email, string code, bool rememberLogin)
            => Task.FromResult(new FormResult { Succeeded = false, ErrorList = new[] { "Der Anmeldecode-Dienst ist derzeit nicht verfügbar." } });

        // The default ignores the timeout and logs out without redirect.
        Task LogoutForShutdownAsync(TimeSpan serverTimeout)
            => LogoutAsync(false);

        /// <summary>
        /// Default reload does nothing and completes at once.
        /// </summary>
        Task ReloadDatabaseParameterAsync()
            => Task.CompletedTask;

        /// <summary>
        /// Default drops updateRealtimeClient and calls the one-argument overload with the url
        /// only.
        /// </summary>
        Task UpdateHttpClient(Uri url, bool updateRealtimeClient)
            => UpdateHttpClient(url);
        /// <summary>
        /// The default body is empty, so the token is discarded unless an implementation overrides
        /// it.
        /// </summary>
        void SetTokenId(string token) { }

        // Company options are not supported by default.
        Task<OptionModel> LoadCompanyOptions()
            => Task.FromResult<OptionModel>(null);
        /// <summary>
        /// Default refuses by returning false without reading the values, either key list or the
        /// reset flag.
        /// </summary>
        Task<bool> SaveCompanyOptions(OptionModel values, IReadOnlyList<string> changedKeys, IReadOnlyList<string> replacePersonalKeys, bool reset)
            => Task.FromResult(false);
        /// <summary>
        /// Default returns false and never invokes shouldApply, so a callback passed here has no
        /// effect unless overridden.
        /// </summary>
        Task<bool> ReloadEffectiveOptions(Func<bool> shouldApply = null)
            => Task.FromResult(false);

        #endregion
    }
}
