/*
 * Keeps one process-wide instance that builds, caches and publishes the shared class model,
 * profile cards, menus, language data and lookup tables, read from the database and from a local
 * resource store. The static Initialize creates the instance and starts a background warm-up. That
 * warm-up first runs the private Initialize, which calls UpdateData. UpdateData asks the
 * link-metadata coordinator to refresh; the coordinator was given BuildCandidate, which returns a
 * model plus a commit action that swaps the new managers into the instance fields. After that,
 * standby client sessions, icon files and profile card SQLs start in parallel, and Dispose stops
 * the standby loop through a cancellation source shared under a lock with each process launch.
 */
using LookupItem = PririDex.Common.Objects.Seltavan.LookupItem;
using PririDex.Common.Constants;
using PririDex.Common.Helpers;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Xml;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Language;
using PririDex.Common.Requests;
using PririDex.Common.Objects;
using PririDex.Common.Services.ViewCache;
using PririDex.Server.WebApi.Objects;
using PririDex.Server.WebApi.Communication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PririDex.Common.Models;

namespace PririDex.Server.WebApi.Services
{
    /// <summary>
    /// Application-wide resource owner. It assembles the immutable class model
    /// (classes, columns, links, icons and lookup tables), profile cards, menus,
    /// language data and manager versions at startup so that these
    /// <c>SeltavanModel</c> artifacts are computed once, cached and reused by all
    /// clients instead of being recreated for each user or request.
    /// </summary>
    public class StaticSeltavanResourcesService : IDisposable
    {
        /// <summary>
        ///     Singleton instance used for accessing static data.
        /// </summary>
        private static StaticSeltavanResourcesService _instance;

        /// <summary>
        /// Lock object for the static Initialize, so that checking for an instance and creating it
        /// happen as one step even when several callers arrive together.
        /// </summary>
        private static readonly object padlock = new object();

        /// <summary>
        ///     Set if disposed called.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Timeout for proactive cancellation of startup initialization, independent of the startup warm-up cancellation.
        /// </summary>
        private const int StartupShutdownWaitMilliseconds = 30_000;

        /// <summary>
        /// Reference to the asynchronous initialization task.
        /// </summary>
        private Task _initializationTask;

        /// <summary>
        /// Cancelled only by Dispose. StartupEmptySessions watches its token to leave its loop and
        /// to cut its delays short, and TryStartEmptySession checks it before every launch.
        /// </summary>
        private readonly CancellationTokenSource _startupCancellation = new CancellationTokenSource();
        /// <summary>
        /// Dispose cancels while holding this lock, and TryStartEmptySession checks and launches
        /// while holding it. A launch already under way therefore finishes recording its process
        /// before cancellation, and no launch can begin after it.
        /// </summary>
        private readonly object _startupLaunchGate = new object();

        /// <summary>
        /// Indicates that static data has been initialized.
        /// </summary>
        private bool _inialized;

        /// <summary>
        /// Indicates that static data has been initialized.
        /// </summary>
        private bool _isInialized;

        /// <summary>
        /// Indicates update of static data within progress.
        /// </summary>
        private bool _isUpdating;

        /// <summary>
        /// Resource key of the user's profile card name list.
        /// </summary>
        private const string ProfileCardNamesKey = "ProfileCardNamesList";
        /// <summary>
        /// Read once in the constructor and left empty when the key is missing. Every database
        /// read, the sort-column loader and the view-drop callback use this value.
        /// </summary>
        private string _connectionString = string.Empty;
        /// <summary>
        /// Directory of the local resource store. The constructor throws unless it names an
        /// existing directory, so every ResourceRepository built later can rely on it.
        /// </summary>
        private string _resourceDbPath = string.Empty;
        /// <summary>
        /// Replaced as a whole by the commit action returned from BuildCandidate, not changed in
        /// place, so readers hold either the old manager or the new one.
        /// </summary>
        private PcManager _pcManager = new PcManager();
        private ClassManager _clsManager = new ClassManager();
        /// <summary>
        /// Created lazily by GetNumericTextSortColumnsAsync. A commit sets it back to null, and a
        /// failed load clears it, so the next call starts a fresh load.
        /// </summary>
        private Lazy<Task<IReadOnlyDictionary<string, bool>>> _numericTextSortColumns;
        /// <summary>
        /// Null until a candidate with lookup data has been committed. The LookupClasses property
        /// hides that null behind an empty dictionary.
        /// </summary>
        private LookupClassManager _lkpClassMngr;
        private LanguageData _languageData = new LanguageData();
        private MenuManager _menuManager = new MenuManager();
        /// <summary>
        /// Per-user menu cache, exposed directly through UserMenu. The shown code only hands it out
        /// and never fills it.
        /// </summary>
        private readonly Dictionary<string, List<MenuObject>> _userMenuCache = new Dictionary<string, List<MenuObject>>();
        private readonly Dictionary<string, List<MainMenuItem>> _userMainMenuCache = new Dictionary<string, List<MainMenuItem>>();
        /// <summary>
        /// Profile card SQL cache keyed first by an integer and then by a string. The commit clears
        /// it, together with the two caches below, whenever the class model or the profile cards
        /// are rebuilt.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, string>> _pcObjectDataSql = new ConcurrentDictionary<int, ConcurrentDictionary<string, string>>();
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, string>> _pcObjectDataRtcSql = new ConcurrentDictionary<int, ConcurrentDictionary<string, string>>();
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, string[]>> _pcObjectDataRtcColumns = new ConcurrentDictionary<int, ConcurrentDictionary<string, string[]>>();
        /// <summary>
        /// Shared view cache. Initialize registers DeleteView on it as the removal callback once
        /// the first update has succeeded.
        /// </summary>
        private readonly Cache _viewCache = new Cache();
        private ConfigurationManager _config;
        private readonly ILogger<StaticSeltavanResourcesService> _logger;
        /// <summary>
        /// Set once in the constructor. Every refresh, capture and per-scope link fetch goes
        /// through this coordinator, which holds BuildCandidate as its model builder.
        /// </summary>
        private readonly LinkMetadataCoordinator _linkMetadataCoordinator;
        /// <summary>
        /// Gives other types in the same assembly this service's logger for link-metadata logging.
        /// </summary>
        internal ILogger LinkMetadataLogger => _logger;
        /// <summary>
        /// Initialize static instance of the singleton.
        /// </summary>
        /// <param name="config">Application configuration.</param>
        /// <returns>The service instance.</returns>
        public static StaticSeltavanResourcesService Initialize(ConfigurationManager config, ILogger<StaticSeltavanResourcesService> logger = null)
        {
            // The lock makes creation happen once. A later caller gets the existing instance, and
            // its config and logger arguments are ignored.
            lock (StaticSeltavanResourcesService.padlock)
            {
                if (_instance == null)
                {
                    // The constructor throws when the resource store path is missing. In that case
                    // _instance stays null, the exception reaches the caller, and the next call
                    // tries again.
                    var created = new StaticSeltavanResourcesService(config, logger);
                    // The instance is published before the warm-up has finished, so GetInstance
                    // can return it while its data is still empty; IsInialized reports when
                    // loading has completed.
                    _instance = created;

                    // The warm-up runs on the thread pool, and this method returns without waiting
                    // for it. The task is kept so that Dispose can wait for it, bounded by
                    // StartupShutdownWaitMilliseconds.
                    created._initializationTask = Task.Run(async () =>
                    {
                        try
                        {
                            // The model must exist before the three follow-up tasks run. If
                            // Initialize throws, execution jumps to the catch and those tasks
                            // never start.
                            await Task.Run(created.Initialize);
                            // StartupEmptySessions loops until startup is cancelled or it returns
                            // early, so this WhenAll, and with it _initializationTask, normally
                            // stays pending until Dispose cancels it.
                            await Task.WhenAll(
                                Task.Run(created.StartupEmptySessions),
                                Task.Run(created.CreateIcons),
                                Task.Run(created.CreateProfileCardSQLs));
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged twice, once to the ILogger and once to
                            // log4net, and then swallowed. The warm-up task therefore completes
                            // normally, and IsInialized stays false if the model build failed.
                            created._logger.LogWarning(
                                "LinkMetadata.Exception.Suppressed {operation} {phase} {swallowed} {errorType} {errorCategory} {outcome}",
                                "initialize", "startupTasks", true, ex.GetType().Name, "unknown", "continued");
                            log4net.LogManager.GetLogger(typeof(StaticSeltavanResourcesService)).Error("Startup warm-up (Initialize/EmptySessions/Icons/ProfileCardSQLs) failed", ex);
                        }
                    });
                }
            }
            // Returns whichever instance exists, including one created by an earlier call with a
            // different configuration.
            return _instance;
        }

        /// <summary>
        /// Returns the singleton instance.
        /// </summary>
        /// <returns>The service instance or null if not yet created.</returns>
        public static StaticSeltavanResourcesService GetInstance()
        {
            // Null before the static Initialize has run, and also null if the constructor threw
            // there.
            return _instance;
        }

        /// <summary>
        /// Save the user menu data to the resource DB.
        /// </summary>
        /// <param name="menuData">The user menu data.</param>
        public void SaveUserMenu(GetAllMenusResponse menuData)
        {
            // Data without a user or a version is skipped without any signal to the caller.
            if (string.IsNullOrEmpty(menuData.User) || string.IsNullOrEmpty(menuData.Version))
                return;

            // LoadUserMenu builds the same key, "UserMenu-" plus the user name, so a later save
            // for the same user targets the same entry.
            var key = "UserMenu-" + menuData.User;
            // Each call opens its own repository on the resource store directory; no repository is
            // shared between calls.
            var repo = new ResourceRepository(new ResourceContext(), _resourceDbPath);
            repo.SetItem(key, typeof(GetAllMenusResponse), menuData);
        }

        /// <summary>
        /// Load the user menu from the resource DB. Returns null if not found or if data is incomplete.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <returns>The user menu data or null.</returns>
        public GetAllMenusResponse LoadUserMenu(string userName)
        {
            // Null covers both outcomes: nothing stored and stored data that is incomplete.
            GetAllMenusResponse result = null;

            if (string.IsNullOrEmpty(userName))
                return result;

            var key = "UserMenu-" + userName;
            var repo = new ResourceRepository(new ResourceContext(), _resourceDbPath);
            // The `as` cast yields null when the stored item has some other type, so that case is
            // treated as not found.
            var data = repo.GetItem(key, typeof(GetAllMenusResponse)) as GetAllMenusResponse;

            if (data != null)
                result = data;

            if (result != null)
            {
                // A record missing its customer profile, its mobile main menu or its user is
                // discarded. Callers then see null, as if nothing had been stored.
                if (result.CustomerProfile == null || result.MobileMainMenu == null ||
                    result.MobileMainMenu == null ||
                    string.IsNullOrEmpty(result.User))
                    result = null;
            }

            return result;
        }

        /// <summary>
        /// Singleton instance constructor.
        /// </summary>
        /// <param name="config">Application configuration</param>
        private StaticSeltavanResourcesService(ConfigurationManager config, ILogger<StaticSeltavanResourcesService> logger = null)
        {
            _config = config;
            // Falls back to the null logger, so _logger is never null and the log calls need no
            // null checks.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<StaticSeltavanResourcesService>
                .Instance;
            // A missing connection string becomes empty. Only the resource store path is validated
            // here; database failures show up later, during the model build.
            _connectionString = config.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
            _resourceDbPath = config.GetValue<string>("SeltavanConfiguration:ResourceStore") ?? string.Empty;

            // Precondition: the resource store must be an existing directory, otherwise
            // construction fails and no instance is published.
            if (string.IsNullOrEmpty(_resourceDbPath) || !Directory.Exists(_resourceDbPath))
                throw new Exception("Path 'SeltavanConfiguration:ResourceStore' not available");

            // The link metadata store sits on the same resource directory as the other cached
            // resources and is passed to the coordinator as its shared store.
            var sharedMetadataStore = new LinkMetadataStore(new ResourceRepository(new ResourceContext(), _resourceDbPath), _resourceDbPath);
            // The full name of ClassManager serves as the coordinator's model key; an exception is
            // thrown if that name is unavailable.
            var modelKey = typeof(ClassManager).FullName
                ?? throw new InvalidOperationException("The ClassManager resource key is unavailable.");
            // The coordinator receives a delegate that reads the identity on demand,
            // BuildCandidate as its model builder, the shared store, the model key and the logger.
            _linkMetadataCoordinator = new LinkMetadataCoordinator(
                () => LinkMetadataIdentity.Read(_config, _connectionString), BuildCandidate,
                sharedMetadataStore, modelKey, _logger);
        }

        /// <summary>
        /// Per-database parameter responses. The commit clears them on a forced refresh or when a
        /// new class model has been built.
        /// </summary>
        public ConcurrentDictionary<string, DatabaseParameterResponse> DatabaseParameter { get; set; } =
            new ConcurrentDictionary<string, DatabaseParameterResponse>();

        #region dispose

        /// <summary>
        /// Public Dispose.
        /// </summary>
        public void Dispose()
        {
            // Runs the managed cleanup: cancel startup, dispose the coordinator, wait for the
            // warm-up.
            this.Dispose(true);
            // The finalizer would only repeat the unmanaged path, so it is suppressed after
            // explicit disposal.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing">Indicates disposal of resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second call is a no-op because the flag is set at the end of the first call.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // The task reference is copied before cancelling, so the wait below uses the
                    // task that was current when Dispose began.
                    var initialization = _initializationTask;
                    // Cancelling under the launch gate makes the session loop stop cleanly: any
                    // launch already past its check finishes recording, and none starts
                    // afterwards.
                    lock (_startupLaunchGate)
                    {
                        _startupCancellation.Cancel();
                    }
                    // The coordinator is disposed before the warm-up is awaited; a refresh still
                    // running in the warm-up may meet a disposed coordinator and end through its
                    // exception path.
                    _linkMetadataCoordinator.Dispose();

                    // Skips the wait when Dispose runs inside the initialization task itself,
                    // because waiting there would block on its own completion.
                    if (initialization != null && (Task.CurrentId is null || Task.CurrentId != initialization.Id))
                    {
                        try
                        {
                            // The wait is bounded to 30 seconds. A timeout is only logged, and
                            // disposal then carries on while the warm-up may still be running.
                            if (!initialization.Wait(StartupShutdownWaitMilliseconds))
                                _logger.LogWarning(
                                    "LinkMetadata.Dispose {operation} {outcome} {timeoutMs}",
                                    "startup", "timedOut", StartupShutdownWaitMilliseconds);
                        }
                        catch (Exception ex)
                        {
                            // Wait throws when the task faulted or was cancelled; that is logged
                            // as a failed startup and not rethrown, so Dispose always completes.
                            _logger.LogWarning(
                                "LinkMetadata.Dispose {operation} {outcome} {errorType}",
                                "startup", "failed", ex.GetType().Name);
                        }
                    }
                }

                // The flag is set on both the explicit and the finalizer path, so a later Dispose
                // does nothing.
                this.disposed = true;
            }
        }

        #endregion

        /// <summary>
        ///     Finalizes an instance of the <see cref="StaticSeltavanResourcesService" /> class.
        /// </summary>
        [ExcludeFromCodeCoverage]
        ~StaticSeltavanResourcesService()
        {
            // The finalizer passes false, so nothing is cancelled, disposed or waited on from the
            // finalizer thread.
            this.Dispose(false);
        }

        /// <summary>
        /// The root menu manager.
        /// </summary>
        public MenuManager MenuManager
        {
            // Returns the menu manager committed last; a later refresh replaces the instance, not
            // its contents.
            get { return _menuManager; }
        }

        /// <summary>
        /// The profile card manager.
        /// </summary>
        public PcManager PcManager
        {
            // Returns the current profile card manager; a commit swaps it for a new instance.
            get { return _pcManager; }
        }

        /// <summary>
        /// Returns, for the current class model, the map of column names to flags used for
        /// number-format grid sorting. It returns an empty map when loading fails.
        /// </summary>
        internal async Task<IReadOnlyDictionary<string, bool>> GetNumericTextSortColumnsAsync()
        {
            // EnsureInitialized publishes one Lazy wrapper, and Lazy runs its factory once, so
            // concurrent callers share a single load task against the connection string and class
            // model of that moment.
            var loader = LazyInitializer.EnsureInitialized(
                ref _numericTextSortColumns,
                () => new Lazy<Task<IReadOnlyDictionary<string, bool>>>(
                    () => NumericTextSortKeySql.LoadColumnsAsync(_connectionString, _clsManager)));
            IReadOnlyDictionary<string, bool> result = null;

            try
            {
                // Every caller awaits the same task, so a faulted load throws here for each of
                // them.
                result = await loader.Value;
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so grid sorting goes ahead without the
                // number-format metadata.
                _logger.LogWarning(ex, "Number-format metadata for grid sorting could not be read.");
            }

            if (result == null)
            {
                // Clears the field only if it still holds this loader, so a loader installed by a
                // newer commit, or by another caller after a failure, is not thrown away; the next
                // call then retries.
                _ = Interlocked.CompareExchange(ref _numericTextSortColumns, null, loader);
                // A fresh empty dictionary is returned each time the load fails.
                return new Dictionary<string, bool>();
            }

            // A successful result stays cached inside the Lazy until the next commit or failure
            // resets the field.
            return result;
        }

        /// <summary>
        /// The class model.
        /// </summary>
        public ClassManager ClassManager
        {
            // Returns the class model committed last; during the first warm-up it is the empty
            // model created with the instance.
            get { return _clsManager; }
        }

        /// <summary>
        /// Lookup classes by class id; empty if not yet loaded.
        /// </summary>
        public Dictionary<int, LookupClass> LookupClasses
        {
            // Before lookups are loaded, each call returns a new empty dictionary, so anything
            // added to it is lost.
            get { return _lkpClassMngr?.LookupClasses ?? new Dictionary<int, LookupClass>(); }
        }

        /// <summary>
        /// Snapshot of the shared model-linked metadata snapshot.
        /// </summary>
        /// <returns>A detached list; mutating it does not affect the snapshot.</returns>
        public List<LinkedClass> LinkedClasses => GetLinkMetadataCapture().Cache.Snapshot(false);

        /// <remarks>
        /// Bounded, long-lived coordinator for this immutable model version. Use it when relationships and
        /// the exact model revision must be observed atomically.
        /// </remarks>
        public LinkedClassCache LinkedClassCache => GetLinkMetadataCapture().Cache;

        /// <summary>
        /// The lookup class manager; null if not yet loaded.
        /// </summary>
        public LookupClassManager LookupClassManager
        {
            // Unlike LookupClasses, this property exposes the null before any lookup data has been
            // committed.
            get { return _lkpClassMngr; }
        }

        /// <summary>
        /// Per-user menu cache.
        /// </summary>
        public Dictionary<string, List<MenuObject>> UserMenu
        {
            // The same dictionary instance for the whole service lifetime; commits never replace
            // or clear it.
            get { return _userMenuCache; }
        }

        /// <summary>
        /// Per-user main menu cache.
        /// </summary>
        public Dictionary<string, List<MainMenuItem>> MainMenu
        {
            // The same dictionary instance for the service lifetime; commits never touch it.
            get { return _userMainMenuCache; }
        }

        /// <summary>
        /// Cached profile card object data SQL statements.
        /// </summary>
        public ConcurrentDictionary<int, ConcurrentDictionary<string, string>> PcObjectDataSql
        {
            // Cleared in place by the commit when profile cards or the class model are rebuilt, so
            // references held by callers stay valid but become empty.
            get { return _pcObjectDataSql; }
        }

        /// <summary>
        /// Cached profile card object data RTC SQL statements.
        /// </summary>
        public ConcurrentDictionary<int, ConcurrentDictionary<string, string>> PcObjectDataRtcSql
        {
            // Cleared together with PcObjectDataSql and PcObjectDataRtcColumns.
            get { return _pcObjectDataRtcSql; }
        }

        /// <summary>
        /// Cached profile card object data RTC columns.
        /// </summary>
        public ConcurrentDictionary<int, ConcurrentDictionary<string, string[]>> PcObjectDataRtcColumns
        {
            // Cleared together with the two profile card SQL caches on the same condition.
            get { return _pcObjectDataRtcColumns; }
        }

        /// <summary>
        /// The language data.
        /// </summary>
        public LanguageData LanguageManager
        {
            // Returns the language data committed last; a language rebuild replaces the instance.
            get { return _languageData; }
        }

        /// <summary>
        /// Cached sorted language data or null.
        /// </summary>
        public LanguageData SortedLanguageData { get; set; }

        /// <summary>
        /// Hash of the cached sorted language data or null.
        /// </summary>
        public string SortedLanguageDataHash { get; set; }

        /// <summary>
        /// Cached BaCop mapping response.
        /// </summary>
        /// <returns>BaCop mapping response or null.</returns>
        public BacopMappingResponse BaCopMappingResponse { get; set; }

        /// <summary>
        /// Indicates whether static data has been initialized.
        /// </summary>
        /// <returns>If static data has been initialized.</returns>
        public bool IsInialized()
        {
            // True only after the first Initialize has run UpdateData, registered the view
            // callback and cleaned up hit tables; reset to false if that attempt failed.
            return _isInialized;
        }

        /// <summary>
        /// Indicates update of static data within progress
        /// </summary>
        /// <returns>If static data update is waiting for completion.</returns>
        public bool IsUpdating()
        {
            // True only while UpdateData runs; the finally block resets it even when the update
            // throws.
            return _isUpdating;
        }

        /// <summary>
        /// Keeps a pool of standby client processes at the configured size, sweeping stale claims
        /// every ten minutes, until startup is cancelled or an error ends the loop.
        /// </summary>
        private void StartupEmptySessions()
        {
            // The same token stops both the loop condition and the delays below, so Dispose
            // interrupts a wait without having to poll.
            var cancellation = _startupCancellation.Token;

            // The seat reconciler reads the connection string and app path from configuration on
            // each call, not once here.
            StandbyClaimCoordinator.Shared.SeatReconciler = new GoSessionSeatReconciler(
                () => _config.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                () => _config.GetValue<string>("SeltavanConfiguration:AppPath"));

            // Starting at the current time makes the first sweep run on the first loop pass.
            var nextClaimMaintenance = DateTime.UtcNow;

            try
            {
                // When the configured client executable does not exist, the method returns at
                // once, so no pool is kept and the warm-up's WhenAll is not held open by this
                // task.
                var appPath = PririDexServiceCore.GetServiceExe(_config);
                if (!File.Exists(appPath))
                    return;

                // Keep the standby pool topped up until startup is cancelled
                while (!cancellation.IsCancellationRequested)
                {
                    // The next sweep is scheduled before the sweep runs, so a failing sweep is
                    // retried only ten minutes later, not on every pass.
                    if (DateTime.UtcNow >= nextClaimMaintenance)
                    {
                        nextClaimMaintenance = DateTime.UtcNow.AddMinutes(10);
                        try
                        {
                            StandbyClaimSweeper.Sweep(
                                _config.GetValue<string>("SeltavanConfiguration:AppPath"),
                                DateTime.UtcNow, StandbyClaimCoordinator.Shared.IsActiveClaim,
                                StandbyClaimCoordinator.Shared.SeatReconciler,
                                StandbyClaimSweeper.IsProcessRunning,
                                log4net.LogManager.GetLogger(typeof(StandbyClaimSweeper)));
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Current size of the standby pool
                    var current = StandbyClaimCoordinator.Shared.PoolCount();
                    // The default pool size is 3, used when the setting is missing or cannot be
                    // read.
                    var target = 3;
                    try
                    {
                        // A missing key yields "3". TryParse sets target to 0 when it fails, so it
                        // is set back to 3; for example "abc" gives 3, not 0.
                        if (!int.TryParse(_config.GetValue<string>("SeltavanConfiguration:CacheAppClientCount") ?? "3", out target))
                            target = 3;
                    }
                    catch { }
                    // A target of 0 ends the whole method: no sessions are launched and no further
                    // sweeps run. A negative target never triggers a launch but keeps the loop
                    // polling.
                    if (target == 0)
                        return;

                    // Launches only the missing count. With 1 pooled session and a target of 3, i
                    // runs over 1 and 2, so two processes start in this pass.
                    if (current < target)
                    {
                        // Launch the sessions still needed to cover the target count
                        for (var i = current; i < target; i++)
                        {
                            // A non-blank connection string is passed as Base64 of its UTF-8
                            // bytes; a blank one is passed as it stands.
                            var dbArgument = _config.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
                            if (!string.IsNullOrWhiteSpace(dbArgument))
                                dbArgument = Convert.ToBase64String(Encoding.UTF8.GetBytes(dbArgument));

                            // The timeouts default to "20" and "5" when not configured. Each value
                            // is wrapped in double quotes on the command line.
                            var strArgs =
                                "/SignalR \"GOSDREI\" \"" + (_config.GetValue<string>("SeltavanConfiguration:SignalRHub") ?? string.Empty) + "\" " +
                                "/TimeOut \"" + (_config.GetValue<string>("SeltavanConfiguration:AppTimeOutInMinutes") ?? "20") + "\" \"" + (_config.GetValue<string>("SeltavanConfiguration:AppTimeOutIntervallInMinutes") ?? "5") + "\" " +
                                "/NOUSER " +
                                "/DB \"" + dbArgument + "\"";

                            // Extra client-core arguments derived from configuration are appended
                            // after the fixed ones.
                            strArgs += WebLinkBase.CreateClientCoreArgument(_config);
                            // False means Dispose has already cancelled startup, so the loop ends
                            // without launching the rest.
                            if (!TryStartEmptySession(appPath, strArgs))
                                return;

                            // Launches are spaced two seconds apart. Cancellation during this
                            // delay throws OperationCanceledException, which the first catch
                            // absorbs silently.
                            Task.Delay(TimeSpan.FromSeconds(2), cancellation).GetAwaiter().GetResult();
                        }
                    }

                    // The pool is checked about once a second. Any exception other than
                    // cancellation reaches the catch-all and ends pool upkeep for the rest of the
                    // process.
                    Task.Delay(TimeSpan.FromSeconds(1), cancellation).GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch {/* Ignore errors */ }
        }

        /// <summary>
        ///     Starts one empty session only while startup ownership remains active.
        /// </summary>
        /// <returns>
        ///     True while startup ownership remains active; false after ownership is cancelled.
        /// </returns>
        private bool TryStartEmptySession(string appPath, string arguments)
        {
            // The check and the launch happen under the gate Dispose cancels under, so they cannot
            // interleave with cancellation.
            lock (_startupLaunchGate)
            {
                // Once cancelled, the launch does not happen; the return value tells the loop to
                // stop.
                if (_startupCancellation.IsCancellationRequested)
                    return false;

                var coordinator = StandbyClaimCoordinator.Shared;
                // A capability is issued before the process exists, because it has to be built
                // into the start info of the client process.
                var capability = coordinator.IssueCapability();
                try
                {
                    // `using` disposes only the Process handle; the started client keeps running.
                    using var process = Process.Start(ClientCom.CreateClientCoreStartInfo(
                        _config, appPath, arguments, standbyCapability: capability));
                    // Process.Start can return null without throwing. The capability is withdrawn
                    // and true is returned, so the loop carries on and tries again on a later
                    // pass.
                    if (process is null)
                    {
                        coordinator.CancelLaunch(capability);
                        return true;
                    }

                    // Records the process id together with its start time in UTC against the
                    // capability, tying the issued claim to this process.
                    coordinator.RecordProcess(capability, process.Id,
                        process.StartTime.ToUniversalTime());
                }
                catch
                {
                    // On any failure the capability is withdrawn before rethrowing. The exception
                    // then reaches the catch-all in StartupEmptySessions and ends the loop.
                    coordinator.CancelLaunch(capability);
                    throw;
                }

                // True means startup is still active and the caller may launch more sessions.
                return true;
            }
        }

        /// <summary>
        /// Create profile card SQLs.
        /// </summary>
        public void CreateProfileCardSQLs()
        {
        }

        /// <summary>
        /// Create icons from user profile card image dir.
        /// </summary>
        public void CreateIcons()
        {
            // Both paths are filled through ref by GetIconPath: the source image directory and the
            // destination icon directory.
            string imagePaths = string.Empty;
            string destPath = string.Empty;

            HelpFunctions.GetIconPath(_config, ref imagePaths, ref destPath);

            // Failure to create the destination is ignored; the copies and conversions below then
            // fail per file inside their own catches.
            if (!Directory.Exists(destPath))
            {
                try
                {
                    Directory.CreateDirectory(destPath);
                }
                catch { }
            }

            // GetFiles throws if the source directory is missing, and that exception leaves
            // CreateIcons and reaches the warm-up's catch.
            var dirInfo = new DirectoryInfo(imagePaths);
            foreach (var file in dirInfo.GetFiles("*.*"))
            {
                // The extension is compared in upper case. An .ico file becomes several PNGs of
                // fixed sizes; other raster formats are copied once.
                if (file.FullName.ToUpper().EndsWith(".ICO"))
                {
                    try
                    {
                        // Each file is wrapped on its own, so one bad icon does not stop the
                        // others.
                        CreateIconsIco(file, destPath);
                    }
                    catch { }
                }
                else if (file.FullName.ToUpper().EndsWith(".PNG") || file.FullName.ToUpper().EndsWith(".JPG")
                    || file.FullName.ToUpper().EndsWith(".JPEG") || file.FullName.ToUpper().EndsWith(".BMP")
                    || file.FullName.ToUpper().EndsWith(".GIF"))
                {
                    try
                    {
                        // Raster images are copied without conversion, keeping their original
                        // extension.
                        CreateIconsImage(file, destPath);
                    }
                    catch { }
                }
            }

            var ziDir = new DirectoryInfo(destPath);
            // Gathers the per-image hash files written by the two helpers. AllIcons.hash also
            // matches this pattern, so its content becomes part of the next run's master hash.
            var arrHashes = ziDir.GetFiles("*.hash");

            // The new master hash is assembled in a temporary file, which is then compared with
            // Hash.MasterHash.
            var tempMasterPath = Path.Combine(destPath, "Temp.MasterHash");
            var masterPath = Path.Combine(destPath, "Hash.MasterHash");
            // An old temporary file is removed first, because the writer below appends and would
            // otherwise mix in stale content.
            if (File.Exists(tempMasterPath))
            {
                try
                {
                    File.Delete(tempMasterPath);
                }
                catch { }
            }

            // Hash contents are appended in the order GetFiles returns them; a file that cannot be
            // read is left out.
            foreach (var item in arrHashes)
            {
                try
                {
                    var content = File.ReadAllText(item.FullName);
                    // Opened in append mode, so each hash file's text is added after the previous
                    // one.
                    var sw = new StreamWriter(tempMasterPath, true);
                    sw.Write(content);
                    sw.Close();
                    sw.Dispose();
                }
                catch { }
            }

            // The temporary file exists only if at least one hash file was read; with none, the
            // archive step is skipped.
            if (File.Exists(tempMasterPath))
            {
                // The archive is rebuilt only when there is no master hash yet or its SHA-256
                // differs from that of the new temporary file; unchanged icons leave AllIcons.bin
                // alone.
                if (!File.Exists(masterPath) || PririDex.Common.Helpers.HelpFunctions.CalculateFileSha256(masterPath) !=
                    PririDex.Common.Helpers.HelpFunctions.CalculateFileSha256(tempMasterPath))
                {
                    try
                    {
                        File.Delete(masterPath);
                    }
                    catch { }

                    try
                    {
                        // The move overwrites, so it still succeeds if the delete above failed.
                        File.Move(tempMasterPath, masterPath, true);
                    }
                    catch { }

                    // The archive of all icons. It is deleted first so that the zip step writes a
                    // new file.
                    var filePath = Path.Combine(destPath, "AllIcons.bin");

                    try
                    {
                        File.Delete(filePath);
                    }
                    catch { }

                    // Hash, master hash and .bin files are excluded, so the archive holds only the
                    // icon images and never contains itself.
                    PririDex.Common.Helpers.HelpFunctions.ZipFolderExcludeExtensions(destPath, filePath, new string[] { ".hash", ".MasterHash", ".bin" });

                    // Stores the archive's SHA-256 next to it.
                    var binPath = Path.Combine(destPath, "AllIcons.hash");

                    try
                    {
                        File.Delete(binPath);
                    }
                    catch { }

                    try
                    {
                        // Written after zipping, so the hash describes the archive just created; a
                        // write failure leaves no AllIcons.hash.
                        File.WriteAllText(binPath, PririDex.Common.Helpers.HelpFunctions.CalculateFileSha256(filePath));
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Copies one raster image into the icon directory under the suffix "_0" and keeps a hash
        /// file beside it. For example, logo.png becomes logo_0.png plus logo_0.png.hash.
        /// </summary>
        private void CreateIconsImage(FileInfo file, string destPath)
        {
            // A single pass with size 0; the value appears only in the file name.
            var sizes = new int[] { 0 };

            foreach (var size in sizes)
            {
                var newFile = Path.Combine(destPath, Path.GetFileNameWithoutExtension(file.FullName) + "_" + size.ToString() + Path.GetExtension(file.FullName));
                var newFileHash = Path.Combine(destPath, Path.GetFileNameWithoutExtension(file.FullName) + "_" + size.ToString() + Path.GetExtension(file.FullName) + ".hash");

                var neu = false;

                // A missing copy is always rebuilt.
                if (!File.Exists(newFile))
                {
                    neu = true;
                }
                else
                {
                    // The stored hash is of the copy, not of the source, so this check finds a
                    // copy that no longer matches what was written.
                    var hash = PririDex.Common.Helpers.HelpFunctions.CalculateFileSha256(newFile);

                    if (File.Exists(newFileHash))
                    {
                        if (File.ReadAllText(newFileHash) != hash)
                        {
                            // Both the copy and its stale hash are deleted so that the copy and
                            // hash are written again below.
                            neu = true;

                            try
                            {
                                File.Delete(newFile);
                            }
                            catch { }
                            try
                            {
                                File.Delete(newFileHash);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // A copy without a hash file is treated as unverified and replaced.
                        neu = true;
                        try
                        {
                            File.Delete(newFile);
                        }
                        catch { }
                    }
                }

                if (neu)
                {
                    try
                    {
                        // File.Copy does not overwrite. If the delete above failed, this throws,
                        // and the existing file is then hashed again below.
                        File.Copy(file.FullName, newFile);
                    }
                    catch { }

                    if (File.Exists(newFile))
                    {
                        // The hash is computed from the file actually present after the copy
                        // attempt.
                        var hash = PririDex.Common.Helpers.HelpFunctions.CalculateFileSha256(newFile);
                        try
                        {
                            if (File.Exists(newFileHash))
                                File.Delete(newFileHash);
                        }
                        catch { }

                        try
                        {
                            File.WriteAllText(newFileHash, hash);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Converts one .ico file into a PNG for each listed size. For example, app.ico becomes
        /// app_16.png through app_128.png, each with its own hash file.
        /// </summary>
        private void CreateIconsIco(FileInfo file, string destPath)
        {
            // Six target edge lengths, each handled like a separate output file.
            var sizes = new int[] { 16, 24, 32, 48, 64, 128 };

            foreach (var size in sizes)
            {
                // The PNG is named after the source file and the size, such as app_32.png.
                var newFile = Path.Combine(destPath, Path.GetFileNameWithoutExtension(file.FullName) + "_" + size.ToString() + ".png");
                // The hash file keeps the source extension, for example app_32.ico.hash, even
                // though the image it describes is a PNG.
                var newFileHash = Path.Combine(destPath, Path.GetFileNameWithoutExtension(file.FullName) + "_" + size.ToString() + Path.GetExtension(file.FullName) + ".hash");

                var neu = false;

                // Same regeneration rules as for raster images: missing file, hash mismatch or
                // missing hash leads to a new conversion.
                if (!File.Exists(newFile))
                {
                    neu = true;
                }
                else
                {
                    var hash = PririDex.Common.Helpers.HelpFunctions.CalculateFileSha256(newFile);

                    if (File.Exists(newFileHash))
                    {
                        if (File.ReadAllText(newFileHash) != hash)
                        {
                            neu = true;

                            try
                            {
                                File.Delete(newFile);
                            }
                            catch { }
                            try
                            {
                                File.Delete(newFileHash);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        neu = true;
                        try
                        {
                            File.Delete(newFile);
                        }
                        catch { }
                    }
                }

                if (neu)
                {
                    try
                    {
                        // Converts the icon to a PNG of the given size; a conversion failure
                        // leaves no file, so no hash is written.
                        PririDex.Server.Helpers.IconConverter.IcoToPng(file.FullName, size, newFile);
                    }
                    catch { }

                    if (File.Exists(newFile))
                    {
                        // The hash describes the converted PNG on disk.
                        var hash = PririDex.Common.Helpers.HelpFunctions.CalculateFileSha256(newFile);
                        try
                        {
                            if (File.Exists(newFileHash))
                                File.Delete(newFileHash);
                        }
                        catch { }

                        try
                        {
                            File.WriteAllText(newFileHash, hash);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The shared view cache.
        /// </summary>
        public Cache ViewCache
        {
            // One instance for the service lifetime; Initialize wires its removal callback to
            // DeleteView.
            get { return _viewCache; }
        }

        /// <summary>
        /// Removal callback for the view cache: drops the named view and, where the name matches
        /// the hit-table pattern, the hit table, in one batch. All errors are swallowed.
        /// </summary>
        private void DeleteView(string viewName, string hitTable)
        {
            IDbConnection con = null;

            try
            {
                con = ConnectionManager.CreateConnection(_connectionString);

                var sql = string.Empty;

                if (!string.IsNullOrEmpty(viewName))
                {
                    // Doubling ']' keeps the name inside one bracketed identifier in DROP VIEW.
                    var quotedName = viewName.Replace("]", "]]", StringComparison.Ordinal);
                    // Doubling a single quote keeps the name inside the N'' string literal passed
                    // to OBJECT_ID.
                    var nameLiteral = viewName.Replace("'", "''", StringComparison.Ordinal);
                    // For view V1 this gives: IF OBJECT_ID(N'[V1]', N'V') IS NOT NULL DROP VIEW
                    // [V1];
                    sql = "IF OBJECT_ID(N'[" + nameLiteral + "]', N'V') IS NOT NULL " +
                        "DROP VIEW [" + quotedName + "];";
                }

                // The hit table is appended only when it matches ZTMPH_ followed by letters,
                // digits or underscores, so it is embedded without escaping; it is dropped only if
                // no SQL object still references it.
                if (IsDocumentSearchHitTable(hitTable))
                {
                    sql += " IF OBJECT_ID(N'[" + hitTable + "]', N'U') IS NOT NULL " +
                        "AND NOT EXISTS (SELECT 1 FROM sys.sql_expression_dependencies AS dep " +
                        "WHERE dep.referenced_id = OBJECT_ID(N'[" + hitTable + "]', N'U')) " +
                        "DROP TABLE [" + hitTable + "];";
                }

                // Neither name qualified, so no connection command is issued.
                if (sql.Length == 0)
                    return;

                // The batch is sent as SQL Server syntax, whatever provider is configured.
                ConnectionManager.ExecuteCommand(con, PririDex.Common.Enum.Provider.SQLSERVER, sql, false, false);
            }
            catch
            {
            }
            finally
            {
                // The connection is closed and disposed on every path, including when creating it
                // threw after assignment.
                if (con != null)
                    con.Close();
                if (con != null)
                    con.Dispose();
            }
        }

        /// <summary>
        /// Removes expired date-specific hit tables after a restart or cache refresh.
        /// Persistent SearchViewId views reference their hit tables and are retained.
        /// </summary>
        private void DropExpiredDocumentSearchHitTables()
        {
            // Deletes hit tables from an earlier year at startup; runs after the first successful
            // update.
            IDbConnection con = null;

            try
            {
                con = ConnectionManager.CreateConnection(_connectionString);
                // Builds one batch of DROP TABLE statements for tables named ZTMPH_..._NN whose
                // two-digit suffix differs from the current year's last two digits and which
                // nothing references. For example, a suffix _07 is dropped unless the current year
                // also ends in 07.
                ConnectionManager.ExecuteCommand(con, PririDex.Common.Enum.Provider.SQLSERVER,
                    "DECLARE @dropSql nvarchar(max) = N''; " +
                    "SELECT @dropSql += N'DROP TABLE ' + QUOTENAME(SCHEMA_NAME(hit.schema_id)) + N'.' + QUOTENAME(hit.name) + N';' " +
                    "FROM sys.tables AS hit " +
                    "WHERE hit.name LIKE N'ZTMPH[_]%' AND hit.name LIKE N'%[_][0-9][0-9]' " +
                    "AND RIGHT(hit.name, 2) <> RIGHT(CONVERT(varchar(4), YEAR(GETDATE())), 2) " +
                    "AND NOT EXISTS (SELECT 1 FROM sys.sql_expression_dependencies AS dep WHERE dep.referenced_id = hit.object_id); " +
                    "IF LEN(@dropSql) > 0 EXEC sys.sp_executesql @dropSql;",
                    false, false);
            }
            catch (Exception ex)
            {
                // Unlike DeleteView, this failure is logged, but it is still not rethrown, so
                // Initialize carries on.
                log4net.LogManager.GetLogger(typeof(StaticSeltavanResourcesService))
                    .Warn("Expired document-search hit-table cleanup failed", ex);
            }
            finally
            {
                // The connection is closed and disposed on every path.
                if (con != null)
                    con.Close();
                if (con != null)
                    con.Dispose();
            }
        }

        /// <summary>
        /// The pattern is anchored at both ends and excludes quotes, brackets and spaces, which is
        /// what lets DeleteView embed the name as it stands.
        /// </summary>
        private static bool IsDocumentSearchHitTable(string hitTable)
        {
            return !string.IsNullOrWhiteSpace(hitTable) &&
                Regex.IsMatch(hitTable, "^ZTMPH_[A-Za-z0-9_]+$",
                    RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Tries the named key first and falls back to the entry stored under the type alone; `as`
        /// yields null when neither is a name list.
        /// </summary>
        private static List<ProfileCardNames> GetProfileCardNames(ResourceRepository repo)
        {
            return (repo.GetItem(ProfileCardNamesKey, typeof(List<ProfileCardNames>))
                ?? repo.GetItem(typeof(List<ProfileCardNames>))) as List<ProfileCardNames>;
        }

        /// <summary>
        /// Reads a web setting of the client parameters.
        /// </summary>
        /// <param name="key">Setting key.</param>
        /// <returns>The setting value or null.</returns>
        private string ReadWebSetting(string key)
        {
            // Returns the WEB setting for the given key from the client parameters. Any failure
            // gives null, the same as a missing setting.
            try
            {
                using var con = ConnectionManager.CreateConnection(_connectionString);
                // Single quotes in the key are doubled before the key is embedded; a null key
                // queries an empty key.
                var arValues = ConnectionManager.ReadCollection(con, ConnectionManager.GetProvider(),
                    "SELECT S.\"GO_VALUE\" FROM \"TN_SYSTEM_SETTINGS\" S, \"TN_S_PARAMETER\" C WHERE S.\"OBJECT_ID\" = C.\"OBJECT_ID\" " +
                    "AND S.\"GO_APPLICATION\" = 'IXVONIXClient' AND S.\"GO_SECTION\" = 'WEB' AND S.\"GO_KEY\" = '" +
                    (key ?? string.Empty).Replace("'", "''") + "'");

                // Only the first row counts; a row without GO_VALUE, or no row at all, yields
                // null.
                if (arValues.Count > 0 && arValues[0] is Hashtable ht && ht.ContainsKey("GO_VALUE"))
                    return ht["GO_VALUE"]?.ToString();

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads rows that the model build cannot do without. ReadCollection reports errors through
        /// its ref parameter, not by throwing, so they are turned into an exception here.
        /// </summary>
        private static ArrayList ReadRequiredResourceRows(IDbConnection connection, PririDex.Common.Enum.Provider provider, string sql)
        {
            var parameters = new ArrayList();
            var columnNames = new ArrayList();
            var columnTypes = new ArrayList();
            Exception error = null;

            var rows = ConnectionManager.ReadCollection(connection, provider, sql, parameters, ref columnNames, ref columnTypes, ref error);

            // Any read error becomes LinkMetadataUnavailableException, which UpdateData logs as a
            // retryable required-model failure; an empty result is not an error.
            if (error != null)
                throw new LinkMetadataUnavailableException();

            return rows;
        }

        /// <summary>
        /// Resolves the configured svg icon setting and applies it to the persisted model.
        /// </summary>
        /// <returns>The configured setting and whether it differs from the persisted one.</returns>
        internal static (bool UseSvgIcons, bool Changed) ResolveSvgIconSetting(ClassManager persisted, string settingValue)
        {
            // A value starting with "T" in any case means true: "True" or "t" gives true, while
            // null, "" or "yes" give false.
            var useSvgIcons = (settingValue ?? string.Empty).ToUpper().StartsWith("T");
            // A model that never had a value counts as changed, so the first run after this
            // setting was added also counts as changed.
            var changed = !persisted.UseSvgIcons.HasValue || persisted.UseSvgIcons.Value != useSvgIcons;
            // The configured value is written onto the passed model, so the caller's model carries
            // it afterwards.
            persisted.UseSvgIcons = useSvgIcons;
            return (useSvgIcons, changed);
        }

        /// <summary>
        /// Refresh the static data.
        /// </summary>
        /// <param name="force">Forces a rebuild of the model.</param>
        public void UpdateData(bool force)
        {
            // Set before anything else and cleared in finally, so IsUpdating is true for the whole
            // refresh, including failures.
            _isUpdating = true;
            var updateStopwatch = Stopwatch.StartNew();
            _logger.LogInformation(
                "LinkMetadata.Update.Start {operation} {force} {outcome}",
                "update", force, "started");

            try
            {
                // The refresh goes to the coordinator, which holds BuildCandidate as its builder;
                // it comes before GetPossibleLinks, whose fetch filters links against the
                // candidate's classes.
                _linkMetadataCoordinator.Refresh(force);
                CleanUpDragDropDir();
                GetPossibleLinks();
                // A full collection follows a rebuild so that the discarded model graph is
                // reclaimed promptly.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (LinkMetadataDeploymentChangedException ex)
            {
                _logger.LogWarning(
                    "LinkMetadata.Update.Failed {operation} {force} {outcome} {errorType} {errorCategory}",
                    "update", force, "restartRequired", ex.GetType().Name, "helperDeployment");
                // A changed helper deployment is rethrown as it stands, so callers can tell that a
                // restart is needed.
                throw;
            }
            catch (LinkMetadataUnavailableException ex)
            {
                _logger.LogWarning(
                    "LinkMetadata.Update.Failed {operation} {force} {outcome} {errorType} {errorCategory}",
                    "update", force, "retryable", ex.GetType().Name, "requiredModel");
                // Rethrown unwrapped, so callers can see that a required model read failed and
                // retry.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "LinkMetadata.Update.Failed {operation} {force} {outcome} {errorType} {errorCategory}",
                    "update", force, "retryable", ex.GetType().Name, "requiredModel");
                // Any other failure is wrapped with a retry message, keeping the original as the
                // inner exception.
                throw new InvalidOperationException("Static resources could not refresh; retry the operation.", ex);
            }
            finally
            {
                updateStopwatch.Stop();
                // Reset on every path, so a failed refresh does not leave IsUpdating stuck at
                // true.
                _isUpdating = false;
                _logger.LogInformation(
                    "LinkMetadata.Update.Finished {operation} {force} {outcome} {durationMs}",
                    "update", force, "finished", updateStopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// First-time load: run the update, register the view callback, drop expired hit tables,
        /// then mark the instance initialized; a failure leaves everything unmarked so that a later
        /// call can retry.
        /// </summary>
        private void Initialize()
        {
            // After one success, later calls do nothing; forced or repeated refreshes go through
            // UpdateData.
            if (_inialized)
                return;

            var initializationStopwatch = Stopwatch.StartNew();
            _logger.LogInformation(
                "LinkMetadata.Initialize.Start {operation} {phase} {outcome}",
                "initialize", "initialize", "started");

            try
            {
                UpdateData(false);

                // Registered only after a successful update, so if the update throws, the view
                // cache never receives a removal callback.
                _viewCache.SetRemoveView(DeleteView);   // register at startup

                // Runs after the model is ready; its own errors are logged and swallowed.
                DropExpiredDocumentSearchHitTables();

                _inialized = true;
                _isInialized = true;
                _logger.LogInformation(
                    "LinkMetadata.Initialize.Finished {operation} {phase} {outcome} {durationMs}",
                    "initialize", "initialize", "finished",
                    initializationStopwatch.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                // Both flags go back to false so that a retry runs the whole sequence.
                _inialized = false;
                _isInialized = false;
                _logger.LogWarning(
                    "LinkMetadata.Initialize.Failed {operation} {phase} {outcome} {durationMs} {errorType} {errorCategory}",
                    "initialize", "initialize", "failed",
                    initializationStopwatch.ElapsedMilliseconds, exception.GetType().Name, "requiredModel");
                // Rethrown into the warm-up task, where it is logged and swallowed.
                throw;
            }
        }

        /// <summary>
        ///     Builds the candidate and then consults local optional caches. The
        ///     candidate and version record are published as one revision by the
        ///     shared coordinator only after it succeeds; profile-card, menu and
        ///     language caches remain independently optional.
        /// </summary>
        private LinkMetadataModelCandidate BuildCandidate(ClassManager hydratedModel, bool force)
        {
            // The first failing read or write of the local store turns this to false, so every
            // later optional access in this build is skipped; the first failure is logged once.
            var optionalCacheAvailable = true;
            var optionalCacheFailureLogged = false;

            PririDex.Common.Objects.ProfileCard.PcManager pcManager;
            PririDex.Common.Objects.Menu.MenuManager menuManager;
            PririDex.Common.Objects.Language.LanguageData languageData;
            PririDex.Common.Objects.Seltavan.LookupClassManager lookupClassManager;

            // Swallows both null results and connection failures.
            T Optional<T>(Func<object> read) where T : class
            {
                // Once the local store has failed, reads return null without touching it again.
                if (!optionalCacheAvailable)
                    return null;
                try
                {
                    // `as` turns an item of the wrong type into null, which counts the same as a
                    // missing item.
                    return read() as T;
                }
                catch (Exception ex)
                {
                    optionalCacheAvailable = false;
                    if (!optionalCacheFailureLogged)
                    {
                        optionalCacheFailureLogged = true;
                        _logger.LogWarning(
                            "LinkMetadata.ResourceCache.Unavailable {operation} {outcome} {errorType} {errorCategory}",
                            "read", "continued", ex.GetType().Name, "localStore");
                    }
                    return null;
                }
            }
            // Writes to the local store are best effort; a failure disables further store access
            // for this build, but the build itself goes on.
            void PersistOptional(Action write)
            {
                if (!optionalCacheAvailable)
                    return;
                try
                {
                    write();
                }
                catch (Exception ex)
                {
                    optionalCacheAvailable = false;
                    if (!optionalCacheFailureLogged)
                    {
                        optionalCacheFailureLogged = true;
                        _logger.LogWarning(
                            "LinkMetadata.ResourceCache.Unavailable {operation} {outcome} {errorType} {errorCategory}",
                            "write", "continued", ex.GetType().Name, "localStore");
                    }
                }
            }
            // One repository for the whole build, shared by the restore and persist steps.
            var repo = new ResourceRepository(new ResourceContext(), _resourceDbPath);
            bool doResetProfileCardCaches;
            bool doResetLanguageCaches;
            // The hydrated model is the one handed in by the coordinator; without it, a new empty
            // model is used until the build below replaces it.
            var classManager = hydratedModel ?? new ClassManager();
            pcManager = new PcManager();
            menuManager = new MenuManager();
            languageData = new LanguageData();
            lookupClassManager = null;

            // Local caches are reused only when a stored model exists and the refresh is not
            // forced; a forced refresh rebuilds everything.
            var hydratedFromModelStore = hydratedModel != null && !force;
            var createManager = !hydratedFromModelStore;
            // Each part is rebuilt unless it is restored successfully below.
            var regenerateProfileCards = true;
            var regenerateMenus = true;
            var regenerateLanguages = true;
            var regenerateLookups = true;

            if (hydratedFromModelStore)
            {
                // The stored PcManager is saved without its cards, so its card list is cleared and
                // refilled from the individually stored cards.
                var restoredPcManager = Optional<PcManager>(() => repo.GetItem(typeof(PcManager)));
                if (restoredPcManager != null)
                {
                    pcManager = restoredPcManager;
                    pcManager.AllCards.Clear();

                    // Without a stored name list, regenerateProfileCards stays true and all cards
                    // are rebuilt.
                    if (Optional<List<ProfileCardNames>>(() => GetProfileCardNames(repo)) is { } keys)
                    {
                        foreach (var key in keys)
                        {
                            // Each card is read under its stored key; a card that cannot be read
                            // is left out.
                            var card = Optional<ProfileCard>(() => repo.GetItem(key.CardName, typeof(ProfileCard)));
                            if (card != null)
                                pcManager.AllCards.Add(card);
                        }
                        // One missing card forces a rebuild of all cards. For example, 12 names
                        // but only 11 readable cards gives true.
                        regenerateProfileCards = pcManager.AllCards.Count != keys.Count;
                    }
                }

                // A stored menu manager is used as it stands, and menus are not rebuilt.
                if (Optional<MenuManager>(() => repo.GetItem(typeof(MenuManager))) is { } restoredMenuManager)
                {
                    menuManager = restoredMenuManager;
                    regenerateMenus = false;
                }

                // Stored language data is used as it stands.
                if (Optional<LanguageData>(() =>
                        repo.GetItem(typeof(LanguageData))) is { } restoredLanguageData)
                {
                    languageData = restoredLanguageData;
                    regenerateLanguages = false;
                }

                // Stored lookup data is used as it stands; a stored empty set never exists,
                // because empty sets are not persisted.
                if (Optional<LookupClassManager>(() =>
                        repo.GetItem(typeof(LookupClassManager))) is { } restoredLookupClassManager)
                {
                    lookupClassManager = restoredLookupClassManager;
                    regenerateLookups = false;
                }
            }

            // The opposite default to the SVG setting: SQL functions are on unless the value
            // starts with "F" in any case, so a missing setting means true.
            var useSqlFunctions = !((ReadWebSetting("UseSqlFunctions") ?? string.Empty).ToUpper().StartsWith("F"));

            // Determine target svg setting from application configuration. This must be
            // compared against the persisted value *before* the configured value is
            // assigned onto the persisted classManager, hence the ResolveSvgIconSetting helper.
            var (useSvgIcons, svgSettingChanged) = ResolveSvgIconSetting(classManager, ReadWebSetting("UseSvgIcons"));

            // Written onto the restored model as well, so a hydrated model always carries the
            // current flag.
            classManager.UseSqlFunctions = useSqlFunctions;

            // Only a change in the SVG setting invalidates a restored model; a change in
            // UseSqlFunctions does not trigger a rebuild here.
            if (hydratedFromModelStore && svgSettingChanged)
            {
                // The persisted model carries the previous SVG setting, so the full rebuild is required.
                createManager = regenerateProfileCards = regenerateMenus = regenerateLanguages = regenerateLookups = true;
            }

            // When every part was restored, no database connection is opened and the candidate
            // simply wraps the restored objects.
            if (createManager || regenerateProfileCards || regenerateMenus || regenerateLanguages || regenerateLookups)
            {
                // One connection serves every read and update below and is disposed at the end of
                // this block.
                using var con = ConnectionManager.CreateConnection(_connectionString);
                var provider = ConnectionManager.GetProvider();

                // Build icons
                var sql = "select S.\"GO_KEY\", S.\"GO_ORDER\", S.\"GO_ICON\" FROM \"GO_ICON_TABLE\" S ORDER BY S.\"GO_KEY\", S.\"GO_ORDER\"";
                // Stays empty if the icon table cannot be read, so builders then get no SVG icons.
                var arIconString = new ArrayList();

                // Maps an icon key to its icons by order number.
                var iconDict = new Dictionary<string, Dictionary<int, string>>();
                try
                {
                    // A failure anywhere in this read or loop leaves iconDict with whatever rows
                    // were added before it.
                    arIconString = ConnectionManager.ReadCollection(con, provider, sql);

                    for (int i = 0; i < arIconString.Count; i++)
                    {
                        var ht = (Hashtable)arIconString[i];

                        // Rows without all three columns are skipped.
                        if (ht is null ||
                            !ht.ContainsKey("GO_KEY") ||
                            !ht.ContainsKey("GO_ORDER") ||
                            !ht.ContainsKey("GO_ICON"))
                            continue;

                        var key = ht["GO_KEY"]?.ToString() ?? string.Empty;
                        var icon = ht["GO_ICON"]?.ToString() ?? string.Empty;

                        // Empty icons are not recorded.
                        if (string.IsNullOrEmpty(icon))
                            continue;

                        // A non-integer order skips the row.
                        if (!int.TryParse(ht["GO_ORDER"]?.ToString(), out var order))
                            continue;

                        // The first row for a key creates its inner map. Rows (A,1,x), (A,1,y),
                        // (A,2,z) give A → {1: x, 2: z}, because TryAdd keeps the first icon for
                        // each order.
                        var iconsDict = new Dictionary<int, string>();
                        if (iconDict.ContainsKey(key))
                            iconsDict = iconDict[key];
                        else
                            iconDict.Add(key, iconsDict);

                        iconsDict.TryAdd(order, icon);
                    }
                }
                catch { /* ignore, fallback We80+ icons */ }

                // With SVG icons off, the map is emptied, so no later builder sees SVG icons.
                if (!useSvgIcons)
                    iconDict.Clear();


                // Build profilecards
                var arKeys = new ArrayList();
                // Profile card rows are needed by the class model, the image cache and the card
                // builder, so they are read when either the model or the cards are rebuilt;
                // otherwise arKeys stays empty.
                if (createManager || regenerateProfileCards)
                {
                    sql = "SELECT * FROM \"GO_PC_DATA\" ORDER BY \"CONTROL_ID\"";
                    // A read error here aborts the whole build through
                    // LinkMetadataUnavailableException.
                    arKeys = ReadRequiredResourceRows(con, provider, sql);
                }

                // Build language data
                if (regenerateLanguages)
                {
                    // Language data comes before the class model because BuildClassManager and the
                    // card builder take languageData.
                    sql = "SELECT * FROM \"TDM_LANGUAGE_DATA\"";
                    var arWords = ReadRequiredResourceRows(con, provider, sql);
                    sql = "SELECT * FROM \"TDM_LANGUAGE\"";
                    var arLanguages = ReadRequiredResourceRows(con, provider, sql);
                    languageData = LanguageData.BuildLanguageData(arWords, arLanguages);
                    // Persisting is optional; the freshly built language data is used even if the
                    // store write fails.
                    PersistOptional(() => repo.SetItem(typeof(LanguageData), languageData));
                }

                // Build Classmanager
                if (createManager)
                {
                    // Times only the class model build, separately from the whole refresh.
                    var buildStopwatch = Stopwatch.StartNew();
                    _logger.LogInformation(
                        "LinkMetadata.Model.Build {operation} {phase} {force} {outcome}",
                        "update", "modelBuild", force, "started");

                    sql = "SELECT * FROM \"TDM_CLASS\"";
                    var arClass = ReadRequiredResourceRows(con, provider, sql);

                    sql = "SELECT * FROM \"TDM_CLASS_DESCRIPTION\"";
                    var arClassDesc = ReadRequiredResourceRows(con, provider, sql);

                    sql = "SELECT * FROM \"GO_CLASS_SCRIPTS\"";
                    var arClassSql = ReadRequiredResourceRows(con, provider, sql);

                    sql = "SELECT * FROM \"GO_DB_VERSION\"";
                    var arClassData = ReadRequiredResourceRows(con, provider, sql);

                    sql = "SELECT * FROM \"GO_COLUMN_SETTINGS\"";
                    var classColumnSettings = ReadRequiredResourceRows(con, provider, sql);

                    sql = "SELECT * FROM \"TDM_CLASS_HIERARCHY\"";
                    var classHierarchy = ReadRequiredResourceRows(con, provider, sql);

                    sql = "select  P.\"PROJECTION_ID\", P.\"CLASS_ID\", P.\"QUERY_ID\", P.\"PROJECTION_NAME\", P.\"SEPARATOR\", D.\"COL_NAME\", D.\"COL_ORDER\" " +
                         "FROM \"TDM_PROJECTION\" P, \"TDM_PROJECTION_DESCR\" D " +
                         "WHERE P.\"PROJECTION_ID\" = D.\"PROJECTION_ID\" " +
                         "ORDER BY P.\"PROJECTION_ID\", D.\"COL_ORDER\"";
                    var arProjections = ReadRequiredResourceRows(con, provider, sql);

                    sql = "select C.*, L.\"CLASS_TYPE\" FROM \"TDM_CLASS_COMPOSITION\" C, \"TDM_CLASS\" L WHERE C.\"CLASS_ID\" = L.\"CLASS_ID\" ";
                    var arComposition = ReadRequiredResourceRows(con, provider, sql);

                    // All required tables are passed in one call; an error in any of the reads
                    // above has already aborted the build.
                    classManager = ClassManager.BuildClassManager(languageData, arClass, arClassDesc,
                        arClassSql, arClassData, arKeys, classColumnSettings, classHierarchy, arProjections, arComposition, iconDict);

                    // An empty model is treated as unavailable data, so UpdateData reports a
                    // retryable failure and nothing is committed.
                    if (classManager.AllClasses.Count == 0)
                        throw new LinkMetadataUnavailableException();

                    // The fresh model takes the current flags, as the restored path does.
                    classManager.UseSvgIcons = useSvgIcons;
                    classManager.UseSqlFunctions = useSqlFunctions;

                    // Two suffixes are appended, SVG first and SQL functions second. For example,
                    // version "V" with SVG on and SQL functions off becomes "V.TRUE.FALSE".
                    if (useSvgIcons)
                        classManager.Version = classManager.Version + ".TRUE";
                    else
                        classManager.Version = classManager.Version + ".FALSE";

                    if (useSqlFunctions)
                        classManager.Version = classManager.Version + ".TRUE";
                    else
                        classManager.Version = classManager.Version + ".FALSE";

                    // Logged together with the class count of the finished model.
                    buildStopwatch.Stop();
                    _logger.LogInformation(
                        "LinkMetadata.Model.Build {operation} {phase} {force} {outcome} {durationMs} {classCount}",
                        "update", "modelBuild", force, "complete",
                        buildStopwatch.ElapsedMilliseconds, classManager.AllClasses.Count);
                }

                // Build profile cards
                if (regenerateProfileCards)
                {
                    // Old stored cards are removed before new ones are written, so keys of cards
                    // that no longer exist do not linger.
                    PersistOptional(() => repo.DeleteByPrefix("ProfileCard-"));

                    sql = "SELECT * FROM \"GO_PC_OPTIONS\"";
                    var arOptions = ReadRequiredResourceRows(con, provider, sql);

                    sql = "select T.*, M.\"NAME\" FROM \"GO_PC_TABS\" T, \"GO_PC_MODES\" M WHERE T.\"PAR_TAB\" = M.\"ID\"";
                    var arTabs = ReadRequiredResourceRows(con, provider, sql);
                    sql = "SELECT * FROM \"GO_PC_MODES\"";
                    var arModes = ReadRequiredResourceRows(con, provider, sql);
                    sql = "select R.* FROM \"GO_PC_RIGHTS\" R, \"GO_PC_DATA\" D WHERE R.\"CONTROL_ID\" = D.\"CONTROL_ID\"";
                    var arRightsMappings = ReadRequiredResourceRows(con, provider, sql);
                    sql = "SELECT \"OBJECT_ID\", \"GROUP_NAME\" FROM \"AUTH_GROUPS\"";
                    var arAuthGroups = ReadRequiredResourceRows(con, provider, sql);
                    sql = "select S.\"GO_ID\", S.\"GO_VALUE\", C.* FROM \"TN_SYSTEM_SETTINGS\" S, \"TN_GENERIK\" C WHERE S.\"OBJECT_ID\" = C.\"OBJECT_ID\"";
                    var arGeneric = ReadRequiredResourceRows(con, provider, sql);

                    // Finds the profile card entries whose lookups need images; the loop below
                    // fills their image lists.
                    var cacheImages = PcManager.FindImagesToCache(classManager, arKeys, iconDict);

                    foreach (var key in cacheImages.Keys)
                    {
                        var cache = cacheImages[key];

                        if (cache.Lookups is not null &&
                            cache.Lookups.Count > 0)
                        {
                            foreach (var lookup in cache.Lookups)
                            {
                                // Lookups without a class id are skipped.
                                if (lookup.LookupClassId is null)
                                    continue;

                                // Lookups whose class is missing from the model are skipped.
                                var cls = classManager.GetClass((int)lookup.LookupClassId);
                                if (cls is null)
                                    continue;

                                try
                                {
                                    // The table name is quoted before it is embedded in the query.
                                    sql = "SELECT * FROM " + ConnectionManager.QuoteIdentifier(cls.TableName);
                                    var arData = ConnectionManager.ReadCollection(con, provider, sql);

                                    for (int i = 0; i < arData.Count; i++)
                                    {
                                        var ht = (Hashtable)arData[i];

                                        if (ht is null ||
                                            !ht.ContainsKey("TDM_IMAGE") ||
                                            !ht.ContainsKey("TDM_NAME") ||
                                            !ht.ContainsKey("OBJECT_ID"))
                                            continue;

                                        // A non-numeric OBJECT_ID throws, and the catch below
                                        // skips the rest of this lookup's rows.
                                        var objectId = Convert.ToInt32(ht["OBJECT_ID"]);
                                        var icon = ht["TDM_IMAGE"]?.ToString() ?? string.Empty;
                                        var key3 = ht["TDM_NAME"]?.ToString() ?? string.Empty;
                                        // SVG icons for lookup values are keyed "LKP_" + class
                                        // name + "_" + TDM_NAME, such as LKP_Status_Open, and only
                                        // order 1 is used.
                                        var so = "LKP_" + cls.Name + "_" + key3;

                                        string svg = null;

                                        if (iconDict.TryGetValue(so, out Dictionary<int, string> value) && value.TryGetValue(1, out var icon3))
                                            svg = icon3;

                                        // A blank image name becomes null.
                                        if (string.IsNullOrWhiteSpace(icon))
                                            icon = null;

                                        var imageCacheItem = new ImageCacheItem()
                                        {
                                            IconName = icon,
                                            SvgName = svg,
                                            Key = key3,
                                            ObjectId = objectId
                                        };

                                        // The list is created on first use, so a lookup with no
                                        // matching rows keeps its earlier value.
                                        lookup.ImageCacheItems ??= new List<ImageCacheItem>();

                                        lookup.ImageCacheItems.Add(imageCacheItem);
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    // Cards are built from the model, the language data, the fetched rows and the
                    // image cache filled above.
                    pcManager = PcManager.BuildProfileCards(classManager, languageData, arKeys,
                        arOptions, arTabs, arModes, arRightsMappings, arAuthGroups,
                        arGeneric, iconDict, cacheImages);

                    var lstKeys = new List<ProfileCardNames>();

                    // Each card is stamped with the cache time and the SVG flag before it is
                    // stored under "ProfileCard-" plus its version.
                    for (int i = 0; i < pcManager.AllCards.Count; i++)
                    {
                        pcManager.AllCards[i].LastCached = DateTime.Now;
                        pcManager.AllCards[i].UseSvg = useSvgIcons;
                        var key = "ProfileCard-" + pcManager.AllCards[i].GetVersion();
                        lstKeys.Add(new ProfileCardNames() { CardName = key });
                        var card = pcManager.AllCards[i];
                        // Cards are stored one by one, matching how the restore path reads them by
                        // name.
                        PersistOptional(() => repo.SetItem(key, typeof(ProfileCard), card));
                    }

                    // The cards are taken out so that PcManager is persisted without them, which
                    // is the shape the restore path expects.
                    var profileCards = pcManager.AllCards.ToList();
                    pcManager.AllCards.Clear();
                    try
                    {
                        PersistOptional(() => repo.SetItem(typeof(PcManager), pcManager));
                        PersistOptional(() => repo.SetItem(ProfileCardNamesKey, typeof(List<ProfileCardNames>), lstKeys));
                    }
                    finally
                    {
                        // Restored in finally, so the candidate keeps its full card list whatever
                        // happens to the writes.
                        pcManager.AllCards.AddRange(profileCards);
                    }
                }

                // Build menus
                if (createManager || regenerateMenus)
                {
                    // The root menu query comes from the client bridge, with a built-in default as
                    // fallback.
                    sql = GetRootMenuItemsSql();
                    var arRootMenuItems = ReadRequiredResourceRows(con, provider, sql);
                    // Built from rows read as required, so a failed read aborts the build.
                    menuManager = MenuManager.CreateRootMenuitems(arRootMenuItems);
                    PersistOptional(() => repo.SetItem(typeof(MenuManager), menuManager));
                }

                // Build lookup data
                if (regenerateLookups)
                {
                    // Only TDM_CLASS rows with CLASS_TYPE 5 are read as lookup tables.
                    sql = "select \"CLASS_ID\", \"TABLE_NAME\" FROM \"TDM_CLASS\" WHERE \"CLASS_TYPE\" = 5 ORDER BY \"CLASS_ID\"";
                    var arClasses = ReadRequiredResourceRows(con, provider, sql);

                    lookupClassManager = new LookupClassManager()
                    {
                        LookupClasses = BuildLookupTables(con, classManager, languageData, arClasses),
                        LastUpdated = DateTime.Now
                    };

                    // An empty lookup set is not persisted, so the next hydrated start rebuilds
                    // the lookups.
                    if (lookupClassManager.LookupClasses.Count > 0)
                        PersistOptional(() => repo.SetItem(typeof(LookupClassManager), lookupClassManager));
                }

                // Update seltavan database and website settings accordingly
                try
                {
                    // Writes the application version into the common settings; any failure is
                    // ignored and does not affect the candidate.
                    sql = "UPDATE \"GO_COMMON_SETTINGS\" SET \"VALUE\" = @version WHERE \"APPLICATION\" = 'IXVONIXClient' AND \"SECTION\" = 'WEB' AND \"KEY\" = 'CurrentVersion'";
                    List<IDataParameter> pars = new List<IDataParameter>() {
                        ConnectionManager.CreateParameter("@version", DbType.String, PririDex.Common.Constants.Version.Value.Length, ParameterDirection.Input, "VALUE", PririDex.Common.Constants.Version.Value)
                    };
                    ConnectionManager.ExecuteCommand(con, PririDex.Common.Enum.Provider.SQLSERVER, sql, false, false, pars);
                }
                catch { }

                try
                {
                    // The same version goes into the system settings of the S_Parameter class;
                    // this write is also best effort.
                    sql = "UPDATE TN_SYSTEM_SETTINGS SET \"GO_VALUE\" = @version WHERE GO_APPLICATION = 'IXVONIXClient' AND GO_SECTION = 'WEB' AND GO_KEY = 'CurrentVersion' AND CLASS_ID IN (SELECT CLASS_ID FROM TDM_CLASS WHERE CLASS_NAME = 'S_Parameter')";
                    List<IDataParameter> pars = new List<IDataParameter>() {
                        ConnectionManager.CreateParameter("@version", DbType.String, PririDex.Common.Constants.Version.Value.Length, ParameterDirection.Input, "GO_VALUE", PririDex.Common.Constants.Version.Value)
                    };
                    ConnectionManager.ExecuteCommand(con, PririDex.Common.Enum.Provider.SQLSERVER, sql, false, false, pars);
                }
                catch { }
            }

            // Computed after all restore and rebuild decisions; with everything restored, both
            // flags are false.
            doResetProfileCardCaches = createManager || regenerateProfileCards;
            doResetLanguageCaches = createManager || regenerateLanguages;

            // The commit action is kept by the coordinator; per the method summary, it runs only
            // after the candidate has been published.
            return new LinkMetadataModelCandidate(classManager, () =>
        {
            // Every manager reference is replaced together, as the coordinator publishes one
            // revision.
            _clsManager = classManager;
            _pcManager = pcManager;
            // Drops the sort-column loader, so the next request loads against the new model.
            _numericTextSortColumns = null;
            _menuManager = menuManager;
            _languageData = languageData;
            _lkpClassMngr = lookupClassManager;

            // Profile card SQL caches are cleared only when cards or the model were rebuilt.
            if (doResetProfileCardCaches)
            {
                _pcObjectDataRtcColumns.Clear();
                _pcObjectDataRtcSql.Clear();
                _pcObjectDataSql.Clear();
            }

            // Sorted language data is dropped so that it is recomputed from the new languages.
            if (doResetLanguageCaches)
            {
                SortedLanguageData = null;
                SortedLanguageDataHash = null;
            }

            // Database parameters and the mapping response are cleared on a forced refresh or a
            // new model.
            if (force || createManager)
            {
                DatabaseParameter.Clear();
                BaCopMappingResponse = null;
            }
        });
        }

        /// <summary>
        /// Reads each lookup table and builds one LookupClass per known class id. A table with no
        /// rows, an unknown class or a duplicate id is skipped.
        /// </summary>
        private Dictionary<int, LookupClass> BuildLookupTables(IDbConnection con, ClassManager clsManager, LanguageData languageData, ArrayList arLookupTables)
        {
            var lstLookupClasses = new Dictionary<int, LookupClass>();

            // Each table has its own try block, so an error loses that table, or the rest of its
            // rows, but not the other tables.
            for (int i = 0; i < arLookupTables.Count; i++)
            {
                try
                {
                    var hsCls = (Hashtable)arLookupTables[i];

                    if (hsCls is not null &&
                        hsCls.ContainsKey("CLASS_ID") &&
                        hsCls.ContainsKey("TABLE_NAME"))
                    {
                        // The table name is quoted before it is embedded.
                        var sql = "SELECT * FROM " + ConnectionManager.QuoteIdentifier(hsCls["TABLE_NAME"].ToString());
                        var arData = ConnectionManager.ReadCollection(con, ConnectionManager.GetProvider(), sql);

                        // Tables without rows produce no LookupClass at all.
                        if (arData.Count > 0)
                        {
                            // The class id is taken from the TDM_CLASS row and resolved against
                            // the model being built.
                            var intClsId = int.Parse(hsCls["CLASS_ID"].ToString());
                            var cls = clsManager.GetClass(intClsId);

                            // The first table for a class wins; a later table mapping to the same
                            // id is ignored.
                            if (cls is not null && !lstLookupClasses.ContainsKey(cls.Id))
                            {
                                var lut = new LookupClass()
                                {
                                    RefClass = cls,
                                    Items = new List<LookupItem>()
                                };

                                // Added before its items, so an error partway through the rows
                                // leaves a partially filled lookup.
                                lstLookupClasses.Add(cls.Id, lut);

                                for (int j = 0; j < arData.Count; j++)
                                {
                                    var ht = (Hashtable)arData[j];

                                    if (ht is not null &&
                                        ht.ContainsKey("CLASS_ID") &&
                                        ht.ContainsKey("OBJECT_ID"))
                                    {
                                        // The item's class id comes from the data row itself and
                                        // is also used for the language key below.
                                        intClsId = int.Parse(ht["CLASS_ID"].ToString());
                                        var id = int.Parse(ht["OBJECT_ID"].ToString());

                                        var lookupItem = new LookupItem
                                        {
                                            ClassId = intClsId,
                                            ObjectId = id
                                        };

                                        if (ht.ContainsKey("TDM_IMAGE"))
                                            lookupItem.Image = ht["TDM_IMAGE"].ToString();

                                        if (ht.ContainsKey("TDM_NAME"))
                                            lookupItem.Key = ht["TDM_NAME"].ToString();

                                        if (ht.ContainsKey("DESCRIPTION"))
                                            lookupItem.Description = ht["DESCRIPTION"].ToString();

                                        // Only items with a key can get a translated description.
                                        if (!string.IsNullOrEmpty(lookupItem.Key))
                                        {
                                            // The caption is looked up under "classId.key". For
                                            // example, class 120 with key "Open" uses "120.Open".
                                            var lang = languageData.GetLanguageItem(9, intClsId.ToString() + "." + lookupItem.Key);

                                            // A found caption replaces the DESCRIPTION column.
                                            if (lang is not null)
                                                lookupItem.Description = lang.Caption;
                                        }

                                        lut.Items.Add(lookupItem);
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // Keyed by class id; empty when no lookup table produced items.
            return lstLookupClasses;
        }

        /// <summary>
        /// Clean up drag and drop temp directory.
        /// </summary>
        private void CleanUpDragDropDir()
        {
            // Asks the client bridge to run its drag-and-drop cleanup, passing an empty body; the
            // response is not used.
            string strBody = "";
            string strUser = "";

            LinkMetadataIdentity.Read(_config, _connectionString);
            // Runs during every UpdateData, before links are fetched.
            ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _config, strBody, string.Empty, " /DDCLEANUP", string.Empty, "FALSE", ref strUser);
        }

        /// <summary>
        /// Get root menu SQL statement to use.
        /// </summary>
        /// <returns>Root menu SQL statement</returns>
        private string GetRootMenuItemsSql()
        {
            // Asks the client bridge for the root menu SQL and falls back to a fixed query.
            string strBody = "";
            string strUser = "";

            // The request is an XML document with an empty ROOTMENUITEMS element.
            strBody += "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
            strBody += "<ROOTMENUITEMS>" + Environment.NewLine;
            strBody += "</ROOTMENUITEMS>" + Environment.NewLine;

            LinkMetadataIdentity.Read(_config, _connectionString);
            // The reply is expected to be XML with a QUERYSQL/SQL node holding Base64-encoded
            // UTF-8 SQL.
            strBody = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _config, strBody, string.Empty, " /DUMMY", string.Empty, "FALSE", ref strUser);

            var sql = string.Empty;
            try
            {
                // Unparsable XML or invalid Base64 is swallowed, which leads to the default query
                // below.
                var doc = new XmlDocument();
                doc.LoadXml(strBody);
                var nodePath = doc.SelectSingleNode("QUERYSQL/SQL");

                if (nodePath != null)
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(nodePath.InnerXml));
            }
            catch { }

            // A missing or blank answer falls back to the fixed query.
            if (string.IsNullOrWhiteSpace(sql))
            {
                // Created default menu SQL
                sql = "SELECT M.*, I.*  FROM TN_MENUDEFINITION M, TDM_LINKS_01475 L, TN_MENUITEMS I WHERE I.OBJECT_ID = L.OBJECT_ID2 AND M.OBJECT_ID = L.OBJECT_ID2 AND L.OBJECT_ID1 IN (select OBJECT_ID FROM TN_MENUDEFINITION WHERE CLASS_ID = (SELECT CLASS_ID FROM TDM_CLASS WHERE CLASS_NAME = 'MenuBars') AND CN_PROFILENAME = 'Kundenprofil' AND CN_TDM_NAME = 'Hauptmenü') ORDER BY L.GO_ORDER";
            }
            // The result always holds some SQL, either from the bridge or the default.
            return sql;
        }

        /// <summary>
        /// Get all the demanded linked classes.
        /// </summary>
        private void GetPossibleLinks()
        {
            // Records the step reached, so the catch can categorise failures as transport, parse
            // or publish.
            var phase = "globalWarmup";
            var totalStopwatch = Stopwatch.StartNew();
            var bridgeMs = 0L;
            var parseMs = 0L;
            var admitStarted = 0L;
            // Stays at -1 when the fetch callback never runs, which the logging below treats as a
            // hydrated snapshot.
            var fetchedCount = -1;

            _logger.LogInformation(
                "LinkMetadata.GlobalWarmup {operation} {phase} {mode} {scope} {outcome}",
                "globalWarmup", phase, "normal", "global", "started");

            try
            {
                // Build and publish a new model snapshot when the SQL model changes.
                var capture = _linkMetadataCoordinator.EnsureScope(0, 0, false, candidate =>
                {
                    // The request is an XML document with an empty POSSIBLELINKS element.
                    var strBody = "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine +
                        "<POSSIBLELINKS>" + Environment.NewLine + "</POSSIBLELINKS>" + Environment.NewLine;

                    var strUser = string.Empty;

                    phase = "bridge";
                    var bridgeStopwatch = Stopwatch.StartNew();
                    try
                    {
                        // The bridge call gets a timeout argument of 180; its response replaces
                        // the request body.
                        strBody = ClientCom.HandleXMLDocument(
                            log4net.LogManager.GetLogger("HandleXMLDocument"), _config,
                            strBody, string.Empty, " /DUMMY", string.Empty, "FALSE", ref strUser, 180);
                    }
                    finally
                    {
                        bridgeStopwatch.Stop();
                        bridgeMs = bridgeStopwatch.ElapsedMilliseconds;
                    }
                    _logger.LogInformation(
                        "LinkMetadata.Fetch.Bridge {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {bridgeMs} {outcome}",
                        "globalWarmup", phase, "normal", "global", 0, 0, bridgeMs, "returned");

                    phase = "parse";
                    var parseStopwatch = Stopwatch.StartNew();
                    // The parser is told whether the bridge returned a user name.
                    var parsed = Views.ParsePossibleLinksResponse(strBody, !string.IsNullOrWhiteSpace(strUser));
                    // Only links whose parent class exists in the candidate model are kept.
                    var entries = new List<LinkedClass>();
                    foreach (var entry in parsed)
                        if (candidate.ClassManager.GetClass(entry.ParentId) != null)
                            entries.Add(entry);
                    parseStopwatch.Stop();
                    parseMs = parseStopwatch.ElapsedMilliseconds;
                    fetchedCount = entries.Count;
                    // Marks the end of parsing, so the admit time covers only the coordinator's
                    // handling after the callback returns.
                    admitStarted = Stopwatch.GetTimestamp();
                    return entries;
                });

                phase = "admit";
                // Without a fetch, the count comes from the captured snapshot and excludes entries
                // marked ShowRecycled.
                var entryCount = fetchedCount >= 0
                    ? fetchedCount
                    : capture.Cache.Snapshot(false).Count(entry => !entry.ShowRecycled);
                if (fetchedCount >= 0)
                {
                    // Measured from the end of parsing until EnsureScope returned.
                    var admitMs = (long)Stopwatch.GetElapsedTime(admitStarted).TotalMilliseconds;
                    _logger.LogInformation(
                        "LinkMetadata.Fetch.Admit {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {parseMs} {admitMs} {outcome} {entryCount} {complete}",
                        "globalWarmup", phase, "normal", "global", 0, 0, parseMs, admitMs,
                        fetchedCount == 0 ? "empty" : "complete", fetchedCount, true);
                }
                // The outcome reads "hydrated" when the snapshot already existed and "finished"
                // after a fetch.
                _logger.LogInformation(
                    "LinkMetadata.GlobalWarmup {operation} {phase} {mode} {scope} {outcome} {durationMs} {entryCount}",
                    "globalWarmup", "globalWarmup", "normal", "global",
                    fetchedCount < 0 ? "hydrated" : "finished", totalStopwatch.ElapsedMilliseconds, entryCount);
            }
            catch (Exception ex)
            {
                // Bridge failures get an extra entry carrying the bridge timing.
                if (phase == "bridge")
                {
                    _logger.LogWarning(
                        "LinkMetadata.Fetch.Bridge {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {bridgeMs} {outcome} {errorType} {errorCategory}",
                        "globalWarmup", phase, "normal", "global", 0, 0, bridgeMs, "failed",
                        ex.GetType().Name, "bridgeTransport");
                }
                // The phase decides the category. Bridge maps to bridgeTransport, parse to
                // bridgeParse, and anything else, including failures before the callback ran, to
                // cachePublish.
                var category = phase == "bridge" ? "bridgeTransport"
                    : phase == "parse" ? "bridgeParse"
                    : "cachePublish";
                _logger.LogWarning(
                    "LinkMetadata.GlobalWarmup {operation} {phase} {mode} {scope} {outcome} {durationMs} {entryCount} {errorType} {errorCategory}",
                    "globalWarmup", phase, "normal", "global", "failed",
                    totalStopwatch.ElapsedMilliseconds, 0, ex.GetType().Name, category);
                // Only a changed deployment is rethrown, and UpdateData passes it on; other
                // failures are logged here.
                if (ex is LinkMetadataDeploymentChangedException)
                    throw;
                _logger.LogWarning(
                    "LinkMetadata.Exception.Suppressed {operation} {phase} {swallowed} {errorType} {errorCategory} {outcome}",
                    "globalWarmup", phase, true, ex.GetType().Name, category, "retryable");
                // Other failures do not fail the update; the log message states that link pairs
                // will then be fetched on demand.
                log4net.LogManager.GetLogger(typeof(StaticSeltavanResourcesService)).Error("Startup POSSIBLELINKS population failed - link pairs will be fetched on demand.", ex);
            }
        }

        internal LinkMetadataCapture GetLinkMetadataCapture()
        {
            // Returns the coordinator's current capture; LinkedClasses and LinkedClassCache both
            // read from it.
            return _linkMetadataCoordinator.GetCapture();
        }


        internal LinkMetadataCapture EnsureLinkMetadataScope(int parentId, int childId, bool showRecycled,
            Func<LinkMetadataCapture, IReadOnlyList<LinkedClass>> fetch)
        {
            // Passes a scoped request straight to the coordinator, with the caller's fetch
            // delegate; GetPossibleLinks makes the same call with scope 0, 0.
            return _linkMetadataCoordinator.EnsureScope(parentId, childId, showRecycled, fetch);
        }
    }
}
