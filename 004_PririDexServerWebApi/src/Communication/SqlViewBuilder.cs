/*
 * Builds SQL Server statements over one database view from a Telerik grid request: a paged row
 * query, a total count, per-group counts with optional group sums, a column-sum query, distinct
 * values of one column, one object's row position and one object's group values. Each public
 * builder checks its arguments, most first drop unknown group and sort members from the request,
 * and then the private Build assembles a SELECT from a type-specific projection, a shared WHERE,
 * optional joined extra columns, an ORDER BY and OFFSET/FETCH paging. Filter, search, object-id
 * and class-name values go into a parameter list whose names come from its current count (@P1,
 * @P2, ...), so the order of appends fixes the names. The sort order chosen while building is kept
 * in _sortOrder, and SortItems reuses it to sort and page rows in memory when SQL paging is off.
 */
using Exception = System.Exception;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using PririDex.Common.Database;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Query;
using PririDex.Common.Requests;
using Telerik.DataSource;
using Column = PririDex.Common.Objects.Query.Column;
using DbColumn = PririDex.Common.Database.Column;

namespace PririDex.Server.WebApi.Communication
{
    /// <summary>
    /// Instances hold state: building removes entries from the request's Groups and Sorts, can
    /// clear _isGrouped and refills _sortOrder, so SortItems has to run after Build on the same
    /// instance to see the order that Build chose.
    /// </summary>
    public class SqlViewBuilder
    {
        /// <summary>
        /// Allow-list of column names. Group members and the distinct column are checked with
        /// ArrayList.Contains, which is an exact, case-sensitive string match. Sort and filter
        /// members go through IsKnownMember, which ignores case.
        /// </summary>
        private ArrayList _columns;
        private DataSourceRequest _dsRequest;
        private string _viewName;
        /// <summary>
        /// Columns the grid expects but the view lacks. MissingColumnSource wraps the view in a
        /// subquery that adds each of them as a NULL column.
        /// </summary>
        private List<DbColumn> _missingColumns;
        private FetchDataDtsRequest _fetchDataRequest;
        /// <summary>
        /// CLR type per column name. It decides date grouping, natural or numeric-text ordering and
        /// how a group sum is computed.
        /// </summary>
        private IReadOnlyDictionary<string, Type> _columnTypes;
        /// <summary>
        /// When not null, sorting by CLASS_ID orders by display name through a CASE expression with
        /// one parameter for each entry.
        /// </summary>
        private IReadOnlyList<(int ClassId, string DisplayName)> _classNames;
        private bool _naturalSort;
        /// <summary>
        /// Group interval per member, read by GetGroupValueExpression. The group count query takes
        /// the interval from the request's GridViewColumns instead.
        /// </summary>
        private IReadOnlyDictionary<string, string> _groupIntervals;
        /// <summary>
        /// Text columns that sort and sum as numbers. The bool value is passed on as the dotDecimal
        /// flag.
        /// </summary>
        private IReadOnlyDictionary<string, bool> _numericTextColumns;
        /// <summary>
        /// When true, OBJECT_ID DESC closes every row or position ordering, even when the request
        /// has no sort.
        /// </summary>
        private bool _defaultSortByObjId;
        /// <summary>
        /// Columns that really exist in the view. Null makes SumColumnProjection treat every sum
        /// column as present, and makes GroupSumProjection go on to its type check.
        /// </summary>
        private IReadOnlyCollection<string> _viewColumns;
        /// <summary>
        /// Filled by each data or position build and read by SortItems. Every such build clears it
        /// first, so only the last build's order remains.
        /// </summary>
        private List<ColumnOrder> _sortOrder;
        private bool _isGrouped;
        /// <summary>
        /// True means rows are paged in SQL with OFFSET/FETCH. False leaves sorting and paging to
        /// SortItems in memory.
        /// </summary>
        private bool _usePaging;
        private string[] _sumColumns;

        // Aggregate column exposed in grouped result rows. Grouped sums can legally be identical to a
        // business column, so the row contract uses a reserved, unlikely-to-collide name.
        internal const string GroupSumPrefix = "GRP_SUM_";

        /// <summary>
        /// Only stores the arguments and validates none of them. Columns and the request are
        /// dereferenced later without null checks. _sortOrder starts empty, so SortItems called
        /// before any Build leaves the row order unchanged.
        /// </summary>
        public SqlViewBuilder(ArrayList columns, DataSourceRequest dsRequest, string viewName, bool isGrouped = false, bool usePaging = true, string[] sumColumns = null, List<DbColumn> missingColumns = null, FetchDataDtsRequest fetchDataRequest = null, IReadOnlyDictionary<string, Type> columnTypes = null, IReadOnlyList<(int ClassId, string DisplayName)> classNames = null, bool naturalSort = true, IReadOnlyDictionary<string, string> groupIntervals = null, IReadOnlyDictionary<string, bool> numericTextColumns = null, bool defaultSortByObjId = true, IReadOnlyCollection<string> viewColumns = null)
        {
            _columns = columns;
            _dsRequest = dsRequest;
            _viewName = viewName;
            _missingColumns = missingColumns;
            _fetchDataRequest = fetchDataRequest;
            _columnTypes = columnTypes;
            _classNames = classNames;
            _naturalSort = naturalSort;
            _groupIntervals = groupIntervals;
            _numericTextColumns = numericTextColumns;
            _defaultSortByObjId = defaultSortByObjId;
            _viewColumns = viewColumns;
            _isGrouped = isGrouped;
            _usePaging = usePaging;
            _sumColumns = sumColumns;
            _sortOrder = new List<ColumnOrder>();
        }

        // Resolves visible distinct filter values with the same SQL predicates as the default
        // statement. The selected column is whitelisted independently and only its identifier is
        // interpolated; filter values remain parameters.
        public SqlBuildResult BuildDistinctQuery(string columnName, int maxRowCount)
        {
            // The match is exact and case-sensitive here, unlike filter members, so a column whose
            // case differs from the allow-list is rejected.
            if (String.IsNullOrWhiteSpace(columnName) || !_columns.Contains(columnName))
            {
                throw new ArgumentException("Unknown distinct column.", nameof(columnName));
            }
            if (maxRowCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxRowCount));
            }

            var parameter = new List<IDataParameter>();
            // @max cannot clash with the @P names that filters use. Because it is added first, the
            // filter parameters below start at @P2.
            IDataParameter maxParameter = ConnectionManager.CreateParameter("@max", maxRowCount);
            if (maxParameter == null)
            {
                throw new NotSupportedException("The configured database provider does not support parameters.");
            }
            parameter.Add(maxParameter);

            // With a column Status and maxRowCount 50, this gives SELECT TOP(@max) with Status
            // quoted AS [GRP_VALUE], COUNT(*) AS [GRP_COUNT] FROM the quoted view WHERE
            // [OBJECT_ID] >= 0, followed by the filter and grouping.
            string quotedColumn = ConnectionManager.QuoteIdentifier(columnName);
            string sql = "SELECT TOP(@max) " + quotedColumn + " AS [GRP_VALUE], COUNT(*) AS [GRP_COUNT] "
                + "FROM " + ConnectionManager.QuoteIdentifier(_viewName) + " WHERE [OBJECT_ID] >= 0";
            // Null filters count as no filters. Each filter value becomes its own parameter,
            // appended after @max.
            string filter = FiltersToParameterizedQuery(_dsRequest.Filters ?? new List<IFilterDescriptor>(), ref parameter);
            if (!String.IsNullOrEmpty(filter))
            {
                sql += " AND " + filter;
            }
            // TOP is applied after this ORDER BY, so the result holds the first maxRowCount
            // distinct values in ascending order, each with its row count.
            sql += " GROUP BY " + quotedColumn + " ORDER BY " + quotedColumn;

            return new SqlBuildResult { BuildType = SqlBuildType.DistinctQuery, Parameter = parameter, Sql = sql };
        }

        // Resolves one object's 0-based row under the same filter/search and effective order this
        // builder would use for that object's page. Grouped grids have a different row model and
        // remain outside this builder-based feature.
        public SqlBuildResult BuildPositionQuery(int classId, int objectId)
        {
            if (classId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(classId));
            }
            if (objectId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(objectId));
            }
            // This check runs before normalization, so a request is rejected even when all of its
            // group members would later be dropped as unknown.
            if (_dsRequest.Groups.Count > 0 || _isGrouped)
            {
                throw new NotSupportedException("Grouped row positions require the grouped result model.");
            }

            // Normalization changes the caller's request object, and Build reads the trimmed
            // Groups and Sorts from it.
            NormalizeRequestMembers();
            var parameter = new List<IDataParameter>();
            string sql = Build(SqlBuildType.PositionQuery, ref parameter, classId, objectId);
            return new SqlBuildResult { BuildType = SqlBuildType.PositionQuery, Parameter = parameter, Sql = sql };
        }

        // Resolves the group values of one object under the same filter/search as BuildPositionQuery
        // and exposes them as row-set columns.
        public SqlBuildResult BuildGroupPathQuery(int classId, int objectId)
        {
            if (classId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(classId));
            }
            if (objectId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(objectId));
            }

            // Unlike the position query, normalization runs before the group check here, so a
            // request left with no known group member is rejected.
            NormalizeRequestMembers();
            if (_dsRequest.Groups.Count == 0)
            {
                throw new ArgumentException("The Grid request does not contain a supported grouped member.", "dsRequest");
            }

            var parameter = new List<IDataParameter>();
            string sql = Build(SqlBuildType.GroupPathQuery, ref parameter, classId, objectId);
            return new SqlBuildResult { BuildType = SqlBuildType.GroupPathQuery, Parameter = parameter, Sql = sql };
        }

        /// <summary>
        /// Trims the request in place. Group members are checked with the exact _columns.Contains
        /// and are dropped silently. Sort members are checked with the case-insensitive
        /// IsKnownMember and are logged. Each group entry is cast to SortDescriptor, so any entry
        /// of another type throws InvalidCastException.
        /// </summary>
        private void NormalizeRequestMembers()
        {
            for (int i = 0; i < _dsRequest.Groups.Count; i++)
            {
                if (!_columns.Contains(((SortDescriptor)_dsRequest.Groups[i]).Member))
                {
                    _dsRequest.Groups.RemoveAt(i);
                    // Stepping back keeps the element that moved into slot i from being skipped.
                    // With [A, X, B] and X unknown, X is removed at i = 1, i drops to 0, and the
                    // loop then checks B at i = 1.
                    i--;
                }
            }

            for (int i = 0; i < _dsRequest.Sorts.Count; i++)
            {
                if (!IsKnownMember(_dsRequest.Sorts[i].Member))
                {
                    // A sort member that is not a real column of this view must never be emitted into
                    // the ORDER BY clause: an unknown member therefore triggers the view's default
                    // ordering instead of building a statement that is guaranteed to fail to execute.
                    Log4NetLogger.Warn(typeof(SqlViewBuilder), string.Format(CultureInfo.InvariantCulture,
                        "Dropping unknown sort member '{0}' for view '{1}'. Available columns: {2}.",
                        _dsRequest.Sorts[i].Member, _viewName, DescribeAvailableColumns()));
                    _dsRequest.Sorts.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Returns statements in a fixed order: data, count, then the group count if any group
        /// survives normalization, then the sum query only for an ungrouped request with sum
        /// columns. Callers can match results by BuildType.
        /// </summary>
        public List<SqlBuildResult> Build()
        {
            NormalizeRequestMembers();

            List<SqlBuildResult> ds_result = new List<SqlBuildResult>();
            string ds_sql;
            // Each statement gets its own fresh list, so its parameter names start at @P1 again
            // and fit only that statement's SQL.
            List<IDataParameter> ds_parameter = new List<IDataParameter>();

            ds_sql = Build(SqlBuildType.DataQuery, ref ds_parameter);
            // The private Build returns an empty string only for group queries without groups or
            // for unsupported types, so the data and count statements are always added.
            if (!String.IsNullOrEmpty(ds_sql)) {
                ds_result.Add(new SqlBuildResult { BuildType = SqlBuildType.DataQuery, Parameter = ds_parameter, Sql = ds_sql });
            }

            ds_parameter = new List<IDataParameter>();
            ds_sql = Build(SqlBuildType.CountQuery, ref ds_parameter);
            if (!String.IsNullOrEmpty(ds_sql)) {
                ds_result.Add(new SqlBuildResult { BuildType = SqlBuildType.CountQuery, Parameter = ds_parameter, Sql = ds_sql });
            }

            if (_dsRequest.Groups.Count > 0)
            {
                ds_parameter = new List<IDataParameter>();
                ds_sql = Build(SqlBuildType.GroupCountQuery, ref ds_parameter);
                if (!String.IsNullOrEmpty(ds_sql)) {
                    ds_result.Add(new SqlBuildResult { BuildType = SqlBuildType.GroupCountQuery, Parameter = ds_parameter, Sql = ds_sql });
                }
            }
            else
            {
                // With no group left, the request is treated as flat. This enables SQL paging,
                // in-memory paging in SortItems and the sum query below.
                _isGrouped = false;
            }

            // Grouped sums are produced by the group count query through
            // AppendGroupSumProjections. This block covers the ungrouped case only.
            if (_isGrouped == false && _dsRequest.Groups.Count == 0 && _sumColumns != null && _sumColumns.Length > 0)
            {
                ds_sql = string.Empty;
                for (int i = 0; i < _sumColumns.Length; i++)
                {
                    if (!string.IsNullOrEmpty(_sumColumns[i]))
                    {
                        // With sum columns ["Amount", "", "Qty"] and Qty not in _viewColumns, the
                        // list becomes "[Amount], NULL AS [Qty]". The statement selects these
                        // columns for each matching row and applies no SUM in SQL.
                        ds_sql += SumColumnProjection(_sumColumns[i]) + ", ";
                    }
                }
                if (ds_sql.EndsWith(", "))
                {
                    ds_sql = ds_sql.Substring(0, ds_sql.Length - 2);
                }
                if (!string.IsNullOrEmpty(ds_sql))
                {
                    string sumPlaceholder = ds_sql;
                    ds_parameter = new List<IDataParameter>();
                    // Build emits the [!SUM] marker, and the column list replaces it afterwards.
                    // This lets the sum statement reuse the same WHERE and filter parameters as
                    // the data query.
                    ds_sql = Build(SqlBuildType.SumQuery, ref ds_parameter);
                    ds_sql = ds_sql.Replace("[!SUM]", sumPlaceholder);
                    ds_result.Add(new SqlBuildResult { BuildType = SqlBuildType.SumQuery, Parameter = ds_parameter, Sql = ds_sql });
                }
            }

            return ds_result;
        }

        /// <summary>
        /// Assembles one statement in this order: projection, FROM (the view or its missing-column
        /// subquery), the object-id predicate, grid filters, free-text search, extra joined
        /// columns, ORDER BY, then the position or group-path wrapper, then paging. targetClassId
        /// and targetObjectId are read only by the position and group-path types. Unsupported types
        /// return an empty string.
        /// </summary>
        private string Build(SqlBuildType buildType, ref List<IDataParameter> parameter, int targetClassId = 0, int targetObjectId = 0)
        {
            bool hasAddColumns = false;
            string selectPart = "SELECT ";
            string groupCol = string.Empty;
            TableList tblList = null;

            if (buildType == SqlBuildType.GroupPathQuery)
            {
                if (_dsRequest.Groups.Count == 0)
                {
                    return string.Empty;
                }

                var groupExpressions = new List<string>();
                for (int groupIndex = 0; groupIndex < _dsRequest.Groups.Count; groupIndex++)
                {
                    string member = ((SortDescriptor)_dsRequest.Groups[groupIndex]).Member;
                    // Group values are aliased GROUP_0, GROUP_1, ... in group order. Unknown
                    // members throw inside GetGroupValueExpression.
                    groupExpressions.Add(GetGroupValueExpression(member) + " AS [GROUP_" + groupIndex + "]");
                }
                selectPart = selectPart + "TOP (1) " + string.Join(", ", groupExpressions);
            }
            else if (buildType == SqlBuildType.GroupCountQuery)
            {
                if (_dsRequest.Groups.Count == 0)
                {
                    return string.Empty;
                }

                // A DateTime grid column that matches the first group member and has a known
                // interval replaces the plain column with a FORMAT expression. For example, Month
                // groups by FORMAT(col, 'MM.yyyy'), so every month shows up as one group value.
                if (_fetchDataRequest?.GridViewColumns != null && _fetchDataRequest.GridViewColumns.Count > 0)
                {
                    bool exited = false;
                    foreach (var gridColumn in _fetchDataRequest.GridViewColumns)
                    {
                        if (gridColumn.FieldName == ((SortDescriptor)_dsRequest.Groups[0]).Member && gridColumn.ColumnType == typeof(DateTime)
                            && FormatDateColumn(((SortDescriptor)_dsRequest.Groups[0]).Member, gridColumn.GroupInterval) != "DEFAULT")
                        {
                            exited = true;
                            groupCol = FormatDateColumn(((SortDescriptor)_dsRequest.Groups[0]).Member, gridColumn.GroupInterval);
                            selectPart = selectPart + groupCol + " AS [GRP_VALUE], COUNT(*) AS [GRP_COUNT]";
                        }
                    }
                    if (!exited)
                    {
                        selectPart = selectPart + ConnectionManager.QuoteIdentifier(((SortDescriptor)_dsRequest.Groups[0]).Member) + " AS [GRP_VALUE], COUNT(*) AS [GRP_COUNT]";
                    }
                }
                else
                {
                    selectPart = selectPart + ConnectionManager.QuoteIdentifier(((SortDescriptor)_dsRequest.Groups[0]).Member) + " AS [GRP_VALUE], COUNT(*) AS [GRP_COUNT]";
                }

                // Each sum column becomes an extra aliased aggregate after GRP_COUNT, one per
                // non-empty entry in _sumColumns.
                AppendGroupSumProjections(ref selectPart);
            }
            else if (buildType == SqlBuildType.DataQuery)
            {
                // [ADDCOLS] is a marker. It is replaced by joined extra columns further down or
                // removed when there are none.
                selectPart = selectPart + "*, [ADDCOLS]";
            }
            else if (buildType == SqlBuildType.CountQuery)
            {
                selectPart = selectPart + "COUNT(*) AS [COUNT]";
            }
            else if (buildType == SqlBuildType.SumQuery)
            {
                selectPart = selectPart + "[!SUM]";
            }
            else if (buildType == SqlBuildType.PositionQuery)
            {
                // Opens a derived table that numbers all filtered rows from 0, since ROW_NUMBER
                // starts at 1 and one is subtracted. [!POSITION_ORDER] is filled once the ORDER BY
                // is known, and the closing parenthesis and the outer class/object WHERE are
                // appended near the end.
                selectPart = selectPart + "TOP (1) [ROW_POSITION] FROM (SELECT [CLASS_ID], [OBJECT_ID], "
                    + "ROW_NUMBER() OVER ([!POSITION_ORDER]) - 1 AS [ROW_POSITION]";
            }
            else
            {
                return string.Empty;
            }

            // A null result means no columns are missing. fromViewName stays without an alias so
            // that the extra-column join can reuse it under alias V.
            string missingColumnSource = MissingColumnSource();
            string fromViewName = missingColumnSource ?? ConnectionManager.QuoteIdentifier(_viewName);
            string fromViewPart = missingColumnSource == null ? fromViewName : fromViewName + " AS [SUB_VIEW]";
            selectPart = selectPart + " FROM " + fromViewPart + " WHERE ";

            // A non-null ObjectIds list restricts rows to those ids. For ids [5, 9] and an empty
            // parameter list, this yields ([OBJECT_ID] = @P1 OR [OBJECT_ID] = @P2 ), with one
            // parameter per id.
            if (_fetchDataRequest != null && _fetchDataRequest.ObjectIds != null)
            {
                string psObjIds = string.Empty;
                if (_fetchDataRequest.ObjectIds.Count > 0)
                {
                    foreach (int oId in _fetchDataRequest.ObjectIds)
                    {
                        string psNewObjId = "@P" + (parameter.Count + 1);
                        psObjIds = psObjIds + "[OBJECT_ID] = " + psNewObjId + " OR ";
                        IDataParameter newObjIdPrm = ConnectionManager.CreateParameter(psNewObjId, oId);
                        if (newObjIdPrm != null)
                        {
                            parameter.Add(newObjIdPrm);
                        }
                    }
                }
                if (psObjIds.EndsWith("OR "))
                {
                    psObjIds = psObjIds.Substring(0, psObjIds.Length - 3);
                }
                // An empty ObjectIds list must mean "no restriction", not "match nothing".
                // Emitting "WHERE ()" would make the whole statement return zero rows for a
                // valid, filterless request. Fall back to the plain "all objects" predicate.
                if (String.IsNullOrEmpty(psObjIds))
                {
                    selectPart = selectPart + "[OBJECT_ID] >= 0 ";
                }
                else
                {
                    selectPart = selectPart + "(" + psObjIds + ") ";
                }
            }
            else
            {
                selectPart = selectPart + "[OBJECT_ID] >= 0 ";
            }

            // The search tables are taken only when SearchString is not null. The search itself
            // below also needs the string to be non-empty.
            if (_fetchDataRequest?.ViewQueryResponse?.TableList?.Tables is { Count: > 0 } && _fetchDataRequest.SearchString is not null)
            {
                tblList = _fetchDataRequest.ViewQueryResponse.TableList;
            }
            string tmpWhere = string.Empty;

            // Filter parameters are numbered after any object-id parameters, because both share
            // the same list.
            string psFilters = FiltersToParameterizedQuery(_dsRequest.Filters ?? new List<IFilterDescriptor>(), ref parameter);
            if (!string.IsNullOrEmpty(psFilters))
            {
                selectPart = selectPart + " AND " + psFilters;
            }

            if (tblList?.Tables is not null && _fetchDataRequest?.SearchString is { Length: > 0 })
            {
                string searchpart = string.Empty;
                // One parameter holds the lower-cased term wrapped in %, and every LIKE across all
                // tables reuses it. For example, "Abc" becomes "%abc%".
                string psNewSearch = "@P" + (parameter.Count + 1);
                string psSrcVal = "%" + _fetchDataRequest.SearchString.ToLower() + "%";

                IDataParameter newSearchPrm = ConnectionManager.CreateParameter(psNewSearch, psSrcVal);
                if (newSearchPrm != null)
                {
                    parameter.Add(newSearchPrm);
                    foreach (Table tbl in tblList.Tables)
                    {
                        // Only named tables with at least two columns take part in the search.
                        if (String.IsNullOrEmpty(tbl.TableName) == false && tbl.Columns is { Count: > 1 })
                        {
                            string tmpWhereItems = string.Empty;
                            foreach (Column clm in tbl.Columns)
                            {
                                // Only columns whose ColumnType is one of the seven listed codes
                                // are searched. All other columns are skipped.
                                if (clm.ColumnType != 1 && clm.ColumnType != 16 && clm.ColumnType != 6 && clm.ColumnType != 19 && clm.ColumnType != 10 && clm.ColumnType != 11 && clm.ColumnType != 7)
                                    continue;

                                tmpWhereItems = tmpWhereItems + "lower(" + ConnectionManager.QuoteIdentifier(clm.ColumnsName ?? string.Empty) + ") like " + psNewSearch;
                                tmpWhereItems += " OR ";
                            }
                            if (tmpWhereItems.EndsWith(" OR "))
                            {
                                tmpWhereItems = tmpWhereItems.Substring(0, tmpWhereItems.Length - 4);
                                // Each table adds an [OBJECT_ID] IN (SELECT [OBJECT_ID] FROM table
                                // WHERE [OBJECT_ID] > 0 AND (lower(A) like @Pn OR lower(B) like
                                // @Pn)) term. The tables are ORed together, and the whole search
                                // is ANDed onto the WHERE.
                                searchpart = searchpart + "[OBJECT_ID] IN (SELECT [OBJECT_ID] FROM " + ConnectionManager.QuoteIdentifier(tbl.TableName);
                                searchpart = searchpart + " WHERE [OBJECT_ID] > 0 AND (" + tmpWhereItems + ")) OR ";
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(searchpart) && searchpart.EndsWith(" OR "))
                    {
                        searchpart = searchpart.Substring(0, searchpart.Length - 4);
                        selectPart = selectPart + " AND (" + searchpart + ")";
                    }
                }
            }

            if (buildType == SqlBuildType.DataQuery && _fetchDataRequest?.ViewQueryResponse is not null
                && _fetchDataRequest.ViewQueryResponse.ConditionFields is { Count: > 0 }
                && _fetchDataRequest.ViewQueryResponse.TableList is { Tables.Count: > 0 })
            {
                tblList = _fetchDataRequest.ViewQueryResponse.TableList;
                string conditionColumns = string.Empty;
                foreach (string conditionField in _fetchDataRequest.ViewQueryResponse.ConditionFields)
                {
                    if (tblList.Tables is not null)
                    {
                        foreach (Table tbl in tblList.Tables)
                        {
                            if (String.IsNullOrEmpty(tbl.TableName) == false && tbl.Columns is { Count: > 1 })
                            {
                                foreach (Column clm in tbl.Columns)
                                {
                                    if (clm.ColumnsName == conditionField)
                                    {
                                        conditionColumns = conditionColumns + " " + ConnectionManager.QuoteIdentifier(conditionField) + " AS " + ConnectionManager.QuoteIdentifier("CND_" + conditionField) + ",";
                                    }
                                }
                            }
                        }
                    }
                }
                if (conditionColumns.EndsWith(","))
                {
                    conditionColumns = conditionColumns.Substring(0, conditionColumns.Length - 1);
                }
            }

            // Extra columns are joined only into the data query, and only when the view's table
            // list has tables. Each requested name is looked up among the table columns, and the
            // first table that has it is joined to the view on OBJECT_ID.
            if (buildType == SqlBuildType.DataQuery && _fetchDataRequest?.AddColumns is { Length: > 0 }
                && _fetchDataRequest.ViewQueryResponse is { TableList.Tables.Count: > 0 } && _fetchDataRequest.ViewQueryResponse.TableList is not null)
            {
                tblList = _fetchDataRequest.ViewQueryResponse.TableList;
                try
                {
                    string addColumnsSql = string.Empty;
                    string fromSql = string.Empty;
                    string whereSql = string.Empty;
                    var addedFromNames = new Dictionary<string, int>();
                    for (int addColIndex = 0; addColIndex < _fetchDataRequest.AddColumns.Length; addColIndex++)
                    {
                        string addCol = _fetchDataRequest.AddColumns[addColIndex];
                        bool addedCol = false;
                        bool usersTable = false;
                        string addColumnName = addCol;
                        // A "Users." prefix is removed. The column is then treated as holding a
                        // user's OBJECT_ID, and [USERS] is joined to also select U.[LOGIN].
                        if (addColumnName.StartsWith("Users."))
                        {
                            usersTable = true;
                            addColumnName = addColumnName.Substring(6);
                        }
                        if (tblList.Tables is not null)
                        {
                            foreach (Table tbl in tblList.Tables)
                            {
                                if (String.IsNullOrEmpty(tbl.TableName) == false && tbl.Columns is { Count: > 1 })
                                {
                                    foreach (Column clm in tbl.Columns)
                                    {
                                        if (clm.ColumnsName == addColumnName)
                                        {
                                            if (!addedFromNames.ContainsKey(tbl.TableName))
                                            {
                                                // A table's alias number is fromSql's length plus
                                                // one at the moment the table is first added.
                                                // fromSql only grows, so each table gets a distinct
                                                // alias. The first table becomes T1, and the next
                                                // one is numbered from the longer fromSql.
                                                addedFromNames.Add(tbl.TableName, fromSql.Length + 1); 
                                                fromSql += ConnectionManager.QuoteIdentifier(tbl.TableName) + " AS T" + addedFromNames[tbl.TableName] + ", ";
                                                whereSql = whereSql + " V.[OBJECT_ID] = T" + addedFromNames[tbl.TableName] + ".[OBJECT_ID] AND ";
                                            }
                                            if (usersTable && !fromSql.Contains("USERS"))
                                            {
                                                addedFromNames.Add("USERS", fromSql.Length + 1);
                                                fromSql = fromSql + "[USERS] AS U, ";
                                                whereSql = whereSql + "T" + addedFromNames[tbl.TableName] + "." + ConnectionManager.QuoteIdentifier(addColumnName) + " = U.[OBJECT_ID] AND ";
                                                addColumnsSql = addColumnsSql + "U.[LOGIN], ";
                                            }
                                            // Each found column is selected as T<n>.<column>. The
                                            // break ends the search, so a column present in
                                            // several tables comes from the first table that lists
                                            // it.
                                            addColumnsSql = addColumnsSql + "T" + addedFromNames[tbl.TableName] + "." + ConnectionManager.QuoteIdentifier(addColumnName) + ", ";
                                            addedCol = true;
                                            break;
                                        }
                                    }
                                    if (addedCol)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (addColumnsSql.EndsWith(", "))
                    {
                        addColumnsSql = addColumnsSql.Substring(0, addColumnsSql.Length - 2);
                    }
                    if (fromSql.EndsWith(", "))
                    {
                        fromSql = fromSql.Substring(0, fromSql.Length - 2);
                    }
                    if (whereSql.EndsWith(" AND "))
                    {
                        whereSql = whereSql.Substring(0, whereSql.Length - 5);
                    }


                    // With something joined, the FROM becomes the view AS V plus the tables, "*,
                    // [ADDCOLS]" becomes "V.*, <columns>", and join conditions enter the WHERE.
                    // Without ObjectIds, "[OBJECT_ID] >= 0 " turns into "V.[OBJECT_ID] =
                    // T1.[OBJECT_ID] AND V.[OBJECT_ID] > 0".
                    if (addColumnsSql.Length > 0 && fromSql.Length > 0)
                    {
                        fromSql = fromViewName + " AS V, " + fromSql;
                        selectPart = selectPart.Replace(" FROM " + fromViewPart + " WHERE ", " FROM " + fromSql + " WHERE ");
                        addColumnsSql = "V.*, " + addColumnsSql;
                        selectPart = selectPart.Replace("*, [ADDCOLS]", addColumnsSql);
                        if (selectPart.Contains("[OBJECT_ID] >= 0 "))
                        {
                            selectPart = selectPart.Replace("[OBJECT_ID] >= 0 ", whereSql + " AND V.[OBJECT_ID] > 0");
                        }
                        else
                        {
                            // With an ObjectIds list, each id comparison is qualified with V., and
                            // the join conditions are inserted right after WHERE.
                            selectPart = selectPart.Replace("[OBJECT_ID] = @P", "V.[OBJECT_ID] = @P").Replace(" FROM " + fromSql + " WHERE ", " FROM " + fromSql + " WHERE " + whereSql + " AND ");
                        }
                        // Search subqueries are qualified with V. on their outer OBJECT_ID,
                        // because every joined table also has an OBJECT_ID column.
                        selectPart = selectPart.Replace("[OBJECT_ID] IN (SELECT ", "V.[OBJECT_ID] IN (SELECT ");
                        // Passed to GetOrderExpression as rootViewIsAliased, so computed sort keys
                        // refer to V.<column>.
                        hasAddColumns = true;
                    }
                    else
                    {
                        if (selectPart.IndexOf(", [ADDCOLS]", StringComparison.Ordinal) > -1)
                        {
                            selectPart = selectPart.Replace(", [ADDCOLS]", string.Empty);
                        }
                    }
                }
                catch
                {
                    if (selectPart.IndexOf(", [ADDCOLS]", StringComparison.Ordinal) > -1)
                    {
                        selectPart = selectPart.Replace(", [ADDCOLS]", string.Empty);
                    }
                }
            }
            else
            {
                // Only the data query contains the marker, so for every other statement this
                // changes nothing.
                if (selectPart.IndexOf(", [ADDCOLS]", StringComparison.Ordinal) > -1)
                {
                    selectPart = selectPart.Replace(", [ADDCOLS]", string.Empty);
                }
            }

            if (buildType == SqlBuildType.GroupCountQuery)
            {
                // The group direction comes from the first sort on the same member and defaults to
                // ASC. A plain group column is ordered through GetOrderExpression, so natural,
                // numeric-text or class-name ordering applies. A FORMAT expression is ordered by
                // its formatted text.
                bool groupColWasEmpty = String.IsNullOrEmpty(groupCol);
                if (groupColWasEmpty)
                {
                    groupCol = ConnectionManager.QuoteIdentifier(((SortDescriptor)_dsRequest.Groups[0]).Member);
                }
                selectPart = selectPart + " GROUP BY " + groupCol;
                string groupSortDirection = "ASC";
                for (int i = 0; i < _dsRequest.Sorts.Count; i++)
                {
                    if (_dsRequest.Sorts[i].Member == ((SortDescriptor)_dsRequest.Groups[0]).Member)
                    {
                        groupSortDirection = _dsRequest.Sorts[i].SortDirection == ListSortDirection.Ascending ? "ASC" : "DESC";
                        break;
                    }
                }
                string groupOrderBy = groupColWasEmpty ? GetOrderExpression(((SortDescriptor)_dsRequest.Groups[0]).Member, groupSortDirection, hasAddColumns, false, ref parameter) : groupCol + " " + groupSortDirection;
                selectPart = selectPart + " ORDER BY " + groupOrderBy;
            }
            else if (buildType == SqlBuildType.DataQuery || buildType == SqlBuildType.PositionQuery)
            {
                // The ORDER BY lists sorts first, then any group members not already sorted, each
                // member once. For sorts [Name ASC] and groups [Status DESC], it gives Name ASC,
                // Status DESC, [OBJECT_ID] DESC, and _sortOrder records the same three entries for
                // SortItems. tmpWhere collects this text.
                string psComma = string.Empty;
                var sortedMembers = new List<string>();
                // Clearing first keeps repeated builds on one instance from piling up entries.
                _sortOrder.Clear();

                for (int i = 0; i < _dsRequest.Sorts.Count; i++)
                {
                    if (!sortedMembers.Contains(_dsRequest.Sorts[i].Member))
                    {
                        ColumnOrder newColOrder = new ColumnOrder { ColumnName = _dsRequest.Sorts[i].Member };
                        string orderDir;
                        if (_dsRequest.Sorts[i].SortDirection == ListSortDirection.Ascending)
                        {
                            orderDir = "ASC";
                            newColOrder.SortOrder = "ASC";
                        }
                        else
                        {
                            orderDir = "DESC";
                            newColOrder.SortOrder = "DESC";
                        }
                        tmpWhere = tmpWhere + psComma + GetOrderExpression(_dsRequest.Sorts[i].Member, orderDir, hasAddColumns, true, ref parameter);
                        _sortOrder.Add(newColOrder);
                        sortedMembers.Add(_dsRequest.Sorts[i].Member);
                        psComma = ", ";
                    }
                }

                for (int i = 0; i < _dsRequest.Groups.Count; i++)
                {
                    if (!sortedMembers.Contains(((SortDescriptor)_dsRequest.Groups[i]).Member))
                    {
                        ColumnOrder newColOrder = new ColumnOrder { ColumnName = ((SortDescriptor)_dsRequest.Groups[i]).Member };
                        string orderDir;
                        if (((SortDescriptor)_dsRequest.Groups[i]).SortDirection == ListSortDirection.Ascending)
                        {
                            orderDir = "ASC";
                            newColOrder.SortOrder = "ASC";
                        }
                        else
                        {
                            orderDir = "DESC";
                            newColOrder.SortOrder = "DESC";
                        }
                        tmpWhere = tmpWhere + psComma + GetOrderExpression(((SortDescriptor)_dsRequest.Groups[i]).Member, orderDir, hasAddColumns, true, ref parameter);
                        _sortOrder.Add(newColOrder);
                        sortedMembers.Add(((SortDescriptor)_dsRequest.Groups[i]).Member);
                        psComma = ", ";
                    }
                }

                // OBJECT_ID DESC is added last so that rows with equal sort keys keep a fixed
                // order. It is added when any member was sorted or when the default order is on.
                if (!sortedMembers.Contains("OBJECT_ID") && (sortedMembers.Count > 0 || _defaultSortByObjId))
                {
                    tmpWhere = tmpWhere + psComma + "[OBJECT_ID] DESC";
                    ColumnOrder newColOrder = new ColumnOrder { ColumnName = "OBJECT_ID", SortOrder = "DESC" };
                    _sortOrder.Add(newColOrder);
                }
                if (!string.IsNullOrEmpty(tmpWhere))
                {
                    tmpWhere = " ORDER BY " + tmpWhere;
                }
            }

            if ((buildType == SqlBuildType.DataQuery || buildType == SqlBuildType.PositionQuery) && string.IsNullOrEmpty(tmpWhere))
            {
                if (_defaultSortByObjId)
                {
                    tmpWhere = " ORDER BY [OBJECT_ID] DESC";
                    ColumnOrder newColOrder = new ColumnOrder { ColumnName = "OBJECT_ID", SortOrder = "DESC" };
                    _sortOrder.Add(newColOrder);
                }
                else if (buildType == SqlBuildType.PositionQuery || ((_usePaging && _dsRequest.PageSize > 0) && !_isGrouped))
                {
                    tmpWhere = " ORDER BY (SELECT NULL)";
                }
            }

            if (buildType == SqlBuildType.PositionQuery)
            {
                // The " ORDER BY " prefix is removed so the same ordering can go inside OVER(...),
                // which makes the row number match the row's place in the paged data query.
                string positionOrder = tmpWhere.StartsWith(" ORDER BY ", StringComparison.Ordinal)
                    ? tmpWhere.Substring(" ORDER BY ".Length)
                    : "[OBJECT_ID] DESC";
                selectPart = selectPart.Replace("[!POSITION_ORDER]", "ORDER BY " + positionOrder,
                    StringComparison.Ordinal);

                // The class and object parameters are appended after all filter, search and
                // class-name parameters. If filters used @P1, then the class id is @P2 and the
                // object id is @P3.
                string psClassId = "@P" + (parameter.Count + 1);
                IDataParameter classParameter = ConnectionManager.CreateParameter(psClassId, targetClassId);
                if (classParameter == null) {
                    throw new NotSupportedException("The configured database provider does not support parameters.");
                }
                parameter.Add(classParameter);
                string psObjectId = "@P" + (parameter.Count + 1);
                IDataParameter objectParameter = ConnectionManager.CreateParameter(psObjectId, targetObjectId);
                if (objectParameter == null) {
                    throw new NotSupportedException("The configured database provider does not support parameters.");
                }
                parameter.Add(objectParameter);

                // The outer query keeps only the target row, so the result is empty when the
                // object is filtered out or does not exist.
                selectPart = selectPart + ") AS [POSITION_SOURCE] WHERE [CLASS_ID] = " + psClassId
                    + " AND [OBJECT_ID] = " + psObjectId;
            }
            else if (buildType == SqlBuildType.GroupPathQuery)
            {
                string psClassId = "@P" + (parameter.Count + 1);
                IDataParameter classParameter = ConnectionManager.CreateParameter(psClassId, targetClassId);
                if (classParameter == null) {
                    throw new NotSupportedException("The configured database provider does not support parameters.");
                }
                parameter.Add(classParameter);
                string psObjectId = "@P" + (parameter.Count + 1);
                IDataParameter objectParameter = ConnectionManager.CreateParameter(psObjectId, targetObjectId);
                if (objectParameter == null) {
                    throw new NotSupportedException("The configured database provider does not support parameters.");
                }
                parameter.Add(objectParameter);

                // The group path needs no ordering: the class and object ids pick the row, and TOP
                // (1) returns it.
                selectPart = selectPart + " AND [CLASS_ID] = " + psClassId
                    + " AND [OBJECT_ID] = " + psObjectId;
            }
            else if (!string.IsNullOrEmpty(tmpWhere))
            {
                selectPart += tmpWhere;
            }

            if (_usePaging && buildType == SqlBuildType.DataQuery && _dsRequest.PageSize > 0 && !_isGrouped)
            {
                // Page is 1-based. Page 3 with PageSize 20 gives OFFSET 40 ROWS FETCH NEXT 20 ROWS
                // ONLY. Only the data query is paged in SQL.
                selectPart = selectPart + " OFFSET " + (((_dsRequest.Page - 1) * _dsRequest.PageSize)) + " ROWS FETCH NEXT " + _dsRequest.PageSize + " ROWS ONLY";
            }

            return selectPart;
        }

        /// <summary>
        /// Convenience overload without a callback that runs before paging.
        /// </summary>
        public void SortItems(DataResult dsResult, bool doPaging = true)
        {
            SortItems(dsResult, doPaging, null);
        }

        /// <summary>
        /// Works only when SQL paging is off, since otherwise the database has already ordered and
        /// paged the rows. It sorts with the order from the last Build, runs the callback on the
        /// full sorted list, then trims that list down to the requested page.
        /// </summary>
        internal void SortItems(DataResult dsResult, bool doPaging, Action<IReadOnlyList<Dictionary<string, object>>> beforePaging)
        {
            if (!_usePaging)
            {
                if (_sortOrder.Count > 0 && dsResult != null && dsResult.Data != null && dsResult.Columns != null)
                {
                    // The comparer gets the same column order, natural-sort flag and numeric-text
                    // map that the SQL ordering used, so in-memory order follows the same rules.
                    dsResult.Data.Sort(new DataResultComparer(dsResult.Columns, _sortOrder, _naturalSort, _numericTextColumns));
                }

                // Persisted group counts must match the same ordered rows that pagination will expose.
                if (dsResult?.Data is not null)
                {
                    // The callback sees every sorted row, before paging removes any of them.
                    beforePaging?.Invoke(dsResult.Data);
                }

                if (doPaging && _dsRequest.PageSize > 0 && !_isGrouped && dsResult != null && dsResult.Data != null && dsResult.Columns != null)
                {
                    // For 25 rows, Page 2 and PageSize 10, the first 10 rows are removed, and of
                    // the 15 left the last 5 are removed, leaving original rows 11 to 20.
                    int startIndex = (_dsRequest.Page - 1) * _dsRequest.PageSize;
                    if (startIndex > 0)
                    {
                        dsResult.Data.RemoveRange(0, startIndex);
                    }
                    if (dsResult.Data.Count > _dsRequest.PageSize)
                    {
                        dsResult.Data.RemoveRange(_dsRequest.PageSize, dsResult.Data.Count - _dsRequest.PageSize);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the SQL value used for one group level. A DateTime column with a known interval
        /// in _groupIntervals yields its FORMAT expression. Any other known member yields the
        /// quoted column, and an unknown member throws.
        /// </summary>
        private string GetGroupValueExpression(string member)
        {
            if (!IsKnownMember(member))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Unknown grouped member '{0}' for view '{1}'.", member, _viewName), nameof(member));
            }

            if (_groupIntervals != null && _groupIntervals.TryGetValue(member, out string groupInterval)
                && _columnTypes != null && _columnTypes.TryGetValue(member, out Type columnType) && columnType == typeof(DateTime))
            {
                string dateExpression = FormatDateColumn(member, groupInterval);
                if (dateExpression != "DEFAULT")
                {
                    return dateExpression;
                }
            }

            // Any stable DB scalar (numeric, text, date, class id) can be selected as a SQL value.
            // The quoted identifier came from a member already allowed by this view.
            return ConnectionManager.QuoteIdentifier(member);
        }

        /// <summary>
        /// Turns the Telerik filter tree into a parenthesized condition and adds a parameter for
        /// each value leaf to the shared list. Composite descriptors recurse with their own AND/OR.
        /// A composite that ends up empty is left out, so [A = 1 AND (empty composite)] reduces to
        /// the A condition alone.
        /// </summary>
        private string FiltersToParameterizedQuery(IList<IFilterDescriptor> filters, ref List<IDataParameter> parameter, FilterCompositionLogicalOperator compositionOperator = FilterCompositionLogicalOperator.And)
        {
            if (!filters.Any()) return string.Empty;

            List<string> filterQueries = new List<string>();
            foreach (IFilterDescriptor rule in filters)
            {
                if (rule is FilterDescriptor fd)
                {
                    // Skipping here keeps an empty Contains or StartsWith filter from becoming a
                    // LIKE '%%' condition that would remove rows whose value is NULL.
                    if (IsEmptyTextFilter(fd)) continue;

                    string condition = DescriptorToSqlServerQuery(fd, ref parameter);
                    filterQueries.Add("(" + condition + ")");
                }
                else if (rule is CompositeFilterDescriptor cfd)
                {
                    string condition = FiltersToParameterizedQuery(cfd.FilterDescriptors, ref parameter, cfd.LogicalOperator);
                    if (!string.IsNullOrEmpty(condition))
                    {
                        filterQueries.Add("(" + condition + ")");
                    }
                }
            }

            if (filterQueries.Count == 0) return string.Empty;

            string logicalOperator = compositionOperator == FilterCompositionLogicalOperator.And ? " AND " : " OR ";
            string whereClause = "(" + string.Join(logicalOperator, filterQueries) + ")";
            return whereClause;
        }

        /// <summary>
        /// True only for the four text operators with a null or empty value. Other operators with
        /// empty values are handled in DescriptorToSqlServerQuery.
        /// </summary>
        private static bool IsEmptyTextFilter(FilterDescriptor filter)
        {
            bool isTextComparison = filter.Operator == FilterOperator.Contains
                || filter.Operator == FilterOperator.DoesNotContain
                || filter.Operator == FilterOperator.StartsWith
                || filter.Operator == FilterOperator.EndsWith;
            return isTextComparison && String.IsNullOrEmpty(filter.Value?.ToString());
        }

        /// <summary>
        /// Maps an interval name to a SQL Server FORMAT call, or returns the sentinel "DEFAULT"
        /// when there is no mapping. OutlookDates groups like Year. Month groups by 'MM.yyyy', and
        /// Date groups by 'dd.MM.yyyy'.
        /// </summary>
        private string FormatDateColumn(string member, string grpInterval)
        {
            string queryValue = "DEFAULT";
            if (grpInterval == "Year" || grpInterval == "OutlookDates")
            {
                queryValue = "FORMAT(" + ConnectionManager.QuoteIdentifier(member) + ", 'yyyy')";
            }
            else if (grpInterval == "Month")
            {
                queryValue = "FORMAT(" + ConnectionManager.QuoteIdentifier(member) + ", 'MM.yyyy')";
            }
            else if (grpInterval == "Date")
            {
                queryValue = "FORMAT(" + ConnectionManager.QuoteIdentifier(member) + ", 'dd.MM.yyyy')";
            }
            return queryValue;
        }

        /// <summary>
        /// Translates one filter leaf into a condition and adds its value as a parameter. A string
        /// value on a DateTime grid column compares against the FORMAT text of that column's
        /// interval. Null values and empty strings switch equality to IS NULL or IS NOT NULL, and
        /// text operators build LIKE patterns.
        /// </summary>
        private string DescriptorToSqlServerQuery(FilterDescriptor fd, ref List<IDataParameter> parameter)
        {
            if (!IsKnownMember(fd.Member))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Unknown filter member '{0}' for view '{1}'. Available columns: {2}.",
                    fd.Member, _viewName, DescribeAvailableColumns()), nameof(fd));
            }

            // The name is taken before it is known whether a parameter will be added. IsNull,
            // IsNotNull, IsEmpty and IsNotEmpty add none, so the next filter gets the same number.
            string psNew = "@P" + (parameter.Count + 1);
            string filterBuilder;
            bool addParameter = true;
            object filterValue = fd.Value;
            string filterMember = ConnectionManager.QuoteIdentifier(fd.Member);
            if (_fetchDataRequest?.GridViewColumns != null && _fetchDataRequest.GridViewColumns.Count > 0 && filterValue is string)
            {
                foreach (var gridColumn in _fetchDataRequest.GridViewColumns)
                {
                    if (gridColumn.FieldName == fd.Member && gridColumn.ColumnType == typeof(DateTime))
                    {
                        filterMember = FormatDateColumn(fd.Member, gridColumn.GroupInterval);
                        if (filterMember == "DEFAULT")
                        {
                            filterMember = ConnectionManager.QuoteIdentifier(fd.Member);
                        }
                    }
                }
            }

            // The descriptor's operator is changed in place. When Build() translates the same
            // request for the data, count and sum statements, the later passes already see IsNull
            // and produce the same condition.
            if (filterValue == null)
            {
                if (fd.Operator == FilterOperator.IsEqualTo)
                {
                    fd.Operator = FilterOperator.IsNull;
                }
                else if (fd.Operator == FilterOperator.IsNotEqualTo)
                {
                    fd.Operator = FilterOperator.IsNotNull;
                }
                else if (fd.Operator != FilterOperator.IsNull
                        && fd.Operator != FilterOperator.IsNotNull
                        && fd.Operator != FilterOperator.IsEmpty
                        && fd.Operator != FilterOperator.IsNotEmpty)
                {
                    // Value operators such as IsLessThan cannot compare with NULL, so a null value
                    // is rejected here instead of producing a condition that matches no row.
                    throw new ArgumentException($"Filter operator {fd.Operator} requires a non-null value.", nameof(fd));
                }
            }
            else if (filterValue is string && ((string)filterValue).Length == 0)
            {
                if (fd.Operator == FilterOperator.IsEqualTo)
                {
                    fd.Operator = FilterOperator.IsNull;
                }
                else if (fd.Operator == FilterOperator.IsNotEqualTo)
                {
                    fd.Operator = FilterOperator.IsNotNull;
                }
            }

            switch (fd.Operator)
            {
                case FilterOperator.IsLessThan:
                    filterBuilder = filterMember + " < " + psNew;
                    break;
                case FilterOperator.IsLessThanOrEqualTo:
                    filterBuilder = filterMember + " <= " + psNew;
                    break;
                case FilterOperator.IsEqualTo:
                    filterBuilder = filterMember + " = " + psNew;
                    break;
                case FilterOperator.IsNotEqualTo:
                    filterBuilder = filterMember + " <> " + psNew;
                    break;
                case FilterOperator.IsGreaterThanOrEqualTo:
                    filterBuilder = filterMember + " >= " + psNew;
                    break;
                case FilterOperator.IsGreaterThan:
                    filterBuilder = filterMember + " > " + psNew;
                    break;
                case FilterOperator.StartsWith:
                    // StartsWith and EndsWith compare the column as stored. Only Contains and
                    // DoesNotContain lower-case both sides.
                    filterValue = fd.Value.ToString() + "%";
                    filterBuilder = filterMember + " like " + psNew;
                    break;
                case FilterOperator.EndsWith:
                    filterValue = "%" + fd.Value.ToString();
                    filterBuilder = filterMember + " like " + psNew;
                    break;
                case FilterOperator.Contains:
                    filterValue = "%" + fd.Value.ToString().ToLower() + "%";
                    filterBuilder = "lower(" + filterMember + ") like " + psNew;
                    break;
                case FilterOperator.IsContainedIn:
                    // IsContainedIn has no SQL form here, and the default branch throws the same
                    // way for any operator not listed.
                    throw new Exception("There is no translator for [" + fd.Member + "] " + fd.Operator.ToString() + " " + fd.Value?.ToString());
                case FilterOperator.DoesNotContain:
                    filterValue = "%" + fd.Value.ToString().ToLower() + "%";
                    filterBuilder = "lower(" + filterMember + ") not like " + psNew;
                    break;
                case FilterOperator.IsNull:
                    filterBuilder = filterMember + " IS NULL";
                    addParameter = false;
                    break;
                case FilterOperator.IsNotNull:
                    filterBuilder = filterMember + " IS NOT NULL";
                    addParameter = false;
                    break;
                case FilterOperator.IsEmpty:
                    filterBuilder = filterMember + " = ''";
                    addParameter = false;
                    break;
                case FilterOperator.IsNotEmpty:
                    filterBuilder = filterMember + " <> ''";
                    addParameter = false;
                    break;
                default:
                    throw new Exception("There is no translator for [" + fd.Member + "] " + fd.Operator.ToString() + " " + fd.Value?.ToString());
            }

            if (addParameter)
            {
                // The parameter carries the adjusted value, so a LIKE pattern such as "%abc%" is
                // what gets bound rather than the raw filter value.
                IDataParameter filterParameter = ConnectionManager.CreateParameter(psNew, filterValue);
                if (filterParameter != null)
                {
                    parameter.Add(filterParameter);
                }
            }

            return filterBuilder;
        }

        /// <summary>
        /// Case-insensitive match against the allow-list. Non-string entries and an empty or null
        /// member never match.
        /// </summary>
        private bool IsKnownMember(string member)
        {
            if (string.IsNullOrEmpty(member))
            {
                return false;
            }
            foreach (object column in _columns)
            {
                if (column is string columnName && string.Equals(columnName, member, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Brackets the name and doubles any "]" inside it, so "A]b" becomes "[A]]b]". A column
        /// absent from _viewColumns is projected as NULL under its own name, so the result still
        /// has that column.
        /// </summary>
        private string SumColumnProjection(string member)
        {
            string quotedMember = "[" + member.Replace("]", "]]", StringComparison.Ordinal) + "]";
            if (_viewColumns == null || _viewColumns.Contains(member, StringComparer.OrdinalIgnoreCase))
            {
                return quotedMember;
            }
            return "NULL AS " + quotedMember;
        }

        /// <summary>
        /// Adds one aggregate per non-empty sum column to the group count projection, in the order
        /// of _sumColumns.
        /// </summary>
        private void AppendGroupSumProjections(ref string sql)
        {
            if (_sumColumns == null)
            {
                return;
            }
            foreach (string member in _sumColumns)
            {
                if (!string.IsNullOrEmpty(member))
                {
                    sql += ", " + GroupSumProjection(member);
                }
            }
        }

        /// <summary>
        /// Builds one group aggregate aliased GRP_SUM_&lt;member&gt;. A column missing from the
        /// view, or one of a non-numeric type, yields CAST(NULL AS float). Text columns are summed
        /// through the numeric-text key. Numeric CLR types from SByte to Decimal are converted to
        /// float and summed, so Amount of type decimal gives SUM(CONVERT(float, [Amount])) AS
        /// [GRP_SUM_Amount]. A member with no known type throws.
        /// </summary>
        private string GroupSumProjection(string member)
        {
            string quotedMember = "[" + member.Replace("]", "]]", StringComparison.Ordinal) + "]";
            string alias = "[" + GroupSumPrefix + member.Replace("]", "]]", StringComparison.Ordinal) + "]";
            if (_viewColumns != null && !_viewColumns.Contains(member, StringComparer.OrdinalIgnoreCase))
            {
                return "CAST(NULL AS float) AS " + alias;
            }
            if (_columnTypes == null || !_columnTypes.TryGetValue(member, out Type type))
            {
                throw new InvalidOperationException("Sum column '" + member + "' of view '" + _viewName + "' has no column type, so its group sum cannot be built.");
            }
            if (type == typeof(string))
            {
                bool dotDecimal = _numericTextColumns != null && _numericTextColumns.TryGetValue(member, out bool dot) && dot;
                return "SUM(" + NumericTextSortKeySql.ForColumn(quotedMember, dotDecimal) + ") AS " + alias;
            }
            TypeCode valueType = Type.GetTypeCode(type);
            if (valueType >= TypeCode.SByte && valueType <= TypeCode.Decimal)
            {
                return "SUM(CONVERT(float, " + quotedMember + ")) AS " + alias;
            }
            return "CAST(NULL AS float) AS " + alias;
        }

        // Column list for the unknown-member messages.
        private string DescribeAvailableColumns()
        {
            // Null entries are skipped, and the rest are joined with ", " for the error and
            // warning texts.
            List<string> names = new List<string>();
            foreach (object column in _columns)
            {
                if (column != null)
                {
                    names.Add(column.ToString() ?? string.Empty);
                }
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// With missing columns ["Note"], the source is (SELECT *, NULL AS [Note] FROM &lt;quoted
        /// view&gt;), so queries can filter and sort on Note and see only NULL. Null is returned
        /// when nothing is missing.
        /// </summary>
        private string MissingColumnSource()
        {
            if (_missingColumns == null || _missingColumns.Count <= 0)
            {
                return null;
            }

            string source = "(SELECT *";
            foreach (DbColumn missingColumn in _missingColumns)
            {
                source += ", NULL AS [" + missingColumn.Name.Replace("]", "]]", StringComparison.Ordinal) + "]";
            }
            return source + " FROM " + ConnectionManager.QuoteIdentifier(_viewName) + ")";
        }

        /// <summary>
        /// Case-insensitive lookup by column name. Null _missingColumns means no column is missing.
        /// </summary>
        private bool IsMissingColumn(string member)
        {
            if (_missingColumns == null)
            {
                return false;
            }
            foreach (DbColumn missingColumn in _missingColumns)
            {
                if (string.Equals(missingColumn.Name, member, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Natural ordering applies only when it is enabled and the member's known type is string.
        /// </summary>
        private bool IsNaturalSortMember(string member)
        {
            return _naturalSort
                && member != null
                && _columnTypes != null
                && _columnTypes.TryGetValue(member, out Type columnType)
                && columnType == typeof(string);
        }

        /// <summary>
        /// dotDecimal receives the map's value for the member and stays false when the member is
        /// not a numeric-text string column.
        /// </summary>
        private bool IsNumericTextMember(string member, out bool dotDecimal)
        {
            dotDecimal = false;
            return member != null
                && _numericTextColumns != null
                && _columnTypes != null
                && _columnTypes.TryGetValue(member, out Type columnType)
                && columnType == typeof(string)
                && _numericTextColumns.TryGetValue(member, out dotDecimal);
        }

        /// <summary>
        /// CLASS_ID is ordered by display name only when class names were supplied.
        /// </summary>
        private bool IsClassIdMember(string member)
        {
            return _classNames != null && string.Equals(member, "CLASS_ID", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks an ORDER BY term. A missing column orders by its plain name. A numeric-text column
        /// orders by its numeric key, then the raw value. A natural-sort text column orders by its
        /// natural key, then the raw value. CLASS_ID orders by display name when class names are
        /// known. Anything else orders by the quoted column. The raw value after a computed key
        /// gives a fixed order among rows with equal keys.
        /// </summary>
        private string GetOrderExpression(string member, string sortDirection, bool rootViewIsAliased, bool useMissingColumnAlias, ref List<IDataParameter> parameter)
        {
            string columnName = ConnectionManager.QuoteIdentifier(member);
            string orderExpression = rootViewIsAliased ? "V." + columnName : columnName;

            if (useMissingColumnAlias && IsMissingColumn(member))
            {
                // Missing columns exist only as NULL in the subquery, so no computed key is
                // needed. rootViewIsAliased is ignored on this path.
                return columnName + " " + sortDirection;
            }

            if (IsNumericTextMember(member, out bool dotDecimal))
            {
                return NumericTextSortKeySql.ForColumn(orderExpression, dotDecimal) + " " + sortDirection + ", " + columnName + " " + sortDirection;
            }

            if (IsNaturalSortMember(member))
            {
                return NaturalSortKeySql.ForColumn(orderExpression) + " " + sortDirection + ", " + columnName + " " + sortDirection;
            }

            if (!IsClassIdMember(member))
            {
                return columnName + " " + sortDirection;
            }

            List<(int ClassId, string ParameterName)> classCases = new List<(int ClassId, string ParameterName)>();
            foreach ((int classId, string displayName) in _classNames)
            {
                // Each display name becomes its own parameter, numbered after everything already
                // in the list. With two class names and four earlier parameters, they are @P5 and
                // @P6.
                string parameterName = "@P" + (parameter.Count + 1);
                IDataParameter displayNameParameter = ConnectionManager.CreateParameter(parameterName, displayName);
                if (displayNameParameter == null) {
                    throw new NotSupportedException("The configured database provider does not support parameters.");
                }
                parameter.Add(displayNameParameter);
                classCases.Add((classId, parameterName));
            }

            // The CASE maps each class id to its display-name parameter, so CLASS_ID sorts by name
            // and not by the numeric id.
            return NaturalSortKeySql.ClassDisplayNameCase(orderExpression, classCases) + " " + sortDirection;
        }

    }
}
