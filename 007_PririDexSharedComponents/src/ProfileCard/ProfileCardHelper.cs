using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Api.Objects;
using PririDex.SharedComponents.ProfileCard.Model;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Web;
using Sentry;
using PririDex.Common;

namespace PririDex.SharedComponents.ProfileCard;

/// <summary>
/// Absract Helper class for Controls of the type of Profile card. Contains all the methods related to the Lookups
/// </summary>
public abstract class ProfileCardHelper
{
    // Глобальный кэш Lookup-ов, читает таблицу лишь 1 раз и раздает всем ProfileCard компонентам (АТОМАРНЫЙ КЭШ)
    private static readonly ConcurrentDictionary<int, Lazy<Task<List<LookupComboItemModel>>>> _lookupTables = new();

    /// <summary>
    /// Loads the Lookup data for the specified class ID.
    /// </summary>
    /// <param name="stateProvider">The state provider providing an HttpClient and authentication information.</param>
    /// <param name="classId">The class ID for which to load the lookup list.</param>
    /// <returns>A list of LookupComboItemModel objects representing the looked up data, or null if not found.</returns>
    public static Task<List<LookupComboItemModel>?> GetLookupListAsync(IAccountManagement stateProvider, int classId)
    {
        // The Lazy with ExecutionAndPublication makes concurrent callers for the same classId
        // share one load task. A failed fetch or a faulted task is evicted so a later call reloads;
        // other results stay cached for that classId until the process restarts. Only the first caller's
        // stateProvider and token are used for the load.
        return _lookupTables.GetOrAdd(classId, id => new Lazy<Task<List<LookupComboItemModel>?>>(
            () => LoadLookupListAsync(stateProvider, id),
            LazyThreadSafetyMode.ExecutionAndPublication
        )).Value;
    }

    private static async Task<List<LookupComboItemModel>?> LoadLookupListAsync(IAccountManagement stateProvider, int classId)
    {
        // The transaction is bound to the scope so breadcrumbs and spans made during the load
        // attach to it.
        ITransactionTracer lookupSpan = SentrySdk.StartTransaction("lookup-list.load", "http.client");

        SentrySdk.ConfigureScope(scope =>
        {
            scope.Transaction = lookupSpan;
        });

        try
        {
            var cm = stateProvider.GetClassManager();
            // A null class manager or unknown class yields null without an HTTP call; this null is
            // cached like any other result.
            if (cm == null)
                return null;

            Class classObj = await cm.GetClassAsync(classId);
            if (classObj is null)
                return null;

            string tableName = classObj.Name ?? "";
            // The table name is URL-encoded; with a null Name the lookupName parameter is empty.
            string lookupUrl = stateProvider.GetHttpClient().BaseAddress?.ToString() +
                               $"OpenLookup/GetLookupByName?lookupName={HttpUtility.UrlEncode(tableName)}";
            // The token is appended only to the request URL, while the breadcrumb below records
            // lookupUrl, so the token stays out of telemetry.
            string url = lookupUrl + $"&token={HttpUtility.UrlEncode(stateProvider.GetTokenId())}";

            SentrySdk.AddBreadcrumb(
                $"Fetching lookup list: classId={classId}, name={tableName}",
                "lookup",
                data: new Dictionary<string, string>
                {
                    ["classId"] = classId.ToString(),
                    ["url"] = lookupUrl
                });

            SeltavanObjects? data;
            // Network, non-success and JSON errors all collapse to null here rather than faulting
            // the shared cached task.
            try
            {
                using var msg = await LookupRequestGate.GetAsync(stateProvider.GetHttpClient(), url);
                if (!msg.IsSuccessStatusCode)
                    _lookupTables.TryRemove(classId, out _);
                data = msg.IsSuccessStatusCode
                    ? await msg.Content.ReadFromJsonAsync<SeltavanObjects>()
                    : null;
            }
            catch
            {
                _lookupTables.TryRemove(classId, out _);
                data = null;
            }

            // An empty object list is reported as null, not as an empty list.
            if (data?.Objects is null || !data.Objects.Any())
                return null;

            var result = DataConverter.ConvertToLookupItems(await DataConverter.ConvertToDataTable(data, cm), cm);

            SentrySdk.AddBreadcrumb(
                $"Lookup list loaded: classId={classId}, count={result?.Count ?? 0}",
                "lookup",
                data: new Dictionary<string, string>
                {
                    ["classId"] = classId.ToString(),
                    ["count"] = (result?.Count ?? 0).ToString()
                });

            lookupSpan.Finish(SpanStatus.Ok);
            return result;
        }
        catch (Exception ex)
        {
            lookupSpan.Finish(ex);
            // The faulted task is evicted so a later caller for this classId loads again.
            _lookupTables.TryRemove(classId, out _);
            throw;
        }
        finally
        {
            // Covers the early null returns, which leave the try without finishing the
            // transaction.
            if (!lookupSpan.IsFinished)
            {
                lookupSpan.Finish(SpanStatus.Ok);
            }
        }
    }
}
