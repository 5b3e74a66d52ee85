/*
 * Checks a request to locate one row (by class id and object id) in a cached grid view, then
 * passes it on to LocateGridRowAsync. Malformed, oversized or inconsistent input throws
 * ArgumentException. A missing cache entry, missing metadata or missing search context returns a
 * response that carries only a Reason code. The steps run in order: decode the Telerik request,
 * replace its null collections, check descriptor counts, check group intervals, prepare filter
 * types, build the search query when needed, then locate.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Helpers;
using PririDex.Common.Requests;
using PririDex.Common.Services.ViewCache;
using PririDex.Infrastructure.Data;
using Telerik.DataSource;
using static PririDex.Server.WebApi.Communication.Views;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Locates the position of a row in a cached server-side grid view.
/// </summary>
public sealed class GridRowPositionService(IConfiguration configuration, StaticSeltavanResourcesService resources, log4net.ILog logger)
{
    /// <summary>
    /// Upper bound on the raw byte length of DtsRequest, checked before any decoding; an empty
    /// array is rejected as well.
    /// </summary>
    private const int MaximumDtsRequestBytes = 65536;
    /// <summary>
    /// Compared against CountFilterDescriptors, which counts nested descriptors too, not just the
    /// top-level list.
    /// </summary>
    private const int MaximumFilterDescriptors = 128;
    private const int MaximumSortDescriptors = 32;
    private const int MaximumGroupDescriptors = 8;
    private const int MaximumSearchLength = 1024;

    /// <summary>
    /// Locates a row in the exact server-side view.
    /// </summary>
    /// <param name="request">The grid request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The authoritative row position.</returns>
    public async Task<global::PririDex.Common.Requests.LocateGridRowResponse> LocateAsync(
        LocateGridRowRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // A null SearchString passes, because the lifted comparison null > 1024 is false; only a
        // non-null string longer than 1024 is rejected.
        if (string.IsNullOrWhiteSpace(request.Token)
            || string.IsNullOrWhiteSpace(request.ViewName)
            || request.ClassId <= 0
            || request.ObjectId <= 0
            || request.DtsRequest is not { Length: > 0 and <= MaximumDtsRequestBytes }
            || request.SearchString?.Length > MaximumSearchLength)
        {
            throw new ArgumentException("The position request is incomplete.", nameof(request));
        }

        // The null-conditional check below covers both a missing cache entry and a cached entry
        // with empty columns or types.
        var viewData = resources.ViewCache.GetViewData(request.Token, request.ViewName);
        if (viewData?.Columns is null
            || viewData.Columns.Count == 0
            || viewData.Types is null
            || viewData.Types.Count == 0
            || viewData.OpenViewAdvancedDtsRequest is null)
        {
            return new global::PririDex.Common.Requests.LocateGridRowResponse
            {
                Reason = "view-cache-unavailable"
            };
        }

        // Both id columns must be in the cached column list, and the class id must resolve through
        // ClassManager, or the row cannot be matched.
        if (!HasColumn(viewData.Columns, "OBJECT_ID")
            || !HasColumn(viewData.Columns, "CLASS_ID")
            || resources.ClassManager.GetClass(request.ClassId) is null)
        {
            return new global::PririDex.Common.Requests.LocateGridRowResponse
            {
                Reason = "target-metadata-unavailable"
            };
        }

        var dataSourceRequest = DeserializeDataSourceRequest(request.DtsRequest);
        // Null collections become empty lists so the counts and the group validation below never
        // dereference null.
        dataSourceRequest.Filters ??= [];
        dataSourceRequest.Groups ??= [];
        dataSourceRequest.Sorts ??= [];
        if (CountFilterDescriptors(dataSourceRequest.Filters) > MaximumFilterDescriptors
            || dataSourceRequest.Sorts.Count > MaximumSortDescriptors)
        {
            throw new ArgumentException("The Telerik request exceeds the supported descriptor limits.", nameof(request));
        }
        if (dataSourceRequest.Groups.Count > MaximumGroupDescriptors)
        {
            throw new ArgumentException("The Telerik request exceeds the supported group limit.", nameof(request));
        }

        // Returns a case-insensitive map from each grouped member to its interval; it throws
        // before any query work when the groups and intervals disagree.
        var groupIntervals = ValidateGroupIntervals(dataSourceRequest, request.GroupIntervals);
        Helper.PrepareFilterTypes(dataSourceRequest.Filters, viewData.Columns, viewData.Types);
        PririDex.Common.Requests.GetViewQueryResponse? getViewQueryResponse = null;
        // The search query is built only when the view has no sub-SQLs and a search string is
        // present; otherwise getViewQueryResponse stays null.
        if (viewData.SubSqls is not { Count: > 0 } && !string.IsNullOrEmpty(request.SearchString))
        {
            var viewQueryRequest = viewData.OpenViewAdvancedDtsRequest.ViewQueryRequest;
            if (viewQueryRequest is null)
            {
                return new global::PririDex.Common.Requests.LocateGridRowResponse
                {
                    Reason = "search-context-unavailable"
                };
            }

            var queryError = string.Empty;
            getViewQueryResponse = GetViewQuery(
                logger,
                viewQueryRequest,
                resources,
                configuration,
                ref queryError);
            // A non-blank error text or a response with no tables both count as a missing search
            // context.
            if (!string.IsNullOrWhiteSpace(queryError) || getViewQueryResponse.TableList?.Tables is not { Count: > 0 })
            {
                return new global::PririDex.Common.Requests.LocateGridRowResponse
                {
                    Reason = "search-context-unavailable"
                };
            }
        }

        // DefaultSortByObjId is nullable, so null and true both pass true here; only an explicit
        // false passes false.
        return await LocateGridRowAsync(
            configuration,
            logger,
            resources,
            viewData,
            request.ViewName,
            dataSourceRequest,
            request.SearchString,
            getViewQueryResponse,
            request.ClassId,
            request.ObjectId,
            groupIntervals,
            request.DefaultSortByObjId != false,
            cancellationToken);
    }

    /// <summary>
    /// Validates the supplied Telerik descriptors and required interval for each grouped member.
    /// </summary>
    /// <param name="dataSourceRequest">The Telerik request to execute.</param>
    /// <param name="providedIntervals">The client-supplied interval per grouped member.</param>
    /// <returns>The validated interval per grouped member.</returns>
    /// <exception cref="ArgumentException">Thrown when the group descriptors lack a required interval.</exception>
    private static IReadOnlyDictionary<string, string> ValidateGroupIntervals(
        DataSourceRequest dataSourceRequest,
        IReadOnlyDictionary<string, string>? providedIntervals)
    {
        // Case-insensitive keys, so "Status" and "status" refer to the same grouped member.
        var validatedIntervals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no groups, any non-empty interval map is inconsistent and throws; null or empty
        // returns an empty map.
        if (dataSourceRequest.Groups.Count == 0)
        {
            if (providedIntervals is { Count: > 0 })
            {
                throw new ArgumentException("Group intervals require grouped descriptors.", nameof(providedIntervals));
            }

            return validatedIntervals;
        }

        var groupedMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in dataSourceRequest.Groups)
        {
            // HashSet.Add returns false on a repeat, so a member grouped twice (ignoring case) is
            // rejected.
            if (string.IsNullOrWhiteSpace(group.Member) || !groupedMembers.Add(group.Member))
            {
                throw new ArgumentException("Grouped members must be unique and non-empty.", nameof(dataSourceRequest));
            }

            // This lookup uses the key comparison of the caller's dictionary, not the
            // case-insensitive one above.
            if (providedIntervals is null || !providedIntervals.TryGetValue(group.Member, out var interval))
            {
                throw new ArgumentException("Every grouped member requires its captured renderer interval.", nameof(providedIntervals));
            }

            // A null interval is accepted alongside the five named ones.
            if (interval is not (null or "Value" or "Year" or "OutlookDates" or "Month" or "Date"))
            {
                throw new ArgumentException("The group interval is not supported.", nameof(providedIntervals));
            }

            validatedIntervals.Add(group.Member, interval);
        }

        // Rejects extra keys: groups [Status] with intervals {Status: Value, Date: Year} throw
        // here because Date is not grouped.
        if (providedIntervals is not null && providedIntervals.Keys.Any(key => !groupedMembers.Contains(key)))
        {
            throw new ArgumentException("A group interval does not belong to the current grouped request.", nameof(providedIntervals));
        }

        return validatedIntervals;
    }

    /// <summary>
    /// Decodes the client-supplied Telerik request with a camelCase JSON contract.
    /// </summary>
    private static DataSourceRequest DeserializeDataSourceRequest(byte[] payload)
    {
        try
        {
            var json = Encoding.UTF8.GetString(payload);
            // A JSON literal null deserializes to null and is turned into the same
            // malformed-request exception.
            return JsonSerializer.Deserialize<DataSourceRequest>(
                       json,
                       new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
                   ?? throw new ArgumentException("The Telerik request is malformed.", nameof(payload));
        }
        catch (JsonException ex)
        {
            // Wraps parse errors so that callers see ArgumentException for every malformed
            // payload.
            throw new ArgumentException("The Telerik request is malformed.", nameof(payload), ex);
        }
    }

    /// <summary>
    /// Counts each descriptor once, plus, recursively, the children of composites. For example, a
    /// composite holding two simple filters plus one sibling filter gives 1 + 2 + 1 = 4.
    /// </summary>
    private static int CountFilterDescriptors(IList<IFilterDescriptor> filters)
    {
        var count = 0;
        foreach (var filter in filters)
        {
            count++;
            if (filter is CompositeFilterDescriptor composite)
            {
                count += CountFilterDescriptors(composite.FilterDescriptors);
            }
        }

        return count;
    }

    /// <summary>
    /// Checks whether the cached view query exposes a required member as a readable column.
    /// </summary>
    /// <param name="columns">The cached view columns.</param>
    /// <param name="member">The member name that must be selectable.</param>
    /// <returns>True when the member is a column, otherwise false.</returns>
    private static bool HasColumn(System.Collections.ArrayList columns, string member)
    {
        // Non-string entries in the ArrayList are skipped by OfType, and names are matched
        // ignoring case.
        return columns.OfType<string>().Any(column => string.Equals(column, member, StringComparison.OrdinalIgnoreCase));
    }
}
