/*
 * Per-token cache of view state. Cache maps session tokens to UserSession objects, each session
 * maps database view names to ViewData, and ViewData memoizes asynchronously loaded columns and
 * class ids plus total item counts. GetViewData never creates entries, while CreateViewData
 * creates the missing session and view with GetOrAdd. Removing views calls the action registered
 * through SetRemoveView, which receives the view name and hit table.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Dynamic;
using PririDex.Common.Database;
using Column = PririDex.Common.Database.Column;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using PririDex.Common.Objects.Query;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.Common.Services.ViewCache;

public class Cache
{
    /// <summary>
    /// This stays null until SetRemoveView runs, and RemoveView does nothing until then.
    /// </summary>
    private Action<string, string>? _removeView;
    private readonly ConcurrentDictionary<string, UserSession> _sessions = new();

    public void SetRemoveView(Action<string, string> removeView)
    {
        _removeView = removeView;
    }

    public void RemoveView(string dbViewName, string hitTable)
    {
        _removeView?.Invoke(dbViewName, hitTable);
    }

    public ViewData? GetViewData(string token, string dbViewName)
    {
        return GetViewData(token, dbViewName, false);
    }

    public ViewData? CreateViewData(string token, string dbViewName)
    {
        return GetViewData(token, dbViewName, true);
    }

    /// <summary>
    /// With force false, this only looks up existing entries. With force true, it creates what is
    /// missing, so CreateViewData returns non-null whenever the token and view name are not blank.
    /// </summary>
    private ViewData? GetViewData(string token, string dbViewName, bool force)
    {
        ViewData? viewData = null;
        var session = GetSession(token, force);
        if (session != null) viewData = session.GetViewData(dbViewName, force);
        return viewData;
    }

    /// <summary>
    /// A blank token or view name returns quietly. With releaseDatabaseObjects false, the entry is
    /// dropped without invoking the callback.
    /// </summary>
    public void RemoveViewData(string token, string dbViewName, bool releaseDatabaseObjects = true)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        if (string.IsNullOrWhiteSpace(dbViewName)) return;
        if (_sessions.TryGetValue(token, out var session)) session.RemoveViewData(dbViewName, releaseDatabaseObjects);
    }

    public void RemoveAllViewData(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        if (_sessions.TryGetValue(token, out var session)) session.RemoveViews();
    }

    /// <summary>
    /// Blank tokens never get sessions. GetOrAdd gives every concurrent creator for one token the
    /// same UserSession, even if the factory runs more than once.
    /// </summary>
    private UserSession? GetSession(string token, bool force)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        // Fast path: existing session
        if (_sessions.TryGetValue(token, out var existing))
            return existing;

        if (!force)
            return null;

        // Create only if missing, atomically
        return _sessions.GetOrAdd(token, sessionToken =>
            new UserSession(this) { Token = sessionToken });
    }

    public void RemoveSession(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        // The session leaves the dictionary before its views are released, so later lookups cannot
        // reach it.
        _sessions.TryRemove(token, out var session);
        session?.RemoveViews();
    }
}

public class UserSession
{
    /// <summary>
    /// This is handed to each ViewData created here, so their RemoveView calls reach the owning
    /// Cache's callback.
    /// </summary>
    private Cache _cache;

    public UserSession(Cache c)
    {
        _cache = c;
        Token = string.Empty;
        Views = new ConcurrentDictionary<string, ViewData>();
    }

    public string Token { get; set; }
    private ConcurrentDictionary<string, ViewData> Views { get; }

    public void RemoveViewData(string dbViewName, bool releaseDatabaseObjects = true)
    {
        if (string.IsNullOrWhiteSpace(dbViewName)) return;
        if (Views.TryRemove(dbViewName, out var viewData) && releaseDatabaseObjects) viewData.RemoveView();
    }

    public void RemoveViews()
    {
        // Keys is a snapshot, so views added during the loop are skipped. Each view still present
        // is removed and released.
        foreach (var viewData in Views.Keys) RemoveViewData(viewData);
    }

    /// <summary>
    /// Same lookup-or-create pattern as Cache.GetSession. A new ViewData gets this session's Token
    /// and the shared Cache.
    /// </summary>
    public ViewData? GetViewData(string dbViewName, bool force)
    {
        if (string.IsNullOrWhiteSpace(dbViewName)) return null;

        // fast path
        if (Views.TryGetValue(dbViewName, out var existing))
            return existing;

        if (!force)
            return null;

        // atomic create (avoids race)
        return Views.GetOrAdd(dbViewName, name =>
            new ViewData(_cache)
            {
                DbViewName = name,
                Token = Token
            });
    }
}

public class ViewData
{
    private Cache _cache;
    /// <summary>
    /// Loaders are keyed by (view name, sub-view name). Storing a Lazy&lt;Task&gt; lets concurrent
    /// callers share one in-flight load.
    /// </summary>
    private readonly ConcurrentDictionary<(string ViewName, string SubViewName), Lazy<Task<List<Column>?>>>
        _missingColumns;

    private readonly ConcurrentDictionary<string, int> _totalItemCounts;
    private readonly object _classIdsLock;
    /// <summary>
    /// Guarded by _classIdsLock. When it is null, the next GetClassIdsAsync call starts a fresh
    /// load.
    /// </summary>
    private Lazy<Task<List<int>?>>? _classIds;

    public ViewData(Cache c)
    {
        _cache = c;
        _missingColumns = new ConcurrentDictionary<(string ViewName, string SubViewName), Lazy<Task<List<Column>?>>>();
        _totalItemCounts = new ConcurrentDictionary<string, int>();
        _classIdsLock = new object();
        LastUpdate = DateTime.Now;
        Created = DateTime.Now;
        ViewName = string.Empty;
        DbViewName = string.Empty;
        Token = string.Empty;
    }

    public DateTime LastUpdate { get; set; }
    public DateTime Created { get; set; }
    public string ViewName { get; set; }
    public string DbViewName { get; set; }
    public string Token { get; set; }
    public string HitTable { get; set; }
    public List<ColumnType>? ColumnTypes { get; set; }
    public List<ExpandoObject>? Data { get; set; }
    public ArrayList? Columns { get; set; }
    public ArrayList? Types { get; set; }
    public OpenViewAdvancedDtsRequest? OpenViewAdvancedDtsRequest { get; set; }
    public string? Sql { get; set; }
    public List<string>? SubSqls { get; set; }
    public List<GridViewColumn>? ViewSettings { get; set; }
    public ViewSettingsObject? ViewSettingsObject { get; set; }

    /// <summary>
    /// Only the Lazy stored by GetOrAdd runs, so racing callers trigger one loadAsync call and
    /// await the same Task. A null result or an exception evicts the entry, but only if the key
    /// still maps to this same Lazy, so a newer loader survives. Example: two calls race for
    /// ("V","S"), the load returns null, both get null, and the third call loads again.
    /// </summary>
    public async Task<List<Column>?> GetMissingColumnsAsync(string viewName, string subViewName,
        Func<Task<List<Column>?>> loadAsync)
    {
        var key = (viewName, subViewName);
        var loader = new Lazy<Task<List<Column>?>>(loadAsync, LazyThreadSafetyMode.ExecutionAndPublication);
        var cachedLoader = _missingColumns.GetOrAdd(key, loader);

        try
        {
            var missingColumns = await cachedLoader.Value;
            if (missingColumns == null)
                _missingColumns.TryRemove(new KeyValuePair<
                    (string ViewName, string SubViewName), Lazy<Task<List<Column>?>>>(key, cachedLoader));

            return missingColumns;
        }
        catch
        {
            _missingColumns.TryRemove(
                new KeyValuePair<(string ViewName, string SubViewName), Lazy<Task<List<Column>?>>>(key, cachedLoader));
            throw;
        }
    }

    public async Task<List<int>?> GetClassIdsAsync(Func<Task<List<int>?>> loadAsync)
    {
        Lazy<Task<List<int>?>> cachedLoader;
        lock (_classIdsLock)
        {
            // An existing loader is reused, so loadAsync is only used when none is cached.
            _classIds ??= new Lazy<Task<List<int>?>>(loadAsync, LazyThreadSafetyMode.ExecutionAndPublication);
            cachedLoader = _classIds;
        }

        try
        {
            var classIds = await cachedLoader.Value;
            if (classIds == null) ClearClassIdsIfCurrent(cachedLoader);

            return classIds;
        }
        catch
        {
            ClearClassIdsIfCurrent(cachedLoader);
            throw;
        }
    }

    /// <summary>
    /// The reference check stops an old null or failed load from erasing a loader created after
    /// ClearTotalItemCounts.
    /// </summary>
    private void ClearClassIdsIfCurrent(Lazy<Task<List<int>?>> loader)
    {
        lock (_classIdsLock)
        {
            if (ReferenceEquals(_classIds, loader))
                _classIds = null;
        }
    }

    /// <summary>
    /// Counts are keyed by a caller-chosen request string, and SetTotalItemCount overwrites earlier
    /// values.
    /// </summary>
    public bool TryGetTotalItemCount(string requestKey, out int totalItemCount)
    {
        return _totalItemCounts.TryGetValue(requestKey, out totalItemCount);
    }

    public void SetTotalItemCount(string requestKey, int totalItemCount)
    {
        _totalItemCounts[requestKey] = totalItemCount;
    }

    public void ClearTotalItemCounts()
    {
        // Also drops the cached class ids, so the next GetClassIdsAsync call reloads. Callers
        // already awaiting the old loader still get its result.
        _totalItemCounts.Clear();
        lock (_classIdsLock)
        {
            _classIds = null;
        }
    }

    /// <summary>
    /// Sends this view's DbViewName and HitTable to the cache's registered callback, if one is set.
    /// </summary>
    public void RemoveView()
    {
        _cache.RemoveView(DbViewName, HitTable);
    }
}
