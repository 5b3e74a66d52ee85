/*
 * Serves one page of grid data for a generated database view, driven by a client grid request (a
 * Telerik DataSourceRequest sent as UTF-8 JSON). After checking the view name and token, it gets
 * or creates the cached ViewData entry for that token and view. When that entry is new or has no
 * Data, it reloads the column schema with a zero-row query. SqlViewBuilder then turns the request
 * into data, count, group-count and sum queries: one builder for a plain view, or one for the main
 * view plus one per numbered sub-view, whose rows, counts and sums are merged. Finally the rows
 * pass through ToDataSourceResultAsync for grouping, and the page comes back as a DataEnvelope;
 * most failures only set ErrorMessage on the returned response.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Jwt;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using Requests = PririDex.Common.Requests;
using ViewData = PririDex.Common.Services.ViewCache.ViewData;
using PririDex.Server.WebApi.Services;
using PririDex.Common.Objects;
using int32_t = System.Int32;
using linq = System.Linq.Expressions;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using PririDex.Common.Database;
using System.Security.Claims;
using PririDex.Common.DisplaySettings;
using System.Text.Json;
using Sentry;
using log4net;

namespace PririDex.Server.WebApi.Communication
{
    public partial class Views
    {
        /// <summary>
        /// isGrouped is an optional hint from the caller and is normalised before any SQL is built.
        /// Checks that fail set ErrorMessage and return early, and exceptions inside the query
        /// block are caught and turned into ErrorMessage. The JSON deserialization and the schema
        /// query run outside any try block, so a malformed DtsRequest surfaces as a JsonException
        /// to the caller.
        /// </summary>
        public static async Task<FetchDataDtsResponse> FetchDataDtsAsync(IConfiguration configuration, ILog logger, StaticSeltavanResourcesService seltavanResources, Requests.FetchDataDtsRequest fetchDataRequest, bool? isGrouped = null)
        {
            // One response object is filled and returned on every path, so callers must check
            // ErrorMessage before reading DataEnvelope or SumColumns.
            FetchDataDtsResponse fetchDataResponse = new();

            // The request is serialized for the log only when debug logging is on, so normal calls
            // don't pay for the JSON conversion.
            if (logger.IsDebugEnabled) logger.Debug("FetchDataDts In: " + ConfigureLog4Net.ConvertJsonObjectToString(fetchDataRequest));
            // Times the whole call; the elapsed time is written as the "Out" debug line just
            // before returning.
            System.Diagnostics.Stopwatch stopWatchTotal = new();
            stopWatchTotal.Start();

            // Stays null when DtsRequest is absent. The query block below then never runs, and the
            // response comes back with neither a DataEnvelope nor an error.
            DataSourceRequest dataSourceRequest = null;
            if (fetchDataRequest.DtsRequest != null)
            {
                // With the camel-case naming policy, JSON keys such as "pageSize" match the
                // PascalCase properties of DataSourceRequest; WriteIndented has no effect on
                // reading.
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, WriteIndented = true
                };
                // The raw bytes are decoded as UTF-8 before parsing, so the client must send UTF-8
                // JSON.
                dataSourceRequest =
                    System.Text.Json.JsonSerializer.Deserialize<DataSourceRequest>(System.Text.Encoding.UTF8.GetString(fetchDataRequest.DtsRequest), options);
            }

            // viewName is later quoted into SQL and extended into sub-view names, so it has to
            // pass the checks below first.
            string viewName = fetchDataRequest.ViewName;
            // The request is rejected unless three conditions hold: the name is non-empty,
            // ConnectionManager accepts it as a generated view for the server token read from
            // Token (an empty string when Token is null), and HasOnlyRegisteredSearchTables
            // accepts the ViewQueryResponse against the class manager's AllClasses.
            if (string.IsNullOrEmpty(viewName) || !ConnectionManager.IsGeneratedViewName(viewName, TokenHelper.ReadServerToken(fetchDataRequest.Token ?? string.Empty)) ||
                !HasOnlyRegisteredSearchTables(fetchDataRequest.ViewQueryResponse, seltavanResources.ClassManager.AllClasses))
            {
                // Every failed check gives the same generic message, so the response does not
                // reveal which check failed.
                fetchDataResponse.ErrorMessage = "Invalid request.";
                return fetchDataResponse;
            }

            // ViewData is cached per token and view name and holds the schema, rows, settings,
            // sub-SQLs and cached total counts across calls.
            ViewData viewData = null;
            var viewDataReplaced = false;
            // Without a token no cache lookup or creation happens, so viewData stays null and the
            // request is rejected below.
            if (!string.IsNullOrEmpty(fetchDataRequest.Token))
            {
                viewData = seltavanResources.ViewCache.GetViewData(fetchDataRequest.Token, viewName);
            }

            // On a cache miss a fresh entry is created, and viewDataReplaced forces the schema
            // reload below even if the new entry already carries Data.
            if (viewData == null && !string.IsNullOrEmpty(fetchDataRequest.Token))
            {
                viewDataReplaced = true;
                viewData = seltavanResources.ViewCache.CreateViewData(fetchDataRequest.Token, viewName);
            }

            // Reached when Token is empty or CreateViewData returned null.
            if (viewData == null)
            {
                fetchDataResponse.ErrorMessage = "Invalid request.";
                return fetchDataResponse;
            }

            // columns and types are parallel lists: columns[i] is a column name and types[i] is
            // its CLR Type. Both stay empty when a cached entry has no values for them.
            ArrayList columns = new();
            ArrayList types = new();

            // Stays null when a cached entry has none, and a null value skips the whole query
            // block below.
            List<PririDex.Common.Objects.Seltavan.ColumnType> columnTypes = null;
            // Accumulates two timed spans, the row conversion during the schema reload and the
            // query pipeline, and is logged together as "Serial".
            System.Diagnostics.Stopwatch stopWatchConvert = new();

            // Stays null when the conversion during the reload throws or the cached entry has no
            // Data; either way the query block is skipped.
            List<ExpandoObject> tableData = null;

            // A reload happens for a newly created entry or one without Data; otherwise the cached
            // schema and rows are reused in the else branch.
            if (viewDataReplaced || viewData.Data == null)
            {

            // Cached total counts are dropped on reload, so no total counted against an earlier
            // load is reused for the new schema.
            viewData.ClearTotalItemCounts();

            System.Diagnostics.Stopwatch stopWatch = new();
            stopWatch.Start();
            // TOP(0) returns no rows, but the reader still reports the full column list, so this
            // fetches the view's schema without reading data. The name goes through
            // QuoteIdentifier before it is concatenated into the SQL text.
            var sql = "SELECT TOP(0) * FROM " + ConnectionManager.QuoteIdentifier(viewName);
            var oneColumnAllRow = await ConnectionManager.ReadDictionaryAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql);
            // The response is passed in so that HandleDataResultFailure can fill it; when it
            // reports failure, that response is returned as is.
            if (HandleDataResultFailure(logger, oneColumnAllRow, sql, fetchDataResponse))
            {
                return fetchDataResponse;
            }

            List<Dictionary<string, object>> rowData = null;
            if (oneColumnAllRow.Data != null)
            {
                // Clearing makes rowData an empty list whatever the reader returned, so the cached
                // table holds the schema only and the actual rows come from the SQL queries below.
                oneColumnAllRow.Data.Clear();
                rowData = oneColumnAllRow.Data;
                if (oneColumnAllRow != null && oneColumnAllRow.Columns != null)
                {
                    // Names and types are copied in the reader's column order, keeping index i
                    // aligned between columns and types.
                    List<Column> cols = oneColumnAllRow.Columns;
                    columns = new ArrayList();
                    types = new ArrayList();
                    for (int col = 0; col < cols.Count; col++)
                    {
                        columns.Add(cols[col].Name);
                        types.Add(cols[col].ColType);
                    }
                }
            }
            else
            {
                // A null Data counts as failure; ErrorMessage becomes the reader's exception
                // message, or null when none was recorded.
                fetchDataResponse.ErrorMessage = oneColumnAllRow.Exception?.Message;
                return fetchDataResponse;
            }

            // Pairs each column name with its Type. This list becomes the Columns metadata when
            // the page is serialized.
            columnTypes = new List<ColumnType>();
            for (int i = 0; i < columns.Count; i++)
            {
                ColumnType ct = new();
                ct.ColumnName = columns[i]?.ToString();
                // The cast relies on types holding the ColType values copied above, one per
                // column.
                ct.Type = (Type)types[i];
                columnTypes.Add(ct);
            }

            stopWatch.Stop();
            if (logger.IsDebugEnabled) logger.Debug("FetchDataDts Sql: " + stopWatch.Elapsed.TotalSeconds.ToString("0.0000") + " sec.");
            // All cache fields are assigned together after the conversion. If ConvertToExpandoList
            // throws, none of them is written and tableData stays null, which skips the query
            // block below.
            try
            {
                stopWatchConvert.Start();

                tableData = ConvertToExpandoList(rowData);
                viewData.ColumnTypes = columnTypes;
                viewData.Data = tableData;
                viewData.Columns = columns;
                viewData.Types = types;
                // Local time marks when this cache entry was last used.
                viewData.LastUpdate = DateTime.Now;
            }
            catch { }
            finally
            {
                stopWatchConvert.Stop();
            }
            stopWatch = null;
            sql = null;
            }
            else
            {
                // Each cached field is copied only when non-null. A missing field leaves columns
                // and types as empty lists and tableData and columnTypes as null.
                if (viewData.Data != null)
                    tableData = viewData.Data;
                if (viewData.Columns != null)
                    columns = viewData.Columns;
                if (viewData.Types != null)
                    types = viewData.Types;
                if (viewData.ColumnTypes != null)
                    columnTypes = viewData.ColumnTypes;

                // Reading from the cache also refreshes LastUpdate, not only a reload.
                viewData.LastUpdate = DateTime.Now;

            }

            // Built once from the parallel lists and handed to every SqlViewBuilder as the
            // name-to-type map.
            IReadOnlyDictionary<string, Type> columnTypeMap = CreateColumnTypeMap(columns, types);
            // Stays null unless the grid request needs class display names; the builders receive
            // it either way.
            IReadOnlyList<(int SubgroupId, string SubgroupName)> classDisplayNameMap = null;

            // Loaded on every call and shared by the builders' sorting and by FooterSum when
            // totalling sum columns.
            var numericTextSortColumns = await seltavanResources.GetNumericTextSortColumnsAsync();

            // Class metadata is queried only when a grid request exists and
            // RequiresClassDisplayNames finds that it uses one of the view's columns that needs
            // names.
            if (dataSourceRequest != null && RequiresClassDisplayNames(dataSourceRequest, columns))
            {
                // Zero when the entry has no SubSqls list.
                int subSqlCount = viewData?.SubSqls?.Count ?? 0;
                try
                {
                    // The lambda gives LoadClassDisplayNamesAsync a way to run its own queries
                    // against the configured connection string.
                    classDisplayNameMap = await LoadClassDisplayNamesAsync(viewData, seltavanResources.ClassManager, logger, viewName, subSqlCount, cmdText => ConnectionManager.ReadDictionaryAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), cmdText));
                }
                catch (Exception ex)
                {
                    logger.Error("FetchDataDts class metadata query failed.", ex);
                    SentrySdk.CaptureException(ex);
                    fetchDataResponse.ErrorMessage = "Class metadata query failed.";
                    return fetchDataResponse;
                }

                // A null map is handled like the exception above and returns the same message, but
                // nothing is logged.
                if (classDisplayNameMap == null)
                {
                    fetchDataResponse.ErrorMessage = "Class metadata query failed.";
                    return fetchDataResponse;
                }
            }

            // Becomes false when a sub-view count query fails or returns no COUNT column; the
            // combined total is then not cached.
            var useSubTableSql = true;
            // Rows, a grid request and column types are all needed here; without any of them the
            // response carries no DataEnvelope.
            if (tableData != null && dataSourceRequest != null && columnTypes != null)
            {
                try
                {
                    stopWatchConvert.Start();

                    // -1 means no SQL count is known; at the end the result's Total is used
                    // instead.
                    var totalItemCount = -1;
                    DataSourceResult dsRequestResult = null;
                    var sqlViewResult = new DataEnvelope();
                    var canUseTotalItemCountCache = CanUseTotalItemCountCache(isGrouped, dataSourceRequest);
                    var useCachedViewTotalItemCount = false;
                    // Set only when a COUNT value was actually read, so a total made up only from
                    // row-count fallbacks is never cached.
                    var hasValidSubSqlData = false;
                    string viewTotalItemCountCacheKey = null;

                    try
                    {
                        // After this step isGrouped is true only when the caller passed true and
                        // the request has no groups; every other case gives false.
                        if (dataSourceRequest.Groups.Count > 0)
                            isGrouped = false;
                        else if (isGrouped == null)
                            isGrouped = false;

                        List<SqlBuildResult> sqlResults = null;
                        DataResult dataSqlViewResult = null;
                        // SQL functions are used unless the class manager explicitly sets
                        // UseSqlFunctions to false.
                        var useSqlFunctions = seltavanResources.ClassManager.UseSqlFunctions ?? true;
                        if (viewData != null && viewData.SubSqls != null && viewData.SubSqls.Count > 0)
                        {

                            SqlViewBuilder sqlViewBuilder = null;
                            DataResult mainSqlViewResult = null;
                            // All builds are collected before any query runs, so the total-count
                            // cache key can cover the SQL of the main view and every sub-view.
                            var viewSqlBuilds = new List<(int SubSqlIndex, SqlViewBuilder SqlViewBuilder, List<SqlBuildResult> SqlResults)>();

                            // Index -1 is the main view, and 0 up to Count-1 are its sub-views.
                            // Example: view "V" with two SubSqls gives the names V, V_00 and V_01;
                            // index 10 gives V_10.
                            for (var subSqlIndex = -1; subSqlIndex < viewData.SubSqls.Count; subSqlIndex++)
                            {
                                var tempView = viewName;
                                List<Column> missingSubViewCols = null;
                                if (subSqlIndex >= 0)
                                {
                                    tempView = viewName + "_" + subSqlIndex.ToString("00");
                                    // FindMissingCols compares the sub-view with the main view,
                                    // and its result goes to that sub-view's builder.
                                    var missingSubViewColsResult = await FindMissingCols(configuration, viewData, viewName, tempView);
                                    missingSubViewCols = missingSubViewColsResult;
                                }

                                IReadOnlyList<Column> subViewColumns = null;
                                // A sub-view's own columns are read only when sum columns are
                                // requested, because only then is a narrowed type map needed.
                                if (subSqlIndex >= 0 && fetchDataRequest.SumColumns != null && fetchDataRequest.SumColumns.Length > 0)
                                {
                                    subViewColumns = await ReadViewColumnsAsync(configuration, tempView);
                                }

                                // The main view uses the cached column list. A sub-view uses its
                                // own columns, or null when they were not read.
                                var sqlViewColumns = subSqlIndex < 0
                                    ? columns.OfType<string>().ToList()
                                    : subViewColumns?.Select(column => column.Name).ToList();
                                // When a sub-view's columns were read, the type map is narrowed to
                                // them; otherwise the main map is reused.
                                var sqlViewTypeMap = subViewColumns == null
                                    ? columnTypeMap
                                    : CreateSubViewColumnTypeMap(columnTypeMap, subViewColumns);

                                // Natural sort stays on unless the view settings set it to false,
                                // and missing settings also mean on. Default sort by object id
                                // works the same way with the request flag.
                                var sqlViewBuilderForSubSql = new SqlViewBuilder(columns, dataSourceRequest, tempView, isGrouped.Value,
                                    useSqlFunctions, fetchDataRequest.SumColumns, missingSubViewCols, null,
                                    sqlViewTypeMap, classDisplayNameMap, viewData.ViewSettingsObject?.NaturalSort != false, null, numericTextSortColumns, fetchDataRequest.DefaultSortByObjId != false, sqlViewColumns);

                                // The main builder is kept so its sort can later order the merged
                                // rows from all views.
                                if (subSqlIndex == -1)
                                    sqlViewBuilder = sqlViewBuilderForSubSql;

                                viewSqlBuilds.Add((SubSqlIndex: subSqlIndex,
                                    SqlViewBuilder: sqlViewBuilderForSubSql,
                                    SqlResults: sqlViewBuilderForSubSql.Build()));
                            }

                            // The key is built from every build result of the main view and all
                            // sub-views, in build order.
                            viewTotalItemCountCacheKey = canUseTotalItemCountCache
                                ? CreateTotalItemCountCacheKey(viewSqlBuilds.SelectMany(viewSqlBuild => viewSqlBuild.SqlResults))
                                : null;
                            // The cache is looked up only when caching is allowed; a hit writes
                            // the count into totalItemCount through the ref argument.
                            useCachedViewTotalItemCount = canUseTotalItemCountCache &&
                                TryUseCachedTotalItemCount(viewData, viewTotalItemCountCacheKey, ref totalItemCount);

                            // Holds a running per-column sum across views, so each sub-view's sum
                            // query adds to the totals of the views before it.
                            var groupSums = new Dictionary<string, double>();
                            // Groups rows by the first group member and is told whether further
                            // group levels exist; an empty member is passed when the request has
                            // no groups.
                            var groupCollector = new GroupRowCollector(
                                dataSourceRequest.Groups.Count > 0 ? dataSourceRequest.Groups[0].Member : string.Empty,
                                dataSourceRequest.Groups.Count > 1,
                                true);

                            // Builds are processed in the order they were added, main view first,
                            // so the main rows exist before sub-view rows are appended to them.
                            foreach (var viewSqlBuild in viewSqlBuilds)
                            {
                                var subSqlIndex = viewSqlBuild.SubSqlIndex;
                                var buildResults = viewSqlBuild.SqlResults;

                                // Each result is handled by its BuildType. Count queries are
                                // skipped entirely when a cached total was found.
                                foreach (var sqlResult in buildResults)
                                {
                                    if (sqlResult.BuildType == SqlBuildType.DataQuery)
                                    {
                                        var parameterForSubSql = sqlResult.Parameter;
                                        var sqlForSubSql = sqlResult.Sql;

                                        // A data query with empty SQL or a null parameter is
                                        // skipped without error.
                                        if (!string.IsNullOrEmpty(sqlForSubSql) && parameterForSubSql != null)
                                        {
                                            dataSqlViewResult = await ConnectionManager.ReadDictionaryAsync(
                                                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                                                sqlForSubSql, parameterForSubSql);
                                            var isMainDataResult = subSqlIndex == -1;
                                            // For sub-views, null is passed instead of the
                                            // response, so their failures don't touch the
                                            // response. A main-view failure ends the request,
                                            // while a sub-view failure only skips that result.
                                            if (HandleDataResultFailure(logger, dataSqlViewResult, sqlForSubSql, isMainDataResult ? fetchDataResponse : null))
                                            {
                                                if (isMainDataResult)
                                                    return fetchDataResponse;

                                                continue;
                                            }

                                            if (subSqlIndex == -1)
                                            {
                                                // The main view's rows become the base list that
                                                // sub-view rows are appended to.
                                                mainSqlViewResult = dataSqlViewResult;
                                            }
                                            else if (mainSqlViewResult is not null && dataSqlViewResult.Data != null &&
                                                     mainSqlViewResult is { Columns: not null, Data: not null })
                                            {
                                                // Each sub-view row gets every main column it lacks,
                                                // set to null, and TryAdd keeps values already
                                                // present. Example: main columns A, B, C and a sub
                                                // row {A:1} give {A:1, B:null, C:null}.
                                                foreach (var subSqlData in dataSqlViewResult.Data)
                                                {
                                                    foreach (var mainColumn in mainSqlViewResult.Columns)
                                                    {
                                                        subSqlData.TryAdd(mainColumn.Name, null);
                                                    }

                                                    // Rows are appended after the main rows; the final
                                                    // order comes from the main builder's SortItems
                                                    // after the loop.
                                                    mainSqlViewResult.Data.Add(subSqlData);
                                                }
                                            }

                                            sqlForSubSql = null;
                                        }
                                    }
                                    else if (!useCachedViewTotalItemCount &&
                                             sqlResult.BuildType == SqlBuildType.CountQuery)
                                    {
                                        // Counts from the main view and each sub-view are added up
                                        // into a single total.
                                        var parameterForSubSql = sqlResult.Parameter;
                                        var sqlForSubSql = sqlResult.Sql;

                                        if (!string.IsNullOrEmpty(sqlForSubSql) && parameterForSubSql != null)
                                        {
                                            dataSqlViewResult = await ConnectionManager.ReadDictionaryAsync(
                                                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                                                sqlForSubSql, parameterForSubSql);
                                            var isMainDataResult = subSqlIndex == -1;
                                            if (HandleDataResultFailure(logger, dataSqlViewResult, sqlForSubSql, isMainDataResult ? fetchDataResponse : null))
                                            {
                                                if (isMainDataResult)
                                                    return fetchDataResponse;

                                                // A failed sub-view count is skipped, and clearing
                                                // useSubTableSql stops the partial total from being
                                                // cached.
                                                useSubTableSql = false;
                                                continue;
                                            }

                                            // The first count moves the total from -1 to 0 so
                                            // later counts can be added to it.
                                            if (totalItemCount < 0)
                                                totalItemCount = 0;
                                            if (dataSqlViewResult.Data != null && dataSqlViewResult.Data.Count > 0 &&
                                                dataSqlViewResult.Data[0].ContainsKey("COUNT"))
                                            {
                                                // Example: main COUNT 120 plus V_00 COUNT 30 gives
                                                // 150. The value is parsed from its string form.
                                                totalItemCount += int.Parse(dataSqlViewResult.Data[0]["COUNT"].ToString());
                                                hasValidSubSqlData = true;
                                            }
                                            else
                                            {
                                                // Without a COUNT column the number of cached rows
                                                // is added instead, and caching of the total is
                                                // disabled.
                                                totalItemCount += tableData.Count;
                                                useSubTableSql = false;
                                            }

                                            sqlForSubSql = null;
                                        }
                                    }
                                    else if (sqlResult.BuildType == SqlBuildType.GroupCountQuery)
                                    {
                                        var parameterForSubSql = sqlResult.Parameter;
                                        var sqlForSubSql = sqlResult.Sql;

                                        if (!string.IsNullOrEmpty(sqlForSubSql) && parameterForSubSql != null)
                                        {
                                            dataSqlViewResult = await ConnectionManager.ReadDictionaryAsync(
                                                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                                                sqlForSubSql, parameterForSubSql);
                                            var isMainDataResult = subSqlIndex == -1;
                                            if (HandleDataResultFailure(logger, dataSqlViewResult, sqlForSubSql, isMainDataResult ? fetchDataResponse : null))
                                            {
                                                if (isMainDataResult)
                                                    return fetchDataResponse;

                                                continue;
                                            }

                                            if (dataSqlViewResult.Data != null && dataSqlViewResult.Data.Count > 0)
                                            {
                                                // GroupedData is assigned from the collector's
                                                // Groups only the first time group rows arrive;
                                                // group rows from later views go to the same
                                                // collector.
                                                sqlViewResult.GroupedData ??= groupCollector.Groups;

                                                foreach (var groupedRow in dataSqlViewResult.Data)
                                                {
                                                    groupCollector.Add(groupedRow);
                                                }
                                            }

                                            sqlForSubSql = null;
                                        }
                                    }
                                    else if (sqlResult.BuildType == SqlBuildType.SumQuery)
                                    {
                                        var parameterForSubSql = sqlResult.Parameter;

                                        // Unlike the other query kinds, this one is not checked
                                        // for empty SQL or a null parameter; a null Sql is passed
                                        // on as an empty string.
                                        dataSqlViewResult = await ConnectionManager.ReadDictionaryAsync(
                                            configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                                            sqlResult.Sql ?? string.Empty, parameterForSubSql);
                                        var isMainDataResult = subSqlIndex == -1;
                                        if (HandleDataResultFailure(logger, dataSqlViewResult, sqlResult.Sql ?? string.Empty, isMainDataResult ? fetchDataResponse : null))
                                        {
                                            if (isMainDataResult)
                                                return fetchDataResponse;

                                            continue;
                                        }

                                        if (dataSqlViewResult.Data != null && dataSqlViewResult.Data.Count > 0)
                                        {
                                            if (fetchDataResponse.SumColumns == null)
                                                fetchDataResponse.SumColumns = new List<FetchDataSumColumn>();

                                            if (dataSqlViewResult.Columns != null &&
                                                dataSqlViewResult.Columns.Count > 0)
                                            {
                                                for (var i = 0;
                                                     i < dataSqlViewResult.Columns.Count;
                                                     i++)
                                                {
                                                    FetchDataSumColumn fetchDataSumColumn = new();
                                                    fetchDataSumColumn.ColumnName = dataSqlViewResult.Columns[i].Name;
                                                    // Adds this view's sum to the running total for the
                                                    // column. Example: main view Amount 10.5, then V_00
                                                    // Amount 4.5, gives groupSums["Amount"] = 15.
                                                    var subViewSum = FooterSum.SumColumn(dataSqlViewResult.Data,
                                                        dataSqlViewResult.Columns[i].Name,
                                                        numericTextSortColumns) +
                                                        groupSums.GetValueOrDefault(dataSqlViewResult.Columns[i].Name);
                                                    groupSums[dataSqlViewResult.Columns[i].Name] = subViewSum;
                                                    fetchDataSumColumn.Sum = FetchDataSumColumn.Format(subViewSum);

                                                    // If an entry for the column already exists, its Sum
                                                    // is overwritten with the new running total;
                                                    // otherwise a new entry is appended. A column summed
                                                    // in several views therefore keeps one entry holding
                                                    // the running total.
                                                    var replaced = false;
                                                    foreach (var sumColumn in fetchDataResponse.SumColumns)
                                                    {
                                                        if (sumColumn.ColumnName == fetchDataSumColumn.ColumnName)
                                                        {
                                                            replaced = true;
                                                            sumColumn.Sum = fetchDataSumColumn.Sum;
                                                            continue;
                                                        }
                                                    }

                                                    if (!replaced)
                                                        fetchDataResponse.SumColumns.Add(fetchDataSumColumn);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // When any group rows arrived, the collector's group sums and grand
                            // total replace the per-column sums built above.
                            if (sqlViewResult.GroupedData != null)
                            {
                                sqlViewResult.GroupSums = groupCollector.ToWireGroupSums();
                                fetchDataResponse.SumColumns = groupCollector.ToWireGrandTotal();
                            }

                            // The total is cached only when it was computed in this call, at least
                            // one COUNT was read, no sub-view count failed or fell back, and a key
                            // exists.
                            if (canUseTotalItemCountCache && !useCachedViewTotalItemCount && hasValidSubSqlData &&
                                useSubTableSql && viewTotalItemCountCacheKey != null)
                            {
                                viewData.SetTotalItemCount(viewTotalItemCountCacheKey, totalItemCount);
                            }

                            // The merged rows are sorted by the main builder and replace
                            // tableData. When the main result has no Data, tableData is emptied
                            // instead.
                            if (sqlViewBuilder != null && mainSqlViewResult != null)
                            {
                                sqlViewBuilder.SortItems(mainSqlViewResult);
                                if (mainSqlViewResult.Data != null)
                                {
                                    tableData = ConvertToExpandoList(mainSqlViewResult.Data);
                                }
                                else
                                {
                                    tableData.Clear();
                                }
                            }

                            sqlViewBuilder = null;
                            mainSqlViewResult = null;
                            viewSqlBuilds = null;
                            groupSums = null;
                            groupCollector = null;
                        }
                        else
                        {
                            // A plain view gets a single builder that receives the whole request
                            // and no missing-column list.
                            var sqlViewBuilder = new SqlViewBuilder(columns, dataSourceRequest, viewName, isGrouped.Value,
                                useSqlFunctions, fetchDataRequest.SumColumns, null, fetchDataRequest, columnTypeMap,
                                classDisplayNameMap, viewData.ViewSettingsObject?.NaturalSort != false,
                                null, numericTextSortColumns,
                                fetchDataRequest.DefaultSortByObjId != false,
                                columns.OfType<string>().ToList());
                            sqlResults = sqlViewBuilder.Build();

                            // The cache key comes from this builder's results alone.
                            if (canUseTotalItemCountCache)
                            {
                                viewTotalItemCountCacheKey = CreateTotalItemCountCacheKey(sqlResults);
                                useCachedViewTotalItemCount = TryUseCachedTotalItemCount(viewData,
                                    viewTotalItemCountCacheKey, ref totalItemCount);
                            }

                            // The results are used by position: index 0 is run as the data query
                            // without checking its BuildType, index 1 is the count when it is a
                            // CountQuery, and index 2 is the group-count query used further down.
                            if (sqlResults.Count > 0)
                            {
                                var parameter = sqlResults[0].Parameter;
                                var sql = sqlResults[0].Sql;

                                if (!string.IsNullOrEmpty(sql) && parameter != null)
                                {
                                    dataSqlViewResult = await ConnectionManager.ReadDictionaryAsync(
                                        configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql,
                                        parameter);
                                    // A failed data query ends the request with the response that
                                    // HandleDataResultFailure filled.
                                    if (HandleDataResultFailure(logger, dataSqlViewResult, sql, fetchDataResponse))
                                    {
                                        return fetchDataResponse;
                                    }
                                    // The second argument is the negation of isGrouped, so it is
                                    // true for ungrouped requests.
                                    sqlViewBuilder.SortItems(dataSqlViewResult, !isGrouped.Value);
                                    // When extra columns were requested, columns, types and
                                    // columnTypes are rebuilt from the returned result, so the
                                    // serialized page describes the added columns. These rebuilt
                                    // lists are not written back to the cache.
                                    if (fetchDataRequest is { AddColumns: not null })
                                    {
                                        if (dataSqlViewResult != null && dataSqlViewResult.Columns != null)
                                        {
                                            List<Column> cols = dataSqlViewResult.Columns;
                                            columns = new ArrayList();
                                            types = new ArrayList();
                                            for (int col = 0; col < cols.Count; col++)
                                            {
                                                columns.Add(cols[col].Name);
                                                types.Add(cols[col].ColType);
                                            }

                                            columnTypes = new List<ColumnType>();
                                            for (var i = 0; i < columns.Count; i++)
                                            {
                                                ColumnType ct = new();
                                                ct.ColumnName = columns[i]?.ToString();
                                                ct.Type = (Type)types[i];
                                                columnTypes.Add(ct);
                                            }
                                        }
                                    }

                                    if (dataSqlViewResult.Data != null)
                                    {
                                        tableData = ConvertToExpandoList(dataSqlViewResult.Data);
                                    }
                                    else
                                    {
                                        tableData.Clear();
                                    }

                                    sql = null;
                                }

                            }

                            //Add RecordCount If Excute Multiple
                            if (!useCachedViewTotalItemCount && sqlResults.Count > 1 && sqlResults[1].BuildType == SqlBuildType.CountQuery)
                            {
                                var parameter = sqlResults[1].Parameter;
                                var sql = sqlResults[1].Sql;

                                if (!string.IsNullOrEmpty(sql) && parameter != null)
                                {
                                    dataSqlViewResult = await ConnectionManager.ReadDictionaryAsync(
                                        configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql,
                                        parameter);
                                    // A failed count is not fatal here; the total falls back to
                                    // the number of rows the data query returned.
                                    if (HandleDataResultFailure(logger, dataSqlViewResult, sql, null))
                                    {
                                        totalItemCount = tableData.Count;
                                    }
                                    else if (dataSqlViewResult.Data != null && dataSqlViewResult.Data.Count > 0 &&
                                             dataSqlViewResult.Data[0].ContainsKey("COUNT"))
                                    {
                                        // Here the count replaces the total instead of adding to
                                        // it, since there is only one view.
                                        totalItemCount = int.Parse(dataSqlViewResult.Data[0]["COUNT"].ToString());
                                        hasValidSubSqlData = true;
                                    }
                                    else
                                    {
                                        totalItemCount =
                                            tableData
                                                .Count;
                                    }

                                    sql = null;
                                }

                            }

                            // Same caching rule as in the sub-view branch, without the
                            // useSubTableSql check, because no sub-view counts exist here.
                            if (canUseTotalItemCountCache && !useCachedViewTotalItemCount && hasValidSubSqlData &&
                                viewTotalItemCountCacheKey != null)
                            {
                                viewData.SetTotalItemCount(viewTotalItemCountCacheKey, totalItemCount);
                            }

                            // Only the first SumQuery is run, because of the break below, and its
                            // sums replace any SumColumns set before.
                            for (int i = 0; i < sqlResults.Count; i++)
                            {
                                if (sqlResults[i].BuildType == SqlBuildType.SumQuery)
                                {
                                    var parameter = sqlResults[i].Parameter;

                                    dataSqlViewResult = await ConnectionManager.ReadDictionaryAsync(
                                        configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                                        sqlResults[i].Sql ?? string.Empty, parameter);
                                    if (HandleDataResultFailure(logger, dataSqlViewResult, sqlResults[i].Sql ?? string.Empty, fetchDataResponse))
                                    {
                                        return fetchDataResponse;
                                    }
                                    if (dataSqlViewResult.Data != null && dataSqlViewResult.Data.Count > 0)
                                    {
                                        // A fresh list is created, so any earlier sums are
                                        // discarded.
                                        fetchDataResponse.SumColumns = new List<FetchDataSumColumn>();
                                        if (dataSqlViewResult.Columns != null && dataSqlViewResult.Columns.Count > 0)
                                        {
                                            for (var i2 = 0;
                                                i2 < dataSqlViewResult.Columns.Count;
                                                i2++)
                                            {
                                                FetchDataSumColumn fetchDataSumColumn = new();
                                                fetchDataSumColumn.ColumnName = dataSqlViewResult.Columns[i2].Name;
                                                var sum = FooterSum.SumColumn(dataSqlViewResult.Data,
                                                    dataSqlViewResult.Columns[i2].Name,
                                                    numericTextSortColumns);
                                                fetchDataSumColumn.Sum = FetchDataSumColumn.Format(sum);

                                                fetchDataResponse.SumColumns.Add(fetchDataSumColumn);
                                            }
                                        }
                                    }

                                    break;
                                }
                            }

                            sqlViewBuilder = null;
                        }

                        // Filtering, sorting and paging were already done in SQL, so they are
                        // reset before the in-memory pass. With PageSize 0 nothing is paged again,
                        // and ToDataSourceResultAsync only applies grouping and aggregates to
                        // tableData.
                        dataSourceRequest.Page = 1;
                        dataSourceRequest.Filters.Clear();
                        dataSourceRequest.Sorts.Clear();
                        dataSourceRequest.PageSize = 0;

                        dsRequestResult = await tableData.ToDataSourceResultAsync(dataSourceRequest);
                        // Total is overwritten with the SQL count, which is still -1 when no count
                        // was obtained.
                        dsRequestResult.Total = totalItemCount;
                        if (dataSourceRequest.Groups.Count > 0)
                        {
                            // In the sub-view branch sqlResults stays null, so this step is
                            // skipped and the groups from the collector are kept.
                            if (sqlResults?.Count > 2)
                            {
                                var parameter = sqlResults[2].Parameter;
                                var sql = sqlResults[2].Sql;

                                if (!string.IsNullOrEmpty(sql) && parameter != null)
                                {

                                    var dataSqlGroupedCountRowResult = await ConnectionManager.ReadDictionaryAsync(
                                        configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql,
                                        parameter);
                                    if (HandleDataResultFailure(logger, dataSqlGroupedCountRowResult, sql, fetchDataResponse))
                                    {
                                        return fetchDataResponse;
                                    }
                                    if (dataSqlGroupedCountRowResult.Data != null && dataSqlGroupedCountRowResult.Data.Count > 0)
                                    {
                                        // This collector gets false as its third argument, unlike
                                        // the sub-view collector; its groups, group sums and grand
                                        // total replace whatever was set before.
                                        var dataSourceGroupCollector = new GroupRowCollector(
                                            dataSourceRequest.Groups[0].Member, dataSourceRequest.Groups.Count > 1, false);
                                        foreach (var row in dataSqlGroupedCountRowResult.Data)
                                        {
                                            dataSourceGroupCollector.Add(row);
                                        }

                                        sqlViewResult.GroupedData = dataSourceGroupCollector.Groups;
                                        sqlViewResult.GroupSums = dataSourceGroupCollector.ToWireGroupSums();
                                        fetchDataResponse.SumColumns = dataSourceGroupCollector.ToWireGrandTotal();
                                    }
                                    else
                                    {
                                        // When the group-count query returns no rows, the groups
                                        // built in memory from tableData are used instead.
                                        sqlViewResult.GroupedData = dsRequestResult.Data.Cast<AggregateFunctionsGroup>().ToList();
                                    }

                                    sql = null;
                                }
                            }

                            // Grouped requests without a group-count result also fall back to the
                            // in-memory groups.
                            if (sqlViewResult.GroupedData == null)
                            {
                                sqlViewResult.GroupedData = dsRequestResult.Data.Cast<AggregateFunctionsGroup>().ToList();
                            }
                        }
                        else
                        {
                            // The rows are copied into a List of object, which is what
                            // ObjectData.Data takes.
                            List<ExpandoObject> expandoObject =
                                dsRequestResult.Data.Cast<ExpandoObject>().ToList();
                            List<object> result = new List<object>();
                            for (int i = 0; i < expandoObject.Count(); i++)
                            {
                                result.Add(expandoObject[i]);
                            }

                            // The page rows are serialized together with columnTypes as their
                            // column metadata. An empty result string leaves CurrentPageData null.
                            var sObjectData = PririDex.Common.Objects.Seltavan.Converter.SerializeSingeObjectData(
                                new List<ObjectData>()
                                {
                                    new()
                                    {
                                        Data = result, 
                                        Columns = columnTypes
                                    }
                                });
                            if (!string.IsNullOrEmpty(sObjectData))
                            {
                                sqlViewResult.CurrentPageData = System.Text.Encoding.UTF8.GetBytes(sObjectData);
                            }
                        }

                        sqlResults = null;
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the SQL pipeline is logged, sent to Sentry, and
                        // returned as the raw exception message.
                        logger.Error("FetchDataDts SQL pipeline failed.", ex);
                        SentrySdk.CaptureException(ex);
                        fetchDataResponse.ErrorMessage = ex.Message;
                        return fetchDataResponse;
                    }

                    // This fallback runs the original request in memory when no result was
                    // produced above. Filters are first given types from the column lists, and if
                    // the first attempt throws, it is retried once with all filters removed.
                    if (dsRequestResult == null)
                    {
                        Helper.PrepareFilterTypes(dataSourceRequest.Filters, columns, types);
                        // If both attempts throw, dsRequestResult stays null and the grouping,
                        // aggregate and page steps below are skipped.
                        for (int i = 0; i < 2; i++)
                        {
                            try
                            {
                                dsRequestResult = await tableData.ToDataSourceResultAsync(dataSourceRequest);
                            }
                            catch (Exception)
                            {
                                if (i == 0)
                                {
                                    dataSourceRequest.Filters.Clear();
                                    continue;
                                }
                            }

                            break;
                        }

                        // Aggregate results are copied only when the request asked for aggregates.
                        if (dsRequestResult != null && dataSourceRequest.Aggregates.Count > 0)
                            sqlViewResult.AggregateData = dsRequestResult.AggregateResults.ToList();

                        if (dsRequestResult != null && dataSourceRequest.Groups.Count > 0)
                            sqlViewResult.GroupedData = dsRequestResult.Data.Cast<AggregateFunctionsGroup>().ToList();
                        else if (dsRequestResult != null)
                        {
                            List<ExpandoObject> expandoObject =
                                dsRequestResult.Data.Cast<ExpandoObject>().ToList();
                            List<object> result = new List<object>();
                            for (int i = 0; i < expandoObject.Count(); i++)
                            {
                                result.Add(expandoObject[i]);
                            }

                            var sObjectData = PririDex.Common.Objects.Seltavan.Converter.SerializeSingeObjectData(
                                new List<ObjectData>()
                                {
                                    new()
                                    {
                                        Data = result, 
                                        Columns = columnTypes
                                    }
                                });
                            if (!string.IsNullOrEmpty(sObjectData))
                            {
                                sqlViewResult.CurrentPageData = System.Text.Encoding.UTF8.GetBytes(sObjectData);
                            }
                        }
                    }

                    // A known SQL count (0 or more) takes precedence; otherwise the in-memory
                    // total is used, or null when there is no result at all.
                    sqlViewResult.TotalItemCount = totalItemCount > -1 ? totalItemCount : dsRequestResult?.Total;
                    // Group keys are normalised before the envelope is attached, so grouped data
                    // is ready for transport.
                    NormalizeGroupKeysForTransport(sqlViewResult.GroupedData);
                    stopWatchConvert.Stop();

                    // The envelope is attached only when the query block completes; early returns
                    // leave DataEnvelope unset.
                    fetchDataResponse.DataEnvelope = sqlViewResult;

                    dsRequestResult = null;
                    sqlViewResult = null;
                    viewTotalItemCountCacheKey = null;
                }
                catch (Exception ex)
                {
                    // Catches exceptions from the fallback, normalisation or envelope steps; the
                    // message is returned without logging or Sentry capture.
                    fetchDataResponse.ErrorMessage = ex.Message;
                }
            }

            stopWatchTotal.Stop();
            // "Serial" covers the row conversion during the reload plus the query pipeline, while
            // "Out" covers the whole call.
            if (logger.IsDebugEnabled) logger.Debug("FetchDataDts Serial: " + stopWatchConvert.Elapsed.TotalSeconds.ToString("0.0000") + " sec.");
            if (logger.IsDebugEnabled) logger.Debug("FetchDataDts Out: " + stopWatchTotal.Elapsed.TotalSeconds.ToString("0.0000") + " sec.");
            return fetchDataResponse;
        }
    }
}
