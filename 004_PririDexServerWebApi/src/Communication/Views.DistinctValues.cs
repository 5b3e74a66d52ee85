/*
 * Answers a request for the distinct values of one column of a generated view, each with its row
 * count. The request is checked, an optional grid request is decoded from JSON, and column names
 * and types come from the view cache or, failing that, from a zero-row query. The main view and
 * then each numbered sub-view are queried through a delegate, and every result is folded into one
 * shared count dictionary plus a separate null count. The null entry comes first, and the rest are
 * sorted by text and cut to the row limit. The remaining helpers build count-cache keys, column
 * type maps and class display-name lists, and find the columns a sub-view lacks compared with its
 * view.
 */
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using PririDex.Infrastructure.Data;
using log4net;
using PririDex.Common;
using PririDex.Common.Database;
using PririDex.Common.Helpers;
using PririDex.Common.Objects.Query;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Services;
using Class = PririDex.Common.Objects.Seltavan.Class;
using PririDex.Server.WebApi.Services;
using PririDex.Common.Services.ViewCache;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Sentry;
using ViewData = PririDex.Common.Services.ViewCache.ViewData;
using Column = PririDex.Common.Database.Column;

namespace PririDex.Server.WebApi.Communication
{
    public partial class Views
    {
        /// <summary>
        /// Never throws to the caller: validation failures, query failures and exceptions all come
        /// back as a response whose ErrorMessage is set, with no values.
        /// </summary>
        public static async Task<GetColumnDistinctValuesResponse> GetColumnDistinctValues(
            IConfiguration configuration,
            ILog logger,
            StaticSeltavanResourcesService seltavanResources,
            GetColumnDistinctValuesRequest request)
        {
            var result = new GetColumnDistinctValuesResponse();
            var stopWatch = Stopwatch.StartNew();
            // Measures only database time. It is started and stopped around both the header query
            // and the distinct collection, so Elapsed is the sum of the two.
            var watchSql = new Stopwatch();
            if (logger.IsDebugEnabled)
                logger.Debug($"{nameof(GetColumnDistinctValues)} In: " + ConfigureLog4Net.ConvertJsonObjectToString(request));

            try
            {
                // Token, view name and column name must be non-blank, and the view name must be a
                // generated name for the server token read from the request token. Every failed
                // check gives the same generic message.
                if (string.IsNullOrWhiteSpace(request.Token)
                    || string.IsNullOrWhiteSpace(request.ViewName)
                    || string.IsNullOrWhiteSpace(request.ColumnName)
                    || !ConnectionManager.IsGeneratedViewName(request.ViewName, PririDex.Infrastructure.Jwt.TokenHelper.ReadServerToken(request.Token)))
                {
                    result.ErrorMessage = "Invalid request.";
                    return result;
                }

                // The default request has an empty filter list, so the filter preparation and the
                // query builder always get a non-null list even when no grid request is sent.
                var dtsRequest = new DataSourceRequest { Filters = [] };
                if (request.DtsRequest != null)
                {
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                        WriteIndented = true
                    };
                    // The grid request arrives as UTF-8 JSON bytes. JSON that reads as null falls
                    // back to an empty request, and a missing filter list is replaced by an empty
                    // one.
                    var dtsRequestJson = Encoding.UTF8.GetString(request.DtsRequest);
                    dtsRequest = JsonSerializer.Deserialize<DataSourceRequest>(dtsRequestJson, jsonOptions) ?? new DataSourceRequest();
                    dtsRequest.Filters ??= [];
                }

                var viewName = request.ViewName;
                var columnName = request.ColumnName;
                // Null, zero or negative limits become 1000. For example, 0 gives 1000 and 50
                // gives 50.
                var maxRowCount = request.MaxRowCount is > 0 ? request.MaxRowCount.Value : 1000;
                var viewCache = seltavanResources.ViewCache.GetViewData(request.Token, viewName);
                ArrayList? columnOrder = viewCache?.Columns;
                columnOrder ??= [];
                ArrayList? columnTypes = viewCache?.Types;
                columnTypes ??= [];
                // The names and types are index-aligned lists, so both are rebuilt together from
                // the database if the cache is missing or either list is empty.
                if (columnOrder.Count == 0 || columnTypes.Count == 0)
                {
                    // TOP(0) returns no rows but still yields the view's column metadata.
                    var sqlColumns = "SELECT TOP(0) * FROM " + ConnectionManager.QuoteIdentifier(viewName);
                    watchSql.Start();
                    var headerResult = await ConnectionManager.ReadDictionaryAsync(
                        configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                        sqlColumns);
                    watchSql.Stop();
                    // A null column list means the metadata read failed, so the exception text is
                    // returned, or a fallback message if there is none.
                    if (headerResult.Columns == null)
                    {
                        result.ErrorMessage = headerResult.Exception?.Message ?? "Unable to resolve view columns.";
                        return result;
                    }

                    columnOrder = [];
                    columnTypes = [];
                    foreach (var column in headerResult.Columns)
                    {
                        columnOrder.Add(column.Name);
                        columnTypes.Add(column.ColType);
                    }
                }

                // Runs before any query is built, because the builder below reads these same
                // filters together with the aligned column order.
                Helper.PrepareFilterTypes(dtsRequest.Filters!, columnOrder, columnTypes);

                // The ordinal comparer keeps values that differ only in case as separate entries.
                // The same value returned by several views is summed under one key.
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                // A column name that is not found gives -1, so folding is off. Folding is on only
                // when the column's recorded type is exactly string.
                var columnIndex = columnOrder.IndexOf(columnName);
                var foldEmptyString = columnIndex >= 0
                    && columnTypes[columnIndex] is Type foldType
                    && foldType == typeof(string);
                watchSql.Start();
                // The delegate is called with -1 for the main view and then 0 to n-1 for
                // sub-views. Without a cache, n is 0 and only the main view is queried.
                var distinctValuesFailure = await CollectDistinctCountsAsync(
                    logger,
                    viewName,
                    viewCache?.SubSqls?.Count ?? 0,
                    foldEmptyString,
                    counts,
                    async index =>
                    {
                        // Index -1 keeps the view name unchanged, while index 3 queries the view
                        // name followed by "_03".
                        var queryViewName = viewName;
                        if (index >= 0)
                        {
                            queryViewName += "_" + index.ToString("00");
                            // A sub-view that lacks the requested column is skipped by returning
                            // null. If the missing-column lookup itself fails it yields null, and
                            // the query still runs.
                            var missingCols = await FindMissingCols(configuration, viewCache, viewName, queryViewName);
                            if (missingCols?.Any(column => column.Name == columnName) == true)
                                return null;
                        }

                        var distinctSql = new SqlViewBuilder(
                            columnOrder,
                            dtsRequest,
                            queryViewName).BuildDistinctQuery(columnName, maxRowCount);
                        // A builder result with no SQL text is sent as an empty command string.
                        return await ConnectionManager.ReadDictionaryAsync(
                            configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                            distinctSql.Sql ?? string.Empty,
                            distinctSql.Parameter);
                    });
                watchSql.Stop();
                // Only a failure of the main view reaches here, because failed sub-view queries
                // are logged and skipped inside the collector.
                if (distinctValuesFailure.ErrorMessage != null)
                {
                    result.ErrorMessage = distinctValuesFailure.ErrorMessage;
                    return result;
                }

                var nullCount = distinctValuesFailure.NullCount;
                var hasNull = distinctValuesFailure.HasNull;

                // The null entry is listed first and takes one slot of the row limit.
                if (hasNull)
                    result.Values.Add(new DistinctColumnValue
                    {
                        Value = null,
                        Count = nullCount
                    });

                // With a limit of 1000 and a null entry, at most 999 other values are kept.
                // Sorting is by the culture-aware text of each value, so numbers sort as text:
                // "10" comes before "9".
                var valueLimit = Math.Max(0, maxRowCount - result.Values.Count);
                result.Values.AddRange(counts
                    .OrderBy(item => item.Key, StringComparer.CurrentCulture)
                    .Take(valueLimit)
                    .Select(item => new DistinctColumnValue
                    {
                        Value = item.Key,
                        Count = item.Value
                    }));
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed count conversion in the collector, becomes the
                // error message. The finally block still logs timing.
                result.ErrorMessage = ex.Message;
                return result;
            }
            finally
            {
                // Runs on every return path, including the early validation returns.
                stopWatch.Stop();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"{nameof(GetColumnDistinctValues)} Sql: " + watchSql.Elapsed.TotalSeconds.ToString("0.0000") + " sec.");
                    logger.Debug($"{nameof(GetColumnDistinctValues)} Out: " + stopWatch.Elapsed.TotalSeconds.ToString("0.0000") + " sec.");
                }
            }
        }

        /// <summary>
        ///     Builds a failure message from a distinct query result: null when the query succeeded.
        /// </summary>
        internal static string GetQueryFailureMessage(DataResult result, string fallback)
        {
            // An exception with a blank message, or a result with neither exception nor data,
            // gives the fallback text. Null means the data can be read.
            if (result.Exception is not null)
                return string.IsNullOrWhiteSpace(result.Exception.Message) ? fallback : result.Exception.Message;
            return result.Data is null ? fallback : null;
        }

        /// <summary>
        ///     Runs the distinct-value query for the main view and then each sub-view and
        ///     aggregates the returned counts. A failed root query is
        ///     reported as a failure; a failed sub-view query is skipped as recoverable.
        /// </summary>
        internal static async Task<(string ErrorMessage, int NullCount, bool HasNull)> CollectDistinctCountsAsync(
            ILog logger,
            string viewName,
            int subViewCount,
            bool foldEmptyString,
            Dictionary<string, int> counts,
            Func<int, Task<DataResult?>> readDistinctAsync)
        {
            var nullCount = 0;
            var hasNull = false;

            // With two sub-views this visits -1, 0 and 1, which is three calls, and the main view
            // always comes first.
            for (var index = -1; index < subViewCount; index++)
            {
                var queryResult = await readDistinctAsync(index);
                // A null result means the caller chose to skip this view, for example because the
                // column is missing there.
                if (queryResult is null)
                    continue;

                var failureMessage = GetQueryFailureMessage(queryResult, "Distinct-value query failed.");
                if (failureMessage is not null)
                {
                    LogDistinctQueryFailure(logger, queryResult, viewName, index);
                    // The main view is always queried first, so returning here leaves the shared
                    // dictionary without rows from this call.
                    if (index < 0)
                        return (failureMessage, 0, false);
                    continue;
                }

                // Data is known to be non-null here, because the failure check returns a message
                // whenever Data is null.
                foreach (var rowRaw in queryResult.Data!)
                {
                    // Rows missing either the count column or the value column are ignored.
                    if (!rowRaw.TryGetValue("GRP_COUNT", out var countRaw)
                        || !rowRaw.TryGetValue("GRP_VALUE", out var groupValue))
                        continue;

                    // A count that cannot be converted throws, and the whole request then ends
                    // through the caller's catch.
                    var count = Convert.ToInt32(countRaw, CultureInfo.InvariantCulture);
                    // A null value and a genuinely empty string collapse into the single
                    // null entry for character columns.
                    hasNull |= FoldDistinctCount(counts, groupValue, count, foldEmptyString, ref nullCount);
                }
            }

            // HasNull is true when any view returned a null group, even one whose count is zero.
            return (null, nullCount, hasNull);
        }

        /// <summary>
        /// Names the failing source, such as "sub view 02 of" the view. A result without an
        /// exception is logged only as returning no data. An exception is wrapped so that its
        /// message carries the full original text, and it is also sent to Sentry.
        /// </summary>
        private static void LogDistinctQueryFailure(ILog logger, DataResult queryResult, string viewName, int index)
        {
            var source = index < 0
                ? "main view " + viewName
                : "sub view " + index.ToString("00") + " of " + viewName;

            if (queryResult.Exception is null)
            {
                logger.Error($"{nameof(GetColumnDistinctValues)} query of {source} returned no data.");
                return;
            }

            var sqlException = new Exception(queryResult.Exception.ToString());
            logger.Error($"{nameof(GetColumnDistinctValues)} query of {source} failed.", sqlException);
            SentrySdk.CaptureException(sqlException);
        }

        /// <summary>
        ///     Folds one distinct-value group into the aggregate. Null values and,
        ///     for character columns, empty strings collapse into the shared null
        ///     entry. Returns true when the count belongs to that null entry.
        /// </summary>
        internal static bool FoldDistinctCount(
            Dictionary<string, int> counts,
            object? groupValue,
            int count,
            bool foldEmptyString,
            ref int nullCount)
        {
            // DBNull.Value is how ADO.NET returns SQL NULL. For example, with folding on, groups
            // (null,3), ("",2) and ("a",5) give nullCount 5 and counts {a:5}.
            var isNullGroup = groupValue == null
                || groupValue == DBNull.Value
                || (foldEmptyString && groupValue is string text && text.Length == 0);
            if (isNullGroup)
            {
                nullCount += count;
                return true;
            }

            // Values are keyed by their text, so groups from different views that print the same
            // are merged.
            var value = groupValue.ToString() ?? string.Empty;
            // A new key starts from 0, so the first group stores its count and later groups add to
            // it.
            counts[value] = counts.GetValueOrDefault(value) + count;
            return false;
        }

        /// <summary>
        /// Without a cache the database is queried directly. With a cache, the cache is handed a
        /// factory that runs the same database check when the cache calls it. An empty list from
        /// the cache branch is turned into null.
        /// </summary>
        private static async Task<List<Column>?> FindMissingCols(
            IConfiguration configuration,
            ViewData? viewCache,
            string viewName,
            string subViewName,
            int? commandTimeoutSeconds = null,
            CancellationToken cancellationToken = default)
        {
            if (viewCache == null)
                return await FindMissingColsFromDatabase(
                    configuration, viewName, subViewName, commandTimeoutSeconds, cancellationToken);

            var missingCols = await viewCache.GetMissingColumnsAsync(
                viewName,
                subViewName,
                () => FindMissingColsFromDatabase(
                    configuration, viewName, subViewName, commandTimeoutSeconds, cancellationToken));
            return missingCols is { Count: > 0 } ? missingCols : null;
        }

        /// <summary>
        /// Returns true when the response has no table list. Blank table names are ignored, and
        /// each remaining name must match some class's table name, ignoring case. For example, one
        /// named table with no classes gives false.
        /// </summary>
        internal static bool HasOnlyRegisteredSearchTables(GetViewQueryResponse response, IEnumerable<Class> classes)
        {
            var tables = response?.TableList?.Tables;
            if (tables is null)
                return true;

            foreach (var responseTable in tables)
            {
                var tableName = responseTable.TableName;
                if (string.IsNullOrEmpty(tableName))
                    continue;

                var isLoaded = classes.Any(classObject => string.Equals(classObject.TableName, tableName, StringComparison.OrdinalIgnoreCase));
                if (!isLoaded)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads column metadata with a zero-row query. It returns null when the read reported an
        /// exception, otherwise the column list, which is null if no columns came back.
        /// </summary>
        private static async Task<IReadOnlyList<Column>?> ReadViewColumnsAsync(
            IConfiguration configuration,
            string viewName)
        {
            var metadataSql = "SELECT TOP(0) * FROM " + ConnectionManager.QuoteIdentifier(viewName);
            var metadataResult = await ConnectionManager.ReadDictionaryAsync(
                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                metadataSql);
            return metadataResult.Exception == null
                ? metadataResult.Columns?.ToList()
                : null;
        }

        /// <summary>
        /// Starts from a case-insensitive copy of the root map, then lets the sub-view's types win.
        /// For example, root {ID:int} with a sub-view column "id" of type string gives {ID:string},
        /// keeping the original key.
        /// </summary>
        internal static IReadOnlyDictionary<string, Type> CreateSubViewColumnTypeMap(
            IReadOnlyDictionary<string, Type> rootColumnTypes,
            IEnumerable<Column> subViewColumns)
        {
            var columnTypes = new Dictionary<string, Type>(rootColumnTypes, StringComparer.OrdinalIgnoreCase);
            foreach (var column in subViewColumns)
                columnTypes[column.Name] = column.ColType;

            return columnTypes;
        }

        /// <summary>
        /// Walks only up to the shorter of the two lists and skips entries that are not a string
        /// name and a Type. If a name repeats, ignoring case, the later type wins.
        /// </summary>
        internal static IReadOnlyDictionary<string, Type> CreateColumnTypeMap(ArrayList columnOrder, ArrayList columnTypes)
        {
            var result = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < columnOrder.Count && index < columnTypes.Count; index++)
            {
                if (columnOrder[index] is not string columnName
                    || columnTypes[index] is not Type columnType)
                    continue;
                result[columnName] = columnType;
            }

            return result;
        }

        /// <summary>
        /// Display names are needed only when the view has a CLASS_ID column and the request sorts
        /// or groups by it, ignoring case.
        /// </summary>
        internal static bool RequiresClassDisplayNames(DataSourceRequest request, ArrayList columnOrder)
        {
            if (!columnOrder.OfType<string>().Any(columnName => string.Equals(columnName, "CLASS_ID", StringComparison.OrdinalIgnoreCase)))
                return false;
            return request.Sorts.Any(item => string.Equals(item.Member, "CLASS_ID", StringComparison.OrdinalIgnoreCase)) ||
                   request.Groups.Any(item => string.Equals(item.Member, "CLASS_ID", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Class ids come from the view cache, which is given a factory that loads them from the
        /// database. A failed load gives null. Ids without a class in the manager are dropped, and
        /// the rest keep the order of the id list.
        /// </summary>
        internal static async Task<IReadOnlyList<(int ClassId, string DisplayName)>?> LoadClassDisplayNamesAsync(
            ViewData viewCache,
            ClassManager classManager,
            ILog logger,
            string viewName,
            int subViewCount,
            Func<string, Task<DataResult>> readClassIdsAsync)
        {
            var orderedIds = await viewCache.GetClassIdsAsync(
                () => FindClassIdsFromDatabase(logger, viewName, subViewCount, readClassIdsAsync));
            if (orderedIds == null)
                return null;
            var result = new List<(int ClassId, string DisplayName)>();
            foreach (var classId in orderedIds)
            {
                var classObject = classManager.GetClass(classId);
                if (classObject != null)
                    result.Add((classId, classObject.DisplayName));
            }

            return result;
        }

        /// <summary>
        /// Queries the main view and then each sub-view with the same -1 to n-1 numbering. Any
        /// failed query aborts the whole lookup with null. The set removes ids repeated across
        /// views.
        /// </summary>
        private static async Task<List<int>?> FindClassIdsFromDatabase(
            ILog logger,
            string viewName,
            int subViewCount,
            Func<string, Task<DataResult>> readClassIdsAsync)
        {
            var result = new HashSet<int>();
            for (var index = -1; index < subViewCount; index++)
            {
                var queryViewName = index < 0 ? viewName : viewName + "_" + index.ToString("00");
                var sql = "SELECT DISTINCT [CLASS_ID] FROM " + ConnectionManager.QuoteIdentifier(queryViewName);
                var queryResult = await readClassIdsAsync(sql);
                // A query with no exception but no data also aborts the lookup, without logging
                // anything.
                if (HandleDataResultFailure(logger, queryResult, sql, null) || queryResult.Data == null)
                    return null;

                foreach (var row in queryResult.Data)
                {
                    // Values that do not parse as integers are skipped.
                    if (!row.TryGetValue("CLASS_ID", out var valueRaw)
                        || !int.TryParse(valueRaw?.ToString(), out var classId))
                        continue;
                    result.Add(classId);
                }
            }

            return result.ToList();
        }

        /// <summary>
        /// Compares the column metadata of the view and the sub-view, ignoring case. For example,
        /// view columns A, B, C and sub-view columns A, c give [B].
        /// </summary>
        private static async Task<List<Column>?> FindMissingColsFromDatabase(
            IConfiguration configuration,
            string viewName,
            string subViewName,
            int? commandTimeoutSeconds = null,
            CancellationToken cancellationToken = default)
        {
            var result = new List<Column>();
            var sqlAllCols = "SELECT TOP(0) * FROM " + ConnectionManager.QuoteIdentifier(viewName);
            var sqlSubCols = "SELECT TOP(0) * FROM " + ConnectionManager.QuoteIdentifier(subViewName);
            var resultAll = await ConnectionManager.ReadDictionaryAsync(
                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                sqlAllCols,
                null,
                commandTimeoutSeconds,
                cancellationToken);
            var resultSub = await ConnectionManager.ReadDictionaryAsync(
                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                sqlSubCols,
                null,
                commandTimeoutSeconds,
                cancellationToken);

            // If either metadata read fails, the result is null rather than a partial list.
            if (resultAll.Columns == null || resultSub.Columns == null)
                return null;

            foreach (var colAll in resultAll.Columns)
            {
                var found = false;
                foreach (var colSub in resultSub.Columns)
                {
                    if (string.Equals(colSub.Name, colAll.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    result.Add(colAll);
            }

            return result;
        }

        /// <summary>
        /// Only count-query results with non-empty SQL contribute: the SQL plus each parameter's
        /// name, type, direction, size and value. The combined text is hashed with SHA-256. Null is
        /// returned when no count query is present.
        /// </summary>
        internal static string CreateTotalItemCountCacheKey(IEnumerable<SqlBuildResult> sqlBuildResults)
        {
            var identity = new StringBuilder();
            var hasCountQuery = false;

            foreach (var sqlBuildResult in sqlBuildResults)
            {
                if (sqlBuildResult.BuildType.GetValueOrDefault() != SqlBuildType.CountQuery || string.IsNullOrEmpty(sqlBuildResult.Sql))
                    continue;

                hasCountQuery = true;
                AppendCacheIdentityPart(identity, sqlBuildResult.Sql);
                if (sqlBuildResult.Parameter != null)
                {
                    foreach (var parameter in sqlBuildResult.Parameter)
                    {
                        AppendCacheIdentityPart(identity, parameter.ParameterName);
                        AppendCacheIdentityPart(identity, parameter.DbType.ToString());
                        AppendCacheIdentityPart(identity, parameter.Direction.ToString());
                        AppendCacheIdentityPart(
                            identity,
                            parameter is IDbDataParameter data
                                ? data.Size.ToString(CultureInfo.InvariantCulture)
                                : "<no-size>");
                        AppendCacheIdentityPart(identity, GetCacheParameterValue(parameter.Value));
                    }
                }
            }

            return hasCountQuery ? PririDex.Server.WebApi.Services.HelpFunctions.CalculateSha256Hash(identity.ToString()) : null;
        }

        /// <summary>
        /// Prefixing each part with its length keeps the boundaries clear. "ab" then "c" gives
        /// "2:ab|1:c|", while "a" then "bc" gives "1:a|2:bc|", so the two produce different keys.
        /// </summary>
        private static void AppendCacheIdentityPart(StringBuilder identity, string value)
        {
            var safeValue = value ?? "<null>";
            identity.Append(safeValue.Length.ToString(CultureInfo.InvariantCulture));
            identity.Append(':');
            identity.Append(safeValue);
            identity.Append('|');
        }

        /// <summary>
        /// Byte arrays become Base64, and formattable values use the invariant culture, so 1.5
        /// always gives "1.5" whatever the server culture.
        /// </summary>
        private static string GetCacheParameterValue(object? value)
        {
            return value switch
            {
                null => "<null>",
                DBNull => "<dbnull>",
                byte[] bytes => Convert.ToBase64String(bytes),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// A null grouping flag counts as not grouped. The cache is allowed only when the result is
        /// not grouped and the request has no groups.
        /// </summary>
        internal static bool CanUseTotalItemCountCache(bool? isGrouped, DataSourceRequest dtsRequest)
        {
            return !isGrouped.GetValueOrDefault() && dtsRequest.Groups.Count == 0;
        }

        /// <summary>
        /// On a miss, or with no key, the count passed in stays unchanged and false is returned. On
        /// a hit it is overwritten with the cached value.
        /// </summary>
        internal static bool TryUseCachedTotalItemCount(
            ViewData viewCache,
            string? requestKey,
            ref int totalItemCount)
        {
            if (requestKey == null || !viewCache.TryGetTotalItemCount(requestKey, out var cachedCount))
                return false;
            totalItemCount = cachedCount;
            return true;
        }

        /// <summary>
        /// Returns true only when the result carries an exception; missing data with no exception
        /// is not treated as a failure here. It logs the SQL with the wrapped exception, sends it
        /// to Sentry, and sets the response's error message when a response is given.
        /// </summary>
        private static bool HandleDataResultFailure(
            ILog logger,
            DataResult dataResult,
            string sql,
            FetchDataDtsResponse? response)
        {
            if (dataResult.Exception == null)
                return false;

            var sqlException = new Exception(dataResult.Exception.ToString());
            logger.Error($"FetchDataDts database query failed. SQL: {sql}", sqlException);
            SentrySdk.CaptureException(sqlException);
            if (response != null)
                response.ErrorMessage = dataResult.Exception.Message;
            return true;
        }
    }
}
