/*
 * Finds where one object, given by class id and object id, falls in a Telerik grid view under the
 * request's sorting, filtering and grouping. The public method checks its inputs and the cached
 * view metadata, and loads class display names only when the request needs them. It then picks one
 * strategy: grouped requests go to the grouped locator, a view without sub-SQLs is located with
 * one builder, and a view with sub-SQLs is either searched view by view or read in full, merged
 * and sorted in memory. The class manager's UseSqlFunctions setting decides between SQL-side
 * paging and in-memory paging. Failures come back as a response whose Reason is set.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using OpenAI.Chat;
using PririDex.Common.Database;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.Common.Services.ViewCache;
using PririDex.Infrastructure.Data;
using PririDex.Server.WebApi.Services;
using Sentry;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Telerik.DataSource;


namespace PririDex.Server.WebApi.Communication
{
    public partial class Views
    {
            /// <summary>
            /// Only configuration, logger, resources, cache and request are null-checked.
            /// searchString and searchResponse may be null, and they reach a builder only when the
            /// view has no sub-SQLs. The result is Found false when no view holds the row, or
            /// carries a Reason when metadata or data can't be obtained.
            /// </summary>
            public static async Task<LocateGridRowResponse> LocateGridRowAsync(
                IConfiguration configuration,
                ILog logger,
                StaticSeltavanResourcesService seltavanResources,
                ViewData viewCache,
                string viewName,
                DataSourceRequest dtsRequest,
                string? searchString,
                GetViewQueryResponse? searchResponse,
                int classId,
                int objectId,
                IReadOnlyDictionary<string, string> groupIntervals,
                bool defaultSortByObjId,
                CancellationToken cancellationToken)
            {
                if (configuration is null)
                    throw new ArgumentNullException(nameof(configuration));
                if (logger is null)
                    throw new ArgumentNullException(nameof(logger));
                if (seltavanResources is null)
                    throw new ArgumentNullException(nameof(seltavanResources));
                if (viewCache is null)
                    throw new ArgumentNullException(nameof(viewCache));
                if (dtsRequest is null)
                    throw new ArgumentNullException(nameof(dtsRequest));

                // Without both column names and column types, neither the type map nor the SQL
                // builders can be formed, so the lookup stops with a reason and runs no query.
                if (viewCache.Columns == null || viewCache.Columns.Count <= 0
                    || viewCache.Types == null || viewCache.Types.Count <= 0)
                {
                    return new LocateGridRowResponse
                    {
                        Reason = "view-cache-unavailable"
                    };
                }

                // Every builder created below shares this type map, the class names and the
                // numeric-text column set, so all views are sorted under the same rules.
                var columnTypes = CreateColumnTypeMap(viewCache.Columns, viewCache.Types);
                IReadOnlyList<(int ClassId, string ClassName)>? classNames = null;
                var numericTextColumns = await seltavanResources.GetNumericTextSortColumnsAsync();

                var subSqlCount = viewCache.SubSqls?.Count ?? 0;
                // Class names are loaded only when the request, checked against the cached
                // columns, needs them; otherwise classNames stays null and is passed on as null.
                // The delegate reads from the connection string under
                // SeltavanConfiguration:ConnectionString.
                if (RequiresClassDisplayNames(dtsRequest, viewCache.Columns))
                {
                    classNames = await LoadClassDisplayNamesAsync(
                        viewCache,
                        seltavanResources.ClassManager,
                        logger,
                        viewName,
                        subSqlCount,
                        readClassIdsAsync: subSqlClassNamesSql => ConnectionManager.ReadDictionaryAsync(
                            configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
                            subSqlClassNamesSql, null, 30, cancellationToken));

                    // A null result means the names could not be loaded, and positions that depend
                    // on class names can't be computed without them.
                    if (classNames == null)
                    {
                        return new LocateGridRowResponse
                        {
                            Reason = "class-metadata-unavailable"
                        };
                    }
                }

                // Any grouping takes the grouped path. That path handles sub-SQLs and search on
                // its own and does not use the defaultSortByObjId argument.
                if (dtsRequest.Groups.Count > 0)
                {
                    return await LocateGroupedGridRowAsync(
                        configuration,
                        viewCache,
                        viewName,
                        dtsRequest,
                        searchString,
                        searchResponse,
                        classId,
                        objectId,
                        columnTypes,
                        classNames,
                        groupIntervals,
                        numericTextColumns,
                        cancellationToken);
                }

                // A null UseSqlFunctions counts as true, so SQL-side paging is the default.
                var useSqlFunctions = seltavanResources.ClassManager.UseSqlFunctions ?? true;
                if (subSqlCount == 0)
                {
                    // Search text and the earlier search result reach a builder only here, where
                    // the view has no sub-SQLs; the sub-SQL builders below get no fetch request.
                    var requestForWithClause = new FetchDataDtsRequest
                    {
                        SearchString = searchString,
                        ViewQueryResponse = searchResponse
                    };
                    var viewQueryBuilder = new SqlViewBuilder(
                        viewCache.Columns,
                        dtsRequest,
                        viewName,
                        usePaging: useSqlFunctions,
                        missingColumns: null,
                        fetchDataRequest: requestForWithClause,
                        columnTypes: columnTypes,
                        classNames: classNames,
                        naturalSort: viewCache.ViewSettingsObject?.NaturalSort != false,
                        groupIntervals: null,
                        numericTextColumns: numericTextColumns,
                        defaultSortByObjId: defaultSortByObjId);

                    // usePaging was set from useSqlFunctions above, so the builder matches the
                    // locator chosen here: SQL-paged when true, materialized otherwise.
                    if (useSqlFunctions)
                    {
                        return await LocateSqlPagedRowAsync(
                            configuration,
                            viewQueryBuilder,
                            classId,
                            objectId,
                            dtsRequest.PageSize,
                            cancellationToken);
                    }

                    // Reached only when SQL functions are off, with a builder created with
                    // usePaging false.
                    return await LocateMaterializedRowAsync(
                        configuration,
                        viewQueryBuilder,
                        classId,
                        objectId,
                        dtsRequest.PageSize,
                        cancellationToken);
                }

                // With sub-SQLs and SQL functions on, each view is located on its own and the
                // first hit wins, so rows from different views are never merged on this path.
                if (useSqlFunctions)
                {
                    // Index -1 stands for the main view, and 0 to subSqlCount-1 stand for the sub
                    // views. With two sub-SQLs on view "Orders", the loop tries "Orders", then
                    // "Orders_00", then "Orders_01".
                    for (var subSqlIndex = -1; subSqlIndex < subSqlCount; subSqlIndex++)
                    {
                        var subViewName = subSqlIndex < 0
                            ? viewName
                            : $"{viewName}_{subSqlIndex:00}";
                        // The main view uses the cached columns unchanged. Each sub view gets
                        // missingColumns from FindMissingCols, which is given both the main and
                        // the sub view name.
                        var customizedColumns = subSqlIndex < 0
                            ? null
                            : await FindMissingCols(configuration, viewCache, viewName, subViewName, 30, cancellationToken);
                        var viewQueryBuilder = new SqlViewBuilder(
                            viewCache.Columns,
                            dtsRequest,
                            subViewName,
                            usePaging: true,
                            missingColumns: customizedColumns,
                            fetchDataRequest: null,
                            columnTypes: columnTypes,
                            classNames: classNames,
                            naturalSort: viewCache.ViewSettingsObject?.NaturalSort != false,
                            groupIntervals: null,
                            numericTextColumns: numericTextColumns,
                            defaultSortByObjId: defaultSortByObjId);
                        var response = await LocateSqlPagedRowAsync(
                            configuration,
                            viewQueryBuilder,
                            classId,
                            objectId,
                            dtsRequest.PageSize,
                            cancellationToken);
                        // A set Reason ends the search at once, without trying the remaining
                        // views. A plain miss moves on to the next view.
                        if (response.Found || !string.IsNullOrEmpty(response.Reason))
                            return response;
                    }

                    // Reached only when every view answered with no hit and no reason.
                    return new LocateGridRowResponse { Found = false };
                }

                // With SQL functions off, every view is read unpaged and merged into the main
                // view's result, and the main view's builder then sorts and pages the combined
                // rows in memory.
                SqlViewBuilder? concatenatedBuilder = null;
                DataResult? concatenatedData = null;
                for (var subSqlIndex = -1; subSqlIndex < subSqlCount; subSqlIndex++)
                {
                    var subViewName = subSqlIndex < 0
                        ? viewName
                        : $"{viewName}_{subSqlIndex:00}";
                    var customizedColumns = subSqlIndex < 0
                        ? null
                        : await FindMissingCols(configuration, viewCache, viewName, subViewName, 30, cancellationToken);
                    var viewQueryBuilder = new SqlViewBuilder(
                        viewCache.Columns,
                        dtsRequest,
                        subViewName,
                        usePaging: false,
                        missingColumns: customizedColumns,
                        fetchDataRequest: null,
                        columnTypes: columnTypes,
                        classNames: classNames,
                        naturalSort: viewCache.ViewSettingsObject?.NaturalSort != false,
                        groupIntervals: null,
                        numericTextColumns: numericTextColumns,
                        defaultSortByObjId: defaultSortByObjId);
                    var subViewData = await ReadFlatRowsAsync(configuration, viewQueryBuilder, cancellationToken);

                    // The main view's builder and data become the target that each sub view's rows
                    // are appended to.
                    if (subSqlIndex < 0)
                    {
                        concatenatedBuilder = viewQueryBuilder;
                        concatenatedData = subViewData;
                        continue;
                    }

                    // Sub view rows can be merged only into a result that has both a row list and
                    // columns, and only if the sub view returned rows; otherwise no position is
                    // given.
                    if (concatenatedData == null
                        || concatenatedData.Data == null
                        || concatenatedData.Columns == null
                        || subViewData.Data == null)
                    {
                        return new LocateGridRowResponse
                        {
                            Reason = "position-unavailable"
                        };
                    }

                    foreach (var row in subViewData.Data)
                    {
                        // Each merged row gets a null entry for every main view column it lacks,
                        // so all rows share the main view's keys when sorted. TryAdd keeps values
                        // the row already has.
                        foreach (var column in concatenatedData.Columns)
                            row.TryAdd(column.Name, null);
                        concatenatedData.Data.Add(row);
                    }
                }

                // Guards against the main view's read having produced no result to sort.
                if (concatenatedBuilder == null || concatenatedData == null)
                {
                    return new LocateGridRowResponse
                    {
                        Reason = "position-unavailable"
                    };
                }

                // rowIndex stays -1 if the row isn't found or the callback never runs.
                var rowIndex = -1;
                concatenatedBuilder.SortItems(
                    concatenatedData,
                    doPaging: true,
                    beforePaging: rows =>
                    {
                        // The index is taken after sorting but before paging trims the list. It is
                        // therefore the row's place in the whole sorted result, not within one
                        // page.
                        rowIndex = FindRowIndex(rows, classId, objectId);
                    });

                // The page size goes along with the index so the response can be derived from
                // both.
                return CreatePositionResponse(rowIndex, dtsRequest.PageSize);
            }

            /// <summary>
            /// The grouped variant tries the main view and then each sub view in turn, using an
            /// unpaged builder that carries the caller's group intervals. It returns the first hit
            /// or the first reason.
            /// </summary>
            private static async Task<LocateGridRowResponse> LocateGroupedGridRowAsync(
                IConfiguration configuration,
                ViewData viewCache,
                string viewName,
                DataSourceRequest dtsRequest,
                string? searchString,
                GetViewQueryResponse? searchResponse,
                int classId,
                int objectId,
                IReadOnlyDictionary<string, Type> columnTypes,
                IReadOnlyList<(int ClassId, string ClassName)>? classNames,
                IReadOnlyDictionary<string, string> groupIntervals,
                IReadOnlyDictionary<string, bool> numericTextColumns,
                CancellationToken cancellationToken)
            {
                var subSqlCount = viewCache.SubSqls?.Count ?? 0;
                // The loop runs once, for index -1, when the view has no sub-SQLs, and covers the
                // main view plus every sub view otherwise.
                for (var subSqlIndex = -1; subSqlIndex < subSqlCount; subSqlIndex++)
                {
                    var subViewName = subSqlIndex < 0
                        ? viewName
                        : $"{viewName}_{subSqlIndex:00}";
                    var customizedColumns = subSqlIndex < 0
                        ? null
                        : await FindMissingCols(configuration, viewCache, viewName, subViewName, 30, cancellationToken);
                    // Search is applied only when the view has no sub-SQLs, which matches the
                    // ungrouped path.
                    var requestForWithClause = subSqlCount == 0
                        ? new FetchDataDtsRequest
                        {
                            SearchString = searchString,
                            ViewQueryResponse = searchResponse
                        }
                        : null;
                    // Unlike the ungrouped builders, this builder always uses object id as the
                    // default sort and takes the group intervals.
                    var viewQueryBuilder = new SqlViewBuilder(
                        viewCache.Columns,
                        dtsRequest,
                        subViewName,
                        usePaging: false,
                        missingColumns: customizedColumns,
                        fetchDataRequest: requestForWithClause,
                        columnTypes: columnTypes,
                        classNames: classNames,
                        naturalSort: viewCache.ViewSettingsObject?.NaturalSort != false,
                        groupIntervals: groupIntervals,
                        numericTextColumns: numericTextColumns,
                        defaultSortByObjId: true);
                    // The request's groups are passed alongside the builder, so the row is located
                    // within the grouped layout.
                    var response = await LocateGroupedPathAsync(
                        configuration,
                        viewQueryBuilder,
                        dtsRequest.Groups,
                        classId,
                        objectId,
                        cancellationToken);
                    // A set Reason stops the loop, and a plain miss tries the next view.
                    if (response.Found || !string.IsNullOrEmpty(response.Reason))
                        return response;
                }

                // No view held the row and none reported a reason.
                return new LocateGridRowResponse { Found = false };
            }
    }
}
