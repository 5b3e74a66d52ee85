/*
 * Serves as the client's authentication state provider and also holds client-wide shared state:
 * menus, cart items, the view cache, message and mass-action boxes, drag-and-drop targets, device
 * mode and view count. Explicit sign-in goes from LoginAsync into LoginCoreAsync. That method
 * applies the remember-login policy to local storage and checks the app version. It then either
 * reuses a cached token, when the stored user and password match the typed ones, or posts the
 * credentials to AuthenticateJwt. Each accepted login increments _authenticationGeneration, binds
 * it to the login attempt, initializes the Seltavan client and notifies listeners of the new
 * authentication state. Async work such as SaveOptions captures that generation before awaiting
 * and re-checks it afterwards, so a newer login makes older work stop without persisting anything.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Configuration;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Grid;
using PririDex.Common.Http;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Delegates;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
        /// <summary>
        /// Returned as the only error when an explicit login throws an exception that
        /// HttpFailureClassifier classifies as a transport failure.
        /// </summary>
        private const string ServerUnavailableMessage = "Server nicht erreichbar. Bitte prüfen Sie die Verbindung und versuchen Sie es erneut.";
        /// <summary>
        /// Returned unchanged, prefix included, when CheckCurrentVersionAsync reports that the
        /// running app version is not current; the check runs before any credentials are sent.
        /// </summary>
        private const string OutdatedAppVersionMessage = "MSG:Sie arbeiten nicht mit der aktuellen APP Version. Wenden Sie sich bitte an den Support oder beziehen Sie die aktuelle Version aus dem APP Store.";
        /// <summary>
        /// Returned when InitializeSeltavanClientAsync answers false after the token was already
        /// accepted, i.e. the login lost ownership to a newer generation.
        /// </summary>
        private const string LoginSupersededMessage = "Anmeldung wurde durch einen neueren Vorgang abgebrochen.";
        /// <summary>
        /// Client from the "Auth" named registration; it sends the register call and the version
        /// check, and its BaseAddress is the prefix of the AuthenticateJwt URL.
        /// </summary>
        private HttpClient _httpClient;
        private readonly NavigationManager _navigationManager;
        /// <summary>
        /// Current JWT, replaced on every accepted login and passed to SaveOptionsAsync and
        /// InitializeSeltavanClientAsync.
        /// </summary>
        private string _token = string.Empty;

        private readonly SemaphoreSlim _startupStorageGate = new(1, 1);
        /// <summary>
        /// Incremented with Interlocked once per accepted login; callers capture it before awaiting
        /// and compare it afterwards through IsAuthenticationCurrent to detect that a newer login
        /// took over.
        /// </summary>
        private long _authenticationGeneration;
        /// <summary>
        /// Accessed with Volatile; both successful login paths write 0 here after the Seltavan
        /// client is initialized.
        /// </summary>
        private int _authenticationRestoreBlocked;
        private int _rememberLoginModeRefreshStarted;
        private readonly SemaphoreSlim _seltavanClientGate = new(1, 1);
        private readonly object _classRightsRefreshSync = new();
        private long _classRightsRefreshGeneration = -1;
        private Task? _classRightsRefreshTask;
        /// <summary>
        /// Filled once by SetContextMenu and returned by reference from GetContextMenu, so callers
        /// share the same list instance.
        /// </summary>
        private readonly List<MenuObject> _contextMenu = new();
        /// <summary>
        /// Client from the "NonAuth" registration; the credential post to AuthenticateJwt goes
        /// through it rather than the Auth client.
        /// </summary>
        private HttpClient _httpBasicClient;
        private HttpClient _httpIconClient;
        private ISyncLocalStorageService _localStorage;
        private readonly ISeltavanClientClient _seltavanClient;
        /// <summary>
        /// Created once per provider instance.
        /// </summary>
        private Guid _sessionId = Guid.NewGuid();
        /// <summary>
        /// Query parameters parsed from the start URL in the constructor; stays an empty dictionary
        /// when parsing throws.
        /// </summary>
        private Dictionary<string, string> _queryData = new();
        /// <summary>
        /// Cart entries; GetCartItems hands out this list itself, not a copy.
        /// </summary>
        private List<string> _objectCartList = new();
        private ClassManager? _classManager;
        private LookupClassManager? _lookupClassManager;
        private DatabaseParameter? _databaseParameter;
        private BaCopMapInstance? _baCopMappingInstance;
        private SharedComponents.Controls.UploadWindow? _uploadWindow;
        private User? _currentUser;
        private string? _currentUserEmail;
        private SharedComponents.Controls.SmMessageBox? _messageBox;
        private SharedComponents.Controls.SmMassActionBox? _massActionBox;
        private OptionModel? _options;
        private IconSizeEnum? _lastEffectiveTreeIconSize;
        private bool _treeIconSizeUsesSharedFallback;
        private SharedComponents.Loading.SplashScreenHandler _splash;
        /// <summary>
        /// The initial true is replaced in the constructor by the connection status value.
        /// </summary>
        private bool? _isOnline = true;
        private MemoryLogger _logger;
        private IHttpClientFactory _httpClientFactory;
        private BasicObjectManager _bom;
        private WeakReference _lastSender;
        private IWaitWindow? _waitWindow;
        private bool _showWaitingIndicator;
        private IImageCacheService _imgCacheService;
        private IConnectionStatus _connectionStatus;
        private LanguageData? _languageData;
        private IMemoryInfo _memoryInfo;
        /// <summary>
        /// Each registration gets a fresh random Guid key; the weak reference lets a target be
        /// collected without unregistering, but its dead entry stays in the dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, WeakReference<IDragDropTarget>> _dragDropTargets = new();
        /// <summary>
        /// Public field rather than property, so any holder of the provider can read or set it
        /// directly.
        /// </summary>
        public bool _loggedOut;
        private readonly ViewCacheService _viewCacheService;

        /// <summary>
        /// When true, LoginCoreAsync reports success right after applying the storage policy,
        /// without contacting the server.
        /// </summary>
        private bool _authenticated;
        private string _lastValidatedToken;
        private int _useSVGIcons = -1;
        private const string PasswordResetUnavailableMessage = "Der Anmeldecode-Dienst ist derzeit nicht verfügbar.";
        private const string PasswordResetInvalidCodeMessage = "Ungültiger oder abgelaufener Anmeldecode.";
        private bool _isChangingViewControlType = false;

        /// <summary>
        /// A ClaimsIdentity created without an authentication type reports IsAuthenticated as
        /// false, so this principal represents a signed-out user.
        /// </summary>
        private readonly ClaimsPrincipal Unauthenticated =
            new ClaimsPrincipal(new ClaimsIdentity());
        
        public bool IsButtonsAvailable { get; set; } = true;

        /// <summary>
        /// camelCase naming for JSON; LoginCoreAsync builds its own options instance for the
        /// credential payload.
        /// </summary>
        private JsonSerializerOptions jsonSerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private readonly List<BaCopTask> _tasks = new();

        /// <summary>
        /// Creates the three named HTTP clients, copies the injected services and snapshots the
        /// online state; the registration of this instance as callback target depends on the
        /// secondary web view scope.
        /// </summary>
        public CookieAuthenticationStateProvider(
            IHttpClientFactory httpClientFactory, 
            ISyncLocalStorageService localStorage, 
            NavigationManager navigationManager, 
            ISeltavanClientClient seltavanClient, 
            SharedComponents.Loading.SplashScreenHandler splash, 
            MemoryLogger logger, 
            BasicObjectManager bom, 
            IImageCacheService imgCacheService, 
            IConnectionStatus connectionStatus, 
            IMemoryInfo memoryInfo)
        {
            _memoryInfo = memoryInfo;
            _viewCacheService = new ViewCacheService();
            _httpClientFactory = httpClientFactory;
            // Three separate named clients are created once here and kept for the lifetime of the
            // provider.
            _httpClient = httpClientFactory.CreateClient("Auth");
            _httpBasicClient = httpClientFactory.CreateClient("NonAuth");
            _httpIconClient = httpClientFactory.CreateClient("Icons");
            _localStorage = localStorage;
            _navigationManager = navigationManager;
            _seltavanClient = seltavanClient;
            _splash = splash;
            _logger = logger;
            _bom = bom;
            _imgCacheService = imgCacheService;
            _connectionStatus = connectionStatus;
            // Only a snapshot of the connection state at construction time.
            _isOnline = _connectionStatus.IsOnline;
            // A child-window provider performs its own authenticated startup. Leave the
            // parent bootstrap principal and client state untouched so parent SPA transport
            // cannot emit user logout closure.
            if (!Common.Models.Identity.SecondaryWebViewScope.IsActive)
            {
                // Only the main window's provider becomes the state provider of the object manager
                // and the account manager of the Seltavan client.
                _bom.StateProvider = this;
                _seltavanClient.SetAccountManagement(this);
            }

            try
            {
                // The relative navigation URI is made absolute before extraction; any exception is
                // swallowed, which leaves _queryData empty rather than null.
                var uri = _navigationManager.ToAbsoluteUri(_navigationManager.Uri);
                _queryData = SharedComponents.HelpFunctions.Navigator.ExtractQueryData(uri);
            }
            catch
            {
            }   
        }

        public bool? IsMandantRequired { get; set; }

        /// <summary>
        /// Returns the live dictionary, so callers' changes are visible to every other caller.
        /// </summary>
        public Dictionary<string, string> GetQueryData()
        {
            return _queryData;
        }

        /// <summary>
        /// OnDeviceModeChanged fires only on an actual change; the handler's returned task is not
        /// awaited here, so the method completes without waiting for subscribers.
        /// </summary>
        public async Task SetMobileModeAsync(DeviceClass deviceClass)
        {
            if (DeviceMode != deviceClass)
            {
                DeviceMode = deviceClass;
                OnDeviceModeChanged?.Invoke(deviceClass);
            }
            await Task.CompletedTask;
        }

        public void SetContextMenu(List<MenuObject> contextMenu)
        {
            // First non-empty call wins and later calls are ignored; an empty list leaves the menu
            // empty, so a following call can still fill it.
            if (_contextMenu.Count == 0) _contextMenu.AddRange(contextMenu);
        }

        public OptionModel? GetOptions()
        {
            return _options;
        }

        /// <summary>
        /// Returns false when there are no options, when the remote save fails, or when a newer
        /// login took over during any await; true only after both local writes ran.
        /// </summary>
        public async Task<bool> SaveOptions()
        {
            if (_options == null)
            {
                return false;
            }

            // The remote write is owned by this login generation. Restore options only
            // after that write succeeds, then re-check the generation before persisting
            // the loaded options and device-local UI settings.
            var authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
            // The captured generation goes to SaveOptionsAsync so the remote write also knows
            // which login owns it.
            if (!await SaveOptionsAsync(_token, authenticationGeneration))
            {
                return false;
            }

            // _options is checked again because it may have been cleared while the remote save was
            // awaited.
            if (_options == null || !IsAuthenticationCurrent(authenticationGeneration))
            {
                return false;
            }

            // Both flags are read before the storage await, so the device-local values match the
            // options snapshot that is stored.
            var debugMode = _options.DebugMode;
            var showProfileCard = _options.ShowProfileCard;

            // Stores the copy returned by OptionsRequestScope.CreateStorageCopy instead of the
            // live options object.
            await _localStorage.SetItemAsync("Options", OptionsRequestScope.CreateStorageCopy(_options));
            if (!IsAuthenticationCurrent(authenticationGeneration))
            {
                return false;
            }

            await SaveDeviceLocalOptions(debugMode, showProfileCard);
            return true;
        }

        /// <summary>
        /// Stores each flag as the string "1" or "0" under its own key, separate from the "Options"
        /// entry.
        /// </summary>
        public async Task SaveDeviceLocalOptions(bool debugMode, bool showProfileCard)
        {
            await _localStorage.SetItemAsync("DebugMode", debugMode ? "1" : "0");
            await _localStorage.SetItemAsync("ShowProfileCard", showProfileCard ? "1" : "0");
        }

        /// <summary>
        /// Sends "SetNotifyCache" with the id to this client's own ClientId; does nothing when no
        /// Seltavan client is available.
        /// </summary>
        public async Task LockNotifyCacheAsync(string id)
        {
            var seltavanClient = await _seltavanClient.GetSeltavanClient();
            if (seltavanClient == null)
            {
                return;
            }

            SeltavanClientHeader header = new()
            {
                Recipient = seltavanClient.ClientId,
                Method = "SetNotifyCache"
            };
            await _seltavanClient.CallMethodAsync(header, id);
        }

        /// <summary>
        /// Overwrites any recipient already in the header with this client's own ClientId and sends
        /// with a 5 second timeout; no call is made when no Seltavan client exists.
        /// </summary>
        public async Task CallMethod(SeltavanClientHeader header, string message)
        {
            var seltavanClient = await _seltavanClient.GetSeltavanClient();
            if (seltavanClient == null)
            {
                return;
            }

            header.Recipient = seltavanClient.ClientId;
            await _seltavanClient.CallMethodAsync(header, message, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Counterpart of LockNotifyCacheAsync, sending "ReleaseNotifyCache" with the same id to
        /// the client's own ClientId.
        /// </summary>
        public async Task UnLockNotifyCacheAsync(string id)
        {
            var seltavanClient = await _seltavanClient.GetSeltavanClient();
            if (seltavanClient == null)
            {
                return;
            }

            SeltavanClientHeader header = new()
            {
                Recipient = seltavanClient.ClientId,
                Method = "ReleaseNotifyCache"
            };
            await _seltavanClient.CallMethodAsync(header, id);
        }

        public event AsyncEventHandler<int>? CartItemsChanged;

        public event AsyncEventHandler<bool>? OnClassRightsUpdated;

        public event AsyncEventHandler<MdiFrameOpenViewRequest?>? OpenViewRequest;

        /// <summary>
        /// The request is awaited only when a subscriber exists; without one the call completes and
        /// the request is dropped.
        /// </summary>
        public async Task OpenView(MdiFrameOpenViewRequest viewRequest)
        {
            if (OpenViewRequest != null)
            {
                await OpenViewRequest(this, viewRequest);
            }
        }

        public List<MenuObject>? CenterMenu { get; set; }

        public List<MenuObject>? CenterMenuMobile { get; set; }

        public List<MenuObject>? MainMenu { get; set; }

        /// <summary>
        /// Returns the internal cart list itself, not a copy.
        /// </summary>
        public List<string> GetCartItems()
        {
            return _objectCartList;
        }

        public List<MenuObject> GetContextMenu()
        {
            return _contextMenu;
        }

        /// <summary>
        /// The "as" cast stores null for any object that is not an UploadWindow, replacing a
        /// previously set window.
        /// </summary>
        public void SetUploadWindow(object window)
        {
            _uploadWindow = window as SharedComponents.Controls.UploadWindow;
        }

        public object GetUploadWindow()
        {
            return _uploadWindow;
        }

        // Event to notify subscribers of device mode changes
        public event Func<DeviceClass, Task>? OnDeviceModeChanged;

        // Property to store current device mode
        public DeviceClass DeviceMode { get; set; }
        public bool IsMobileDevice { get; set; }

        public IMouseInfo? MouseInfo { get; set; }

        public MemoryLogger Logger
        {
            get => _logger; set
            {
                _logger = value;
            }
        }

        public event AsyncEventHandler<int>? OnViewCountChange;

        public Task ChangeViewCountAsync(int viewCount)
        {
            return ChangeViewCountAsync(null, viewCount);
        }

        /// <summary>
        /// A negative count leaves ViewCount unchanged but still raises the event; e.g. -1 notifies
        /// subscribers without storing anything, while 3 stores 3 and then notifies.
        /// </summary>
        public async Task ChangeViewCountAsync(object? sender, int viewCount)
        {
            if (viewCount > -1) ViewCount = viewCount;
            if (OnViewCountChange != null)
            {
                await OnViewCountChange(sender, viewCount);
            }
        }

        public int ViewCount { get; set; }

        public object? CurrentView { get; set; }

        /// <summary>
        /// As with the message box setter, an object of another type is stored as null.
        /// </summary>
        public void SetMassActionHandler(object msgBox)
        {
            _massActionBox = msgBox as SharedComponents.Controls.SmMassActionBox;
        }

        public void SetMessageBoxHandler(object msgBox)
        {
            _messageBox = msgBox as SharedComponents.Controls.SmMessageBox;
        }

        public object? GetMessageBoxHandler()
        {
            return _messageBox;
        }

        public object? GetMassActionBoxHandler()
        {
            return _massActionBox;
        }

        /// <summary>
        /// Posts email and password to the relative "register" path of the Auth client; any failure
        /// that cannot be read as a problem-details body ends in the default error text.
        /// </summary>
        public async Task<FormResult> RegisterAsync(string email, string password)
        {
            string[] defaultDetail = ["An unknown error prevented registration from succeeding."];

            try
            {
                // Assumes there is an API endpoint to register a new user
                var result = await _httpClient.PostAsJsonAsync(
                    "register", new
                    {
                        email,
                        password
                    });

                if (result.IsSuccessStatusCode)
                {
                    return new FormResult { Succeeded = true };
                }

                // The body should be a BasicProblemDetails object
                var details = JsonDocument.Parse(
                    await result.Content.ReadAsStringAsync());
                
                var errors = new List<string>();
                // GetProperty throws when the body has no "errors" member; the empty catch below
                // turns that into the default result.
                var errorsElement = details.RootElement.GetProperty("errors");
                // Each member of "errors" may hold a single string or an array of strings; empty
                // strings in arrays are dropped, and other value kinds are skipped.
                foreach (var prop in errorsElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        errors.Add(prop.Value.GetString());
                    }
                    else if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        errors.AddRange(prop.Value.EnumerateArray()
                            .Select(e => e.GetString() ?? string.Empty)
                            .Where(e => !string.IsNullOrEmpty(e)));
                    }
                }

                return new FormResult
                {
                    Succeeded = false,
                    ErrorList = details == null
                        ? defaultDetail
                        : errors.ToArray()
                };
            }
            catch { }

            return new FormResult
            {
                Succeeded = false,
                ErrorList = defaultDetail
            };
        }

        /// <summary>
        /// Thin pass-through; storage and lookup of cached views belong to ViewCacheService.
        /// </summary>
        public async Task AddViewToCache(string viewName, DtsInfo dtsInfo, LoadGridViewSettingsResponse viewSettingsResponse, object dataResult)
        {
            await _viewCacheService.SetViewToCache(viewName, dtsInfo, viewSettingsResponse, dataResult);
        }

        public ICollection<string> GetCachedViewNames()
        {
            return _viewCacheService.GetViewNames();
        }

        public bool TryGetViewFromCache(string viewName, out ViewCacheEntry entry)
        {
            return _viewCacheService.TryGetViewFromCache(viewName, out entry);
        }

        public IImageCacheService GetImageCacheService()
        {
            return _imgCacheService;
        }

        public void SetImageCacheService(IImageCacheService service)
        {
            _imgCacheService = service;
        }

        #region Drag & Drop Target Management

        /// <summary>
        /// Registers a target that wants to receive drag/drop events from the grid.
        /// Uses a WeakReference internally so the target may be garbage-collected
        /// without explicitly unregistering.
        /// </summary>
        public void AddDragDropTarget(IDragDropTarget target)
        {
            // Avoid duplicates
            foreach (var kvp in _dragDropTargets)
            {
                // Duplicate check uses reference equality against live targets only, scanning
                // every entry; a collected entry never matches.
                if (kvp.Value.TryGetTarget(out var existing) && target == existing)
                    return;
            }

            // A fresh Guid makes TryAdd always succeed, so uniqueness rests only on the scan
            // above.
            _dragDropTargets.TryAdd(Guid.NewGuid(), new WeakReference<IDragDropTarget>(target));
        }

        /// <summary>
        /// Removes a drag/drop target from the collection of weak references.
        /// </summary>
        public void RemoveDragDropTarget(IDragDropTarget target)
        {
            // First find the key, then remove by key (never modify while enumerating)
            Guid? keyToRemove = null;
            // Only the first live entry that refers to the target is found; entries whose target
            // was collected are neither matched nor removed.
            foreach (var kvp in _dragDropTargets)
            {
                if (kvp.Value.TryGetTarget(out var existing) && target == existing)
                {
                    keyToRemove = kvp.Key;
                    break;
                }
            }

            // Removal by key happens after enumeration ends; if the target was never registered,
            // nothing changes.
            if (keyToRemove.HasValue)
                _dragDropTargets.TryRemove(keyToRemove.Value, out _);
        }

        /// <summary>
        /// Dispatches a drop event to the first live registered target whose id matches
        /// the sender. Targets that have been garbage-collected are skipped automatically.
        /// </summary>
        public async Task OnDragDropTarget(DragDropArgs args, SeltavanItem seltavanItem)
        {
            // We don't iterate the weak references directly because we need TryGetTarget()
            // to obtain a strong reference for actual invocation (preventing GC during use).
            foreach (var kvp in _dragDropTargets)
            {
                // Collected targets are skipped here but left in the dictionary; matching is on
                // TargetId equal to args.Sender, and ConcurrentDictionary enumeration order is not
                // registration order.
                if (!kvp.Value.TryGetTarget(out var target)) continue;

                // The target is alive — call OnItemDropped with its stored parameters
                if (target.TargetId != args.Sender) continue;
                // Both the success path and the catch return, so at most one matching target
                // receives the drop, even if it throws.
                try
                {
                    await target.OnItemDropped(args, seltavanItem);
                    return;
                }
                catch
                {
                    // Swallow exceptions from the target to avoid breaking the drop pipeline
                    return;
                }
            }
        }

        #endregion

        /// <summary>
        /// Convenience overload that always remembers the login.
        /// </summary>
        public Task<FormResult> LoginAsync(string email, string password)
        {
            return LoginAsync(email, password, true);
        }

        /// <summary>
        /// Captures the current login telemetry attempt before any await, so the result is reported
        /// to that attempt even if another login starts meanwhile.
        /// </summary>
        public async Task<FormResult> LoginAsync(string email, string password, bool rememberLogin)
        {
            var attempt = SharedComponents.Loading.LoginTelemetry.Current;
            var localAttempt = attempt;
            // Explicit sign-in is attempt owned. The committed authentication
            // generation is bound later, when the login result is accepted.
            var result = await LoginCoreAsync(attempt, email, password, rememberLogin);
            return ReportLoginResult(localAttempt, result);
        }

        /// <summary>
        /// Storage policy is applied first, then the version is checked, then the cached token path
        /// is tried, and the server login runs only if the cached path did not finish.
        /// </summary>
        private async Task<FormResult> LoginCoreAsync(SharedComponents.Loading.LoginAttempt? owner, string email, string password, bool rememberLogin)
        {
            try
            {
                // The policy decides which storage keys are written or cleared and whether cached
                // token and password may be reused.
                var persistencePolicy = LoginPersistencePolicy.From(rememberLogin);
                // These writes run before the _authenticated check, so even an already
                // authenticated call applies the new remember-login choice to storage.
                await _localStorage.SetItemAsync("RememberLogin", persistencePolicy.RememberLoginValue);
                if (persistencePolicy.ClearToken) await _localStorage.RemoveItem("JwtToken");
                if (persistencePolicy.ClearPassword) await _localStorage.RemoveItem("lastPassword");
                if (persistencePolicy.ClearLoggedOutTombstone) await _localStorage.RemoveItem("JwtTokenLoggedOut");
                if (_authenticated)
                {
                    return new FormResult() { Succeeded = true };
                }

                // The payload carries the typed credentials, the fixed mandant value "a" and the
                // impersonation claim from ConfigurationHelper.
                var auth = new Authentication() { Username = email, Password = password, Mandant = "a", UserClaim= ConfigurationHelper.ImpersonateUser };
                // Runs on every login that is not already authenticated, before any credential is
                // sent.
                if (!await SharedComponents.HelpFunctions.HelpFunctions.CheckCurrentVersionAsync(_httpClient))
                {
                    return new FormResult { Succeeded = false, ErrorList = [OutdatedAppVersionMessage] };
                }

                // Configure the JSON options for serialization
                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,  // Use camelCase JSON property names
                    WriteIndented = true                                // Write indented JSON for readability
                };

                // Serialize the object using the specified options
                string jsonString = JsonSerializer.Serialize(auth, options);
                // The request URL below is formed by plain concatenation, so BaseAddress must end
                // with a slash; e.g. a base ending in "/api/" yields ".../api/AuthenticateJwt".
                var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                // Use HttpClient to send a POST request to obtain the session ID
                var requestUrl = $"{_httpClient.BaseAddress}AuthenticateJwt";
                // Token and password are read only when the policy allows reuse; lastUser is read
                // in every case.
                var lastToken = persistencePolicy.CanReuseCachedCredentials
                    ? await _localStorage.GetItemAsync<string>("JwtToken")
                    : null;
                var lastUser = await _localStorage.GetItemAsync<string>("lastUser");
                var lastPassword = persistencePolicy.CanReuseCachedCredentials
                    ? await _localStorage.GetItemAsync<string>("lastPassword")
                    : null;
                // All three cached values must be non-empty and the user and password must equal
                // the typed ones exactly, so a different user or password always goes to the
                // server.
                if (persistencePolicy.CanReuseCachedCredentials
                    && !string.IsNullOrEmpty(lastToken)
                    && !string.IsNullOrEmpty(lastUser)
                    && !string.IsNullOrEmpty(lastPassword)
                    && lastUser == email
                    && lastPassword == password)
                {
                    // Cached websites must validate their own URL and freshness. A server
                    // error leaves the cache in place, but it must not be treated as proof
                    // that this website is currently licensed or authenticated.
                    var cachedTokenValidation = await ValidateCachedTokenAsync(lastToken, owner);
                    // A license refusal deletes the cached token and returns the validation body
                    // as the single error.
                    if (cachedTokenValidation.Kind == TokenValidation.LicenseRefused)
                    {
                        await _localStorage.RemoveItem("JwtToken");
                        return new FormResult { Succeeded = false, ErrorList = [cachedTokenValidation.Body] };
                    }

                    // Every outcome except Rejected accepts the cached token; Rejected falls
                    // through to a fresh server login with the typed credentials.
                    if (cachedTokenValidation.Kind != TokenValidation.Rejected)
                    {
                        _token = lastToken;
                        // The generation is created only once the cached token is accepted, then
                        // bound to the attempt.
                        var authenticationGeneration = Interlocked.Increment(ref _authenticationGeneration);
                        owner?.BindGeneration(authenticationGeneration);
                        await _localStorage.RemoveItem("JwtTokenLoggedOut");
                        // A false result means a newer generation took ownership, so this login
                        // reports itself as superseded.
                        if (!await InitializeSeltavanClientAsync(_token, authenticationGeneration, false))
                        {
                            return new FormResult { Succeeded = false, ErrorList = [LoginSupersededMessage] };
                        }

                        Volatile.Write(ref _authenticationRestoreBlocked, 0);
                        // The state is computed first so that IsMandantRequired is set only for an
                        // authenticated principal whose current user has MandantLogin.
                        var cachedAuthenticationState = await GetAuthenticationStateAsync();
                        if (cachedAuthenticationState.User.Identity?.IsAuthenticated == true
                            && _currentUser?.MandantLogin == true)
                        {
                            IsMandantRequired = true;
                        }

                        // Listeners get a new state task after the mandant flag is set and before
                        // pending refusals and startup failures are cleared.
                        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
                        PendingLicenseRefusal = null;
                        ClearPendingStartupConnectionFailure();
                        return new FormResult { Succeeded = true };
                    }
                }

                // The phase is disposed right after the post, so it measures only the request and
                // not the response handling.
                using (var authenticatePhase = owner?.Phase("login.authenticate"))
                {
                    var response = await _httpBasicClient.PostAsync(requestUrl, content);
                    authenticatePhase?.Dispose();
                    // A non-success status returns the raw response body as the error text rather
                    // than the generic credentials message.
                    if (response.IsSuccessStatusCode)
                    {
                        // Read the session ID from the response content
                        var resultToken = await response.Content.ReadFromJsonAsync<AuthenticationToken>();
                        // A success response without a token, or with an empty one, fails with
                        // "Invalid token." and no generation is created.
                        if (resultToken != null && !string.IsNullOrEmpty(resultToken.Token))
                        {
                            _token = resultToken.Token;
                            // Generation creation is an ownership decision and therefore
                            // lives with this result, not in the application entry point.
                            var authenticationGeneration = Interlocked.Increment(ref _authenticationGeneration);
                            owner?.BindGeneration(authenticationGeneration);
                            // With persistence, stale token and logout markers are removed and
                            // user or password are kept as the policy allows; without it, only the
                            // clearing steps the policy asks for run.
                            if (persistencePolicy.PersistToken)
                            {
                                await _localStorage.SetItemAsync("JwtToken", "X");
                                await _localStorage.RemoveItem("JwtToken");
                                await _localStorage.RemoveItem("JwtTokenLoggedOut");
                                if (persistencePolicy.RetainLastUser)
                                {
                                    await _localStorage.SetItemAsync("lastUser", email);
                                }

                                if (persistencePolicy.PersistPassword)
                                {
                                    await _localStorage.SetItemAsync("lastPassword", password);
                                }
                            }
                            else
                            {
                                if (persistencePolicy.ClearToken)
                                {
                                    await _localStorage.RemoveItem("JwtToken");
                                }

                                if (persistencePolicy.ClearPassword)
                                {
                                    await _localStorage.RemoveItem("lastPassword");
                                }

                                if (persistencePolicy.ClearLoggedOutTombstone)
                                {
                                    await _localStorage.RemoveItem("JwtTokenLoggedOut");
                                }

                                if (persistencePolicy.RetainLastUser)
                                {
                                    await _localStorage.SetItemAsync("lastUser", email);
                                }
                                
                            }

                            // Only set to true here; nothing in this path resets it to false.
                            if (resultToken.ResetPassword == true)
                            {
                                // password needs reset
                                PasswordNeedsReset = true;
                            }

                            // The new token is stored only after the earlier cleanup, so it is the
                            // last "JwtToken" value written in this path.
                            if (persistencePolicy.PersistToken && _localStorage != null)
                            {
                                await _localStorage.SetItemAsync("JwtToken", resultToken.Token);
                            }

                            // Same ownership check as the cached path, but called with true
                            // instead of false.
                            if (!await InitializeSeltavanClientAsync(_token, authenticationGeneration, true))
                            {
                                return new FormResult { Succeeded = false, ErrorList = [LoginSupersededMessage] };
                            }

                            Volatile.Write(ref _authenticationRestoreBlocked, 0);
                            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
                            PendingLicenseRefusal = null;
                            ClearPendingStartupConnectionFailure();
                            return new FormResult { Succeeded = true };
                        }
                        else
                        {
                            return new FormResult { Succeeded = false, ErrorList = ["Invalid token."] };
                        }
                    }
                    else
                    {
                        var error = await response.Content.ReadAsStringAsync(CancellationToken.None);
                        return new FormResult { Succeeded = false, ErrorList = [error] };
                    }
                }
            }
            catch (Exception exc)
            {
                // Only a transport failure may revert to cached credentials. A 401
                // response already proves that the server rejected the credentials.
                if (HttpFailureClassifier.Classify(exc) == HttpFailureKind.Transport)
                {
                    // Only transport failures are logged and mapped to the server message; every
                    // other exception falls through to the generic credentials error below.
                    Common.Logging.Log4NetLogger.Warn(
                        typeof(CookieAuthenticationStateProvider),
                        "[Login] Transport failure during explicit login: " + exc);
                    return new FormResult { Succeeded = false, ErrorList = [ServerUnavailableMessage] };
                }
            }

            // Reached only after an exception that is not a transport failure.
            return new FormResult { Succeeded = false, ErrorList = ["Invalid email and/or password."] };
        }

        /// <summary>
        /// Same telemetry wrapping as LoginAsync: the attempt is captured before the QR code login
        /// and receives its result afterwards.
        /// </summary>
        public async Task<FormResult> LoginWithQrCodeAsync(string code)
        {
            var attempt = SharedComponents.Loading.LoginTelemetry.Current;
            var localAttempt = attempt;
            var result = await LoginWithQrCodeCoreAsync(attempt, code);
            return ReportLoginResult(localAttempt, result);
        }
    }
}
