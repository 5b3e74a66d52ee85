/*
 * Loads, checks, orders and formats grid rows for exports that cover all rows or a selection.
 * LoadAllPagesAsync pulls pages through a caller-supplied fetch delegate and hands each page to a
 * consumer. While doing so it checks that the reported total stays fixed and that no row identity
 * repeats. AppendRows turns items into cell arrays plus parallel key lists, and ToTsv serializes
 * captured cells. The other helpers rebuild DataSourceRequest objects with group members as
 * leading sorts, order or filter selected rows by row identity, and render filter sets as
 * deterministic text.
 */
using PririDex.Common.Database;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Api.Utils;
using System.Globalization;
using System.Text;
using Telerik.DataSource;

namespace PririDex.SharedComponents.Grid;

/// <summary>Helpers for validated Grid-side materialization of all-row exports.</summary>
internal static class GridExportMaterializer
{
	/// <summary>
	/// Page size LoadAllPagesAsync uses when not in single-request mode; a page shorter than this
	/// ends the paging loop.
	/// </summary>
	internal const int AllRowsPageSize = 50000;
	/// <summary>
	/// Above this many distinct object ids, GetSelectionObjectIds returns null instead of a list.
	/// </summary>
	internal const int MaxServerOrderedSelection = 1000;

	/// <summary>
	/// Wraps DataResultComparer so a sort always yields a total order. Nulls compare as equal, and
	/// an ArgumentException from the inner comparer counts as a tie.
	/// </summary>
	private sealed class RowOrderComparer(DataResultComparer inner) : IComparer<SeltavanItem>
	{
		public int Compare(SeltavanItem? x, SeltavanItem? y)
		{
			if (x == null || y == null)
				return 0;

			int compared;
			try
			{
				compared = inner.Compare(x, y);
			}
			catch (ArgumentException)
			{
				compared = 0;
			}

			// Ties fall back to object id, descending: with ids 3 and 7, y(7).CompareTo(x(3)) is
			// positive, so the row with id 7 sorts first.
			return compared == 0 ? y.GetObjectId().CompareTo(x.GetObjectId()) : compared;
		}
	}

	/// <summary>
	/// Puts the columns in display order, then keeps only visible columns that are not non-data
	/// columns.
	/// </summary>
	internal static List<ColumnSetting> SelectColumns(IEnumerable<ColumnSetting> columns, IReadOnlyList<GridViewColumn> displayOrder)
	{
		return SmGridGroupHeaderHelper.OrderByDisplay(columns, displayOrder)
			.Where(column => column.Visible && !SmGrid.IsNonDataColumn(column.ColumnName, column.ClassId))
			.ToList();
	}

	/// <summary>
	/// Field lookup ignores case, and the first position seen for a field wins. Columns with no
	/// state sort last with int.MaxValue, keeping their relative order because OrderBy is stable.
	/// With no usable state, the same list instance is returned.
	/// </summary>
	internal static List<ColumnSetting> OrderByGridState(
		List<ColumnSetting> columns, IEnumerable<(string field, int position)> columnStates)
	{
		var positions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (var (field, position) in columnStates)
			if (!string.IsNullOrEmpty(field))
				positions.TryAdd(field, position);

		if (positions.Count == 0)
			return columns;
		return columns.OrderBy(column => positions.TryGetValue(column.FieldName, out var position) ? position : int.MaxValue).ToList();
	}

	/// <summary>
	/// The order here fixes the order of parts in GetRowIdentity and of fields in GetRowIds, which
	/// always has six comma-separated fields.
	/// </summary>
	private static readonly string[] LinkedRowColumns =
	[
		"CLASS_ID", "OBJECT_ID",
		"LINKED_CLASS_ID", "LINKED_OBJECT_ID",
		"LINK_CLASS_ID", "LINK_OBJECT_ID"
	];

	internal static string GetKey(SeltavanItem item) => BasicObjectManager.GetKey(item.GetClassId(), item.GetObjectId());

	/// <summary>
	/// Rows lacking OBJECT_ID or CLASS_ID get a "~"-prefixed identity built from every key/value
	/// pair in enumeration order. Other rows use the class/object key. Composed rows also append
	/// the six link columns, so two link rows of one object stay distinct.
	/// </summary>
	internal static string GetRowIdentity(SeltavanItem item)
	{
		if (!item.ContainsKey("OBJECT_ID") || !item.ContainsKey("CLASS_ID"))
		{
			var fallback = new StringBuilder("~");
			foreach (var value in item)
			{
				AppendIdentityPart(fallback, value.Key);
				AppendIdentityPart(fallback, Convert.ToString(value.Value, CultureInfo.InvariantCulture));
			}
			return fallback.ToString();
		}

		var text = GetKey(item);
		if (!IsComposedRow(item))
			return text;

		var composed = new StringBuilder(text);
		foreach (var column in LinkedRowColumns)
		{
			// A missing column appends "|-" while a null value appends "|0:", so the two cases
			// never produce the same identity.
			AppendIdentityPart(composed, item.TryGetValue(column, out var value)
				? value?.ToString() ?? string.Empty
				: null);
		}
		return composed.ToString();
	}

	internal static bool IsComposedRow(SeltavanItem item) => item.ContainsKey("LINKED_OBJECT_ID") && item.ContainsKey("LINKED_CLASS_ID");

	/// <summary>
	/// Missing columns yield empty fields, and present values are converted with the invariant
	/// culture and trimmed.
	/// </summary>
	internal static string GetRowIds(SeltavanItem item) => string.Join(",", LinkedRowColumns.Select(column =>
	{
		if (!item.TryGetValue(column, out var value)) return string.Empty;
		return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
	}));

	// Length-delimiting keeps arbitrary data free of separator collisions while
	// still producing a small, deterministic identity.
	private static void AppendIdentityPart(StringBuilder text, string? part)
	{
		// Example: "ab" appends "|2:ab", null appends "|-", and an empty string appends "|0:".
		if (part == null) { text.Append("|-"); return; }
		text.Append('|').Append(part.Length).Append(':').Append(part);
	}

	/// <summary>
	/// Materializes rows and their export positions together.
	/// Cooperative cancellation is observed every 10,000 rows so large exports stop promptly.
	/// </summary>
	internal static bool AppendRows(IEnumerable<SeltavanItem> items, IReadOnlyList<Func<SeltavanItem, ExportRowPosition, string>> cells,
		List<string[]> rows, List<string> keys, int exportCount, bool isAllRows,
		CancellationToken cancellationToken = default, Action<int>? onFormatted = null,
		List<string>? rowIds = null)
	{
		bool hasCompositeRow = false;
		int processed = 0;
		foreach (var item in items)
		{
			// The post-increment makes the check run before rows 1, 10001, 20001 and so on.
			// onFormatted then receives the count already formatted (10000, 20000), and is skipped
			// before the first row.
			if (processed++ % 10000 == 0)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (processed > 1) onFormatted?.Invoke(processed - 1);
			}
			// Index comes from rows.Count, so numbering continues if the same list is filled
			// across several calls. rows, keys and rowIds grow in step.
			var position = new ExportRowPosition(rows.Count, exportCount, isAllRows);
			var values = new string[cells.Count];
			for (int i = 0; i < values.Length; i++)
				values[i] = cells[i](item, position);
			rows.Add(values);
			keys.Add(GetKey(item));
			hasCompositeRow |= IsComposedRow(item);
			rowIds?.Add(GetRowIds(item));
		}
		return hasCompositeRow;
	}

	/// <summary>
	/// The dictionary is built on the first lookup and then reused. For duplicate identities the
	/// first index wins, and an unknown row maps to -1.
	/// </summary>
	internal static Func<SeltavanItem, int> CreatePageIndexLookup(IReadOnlyList<SeltavanItem> page)
	{
		Dictionary<string, int>? positions = null;
		return item =>
		{
			if (positions == null)
			{
				positions = new Dictionary<string, int>(page.Count, StringComparer.Ordinal);
				for (int i = 0; i < page.Count; i++)
					positions.TryAdd(GetRowIdentity(page[i]), i);
			}

			return positions.TryGetValue(GetRowIdentity(item), out int index) ? index : -1;
		};
	}

	/// <summary>Returns the visible per-row total order, or an empty value when unordered.</summary>
	internal static string GetRowOrderText(GridSortDirection sort, int pageIndex, int pageCount,
		ExportRowPosition position)
	{
		if (sort == GridSortDirection.None)
			return string.Empty;

		// In all-rows mode the export position is used; otherwise the caller's page index, where
		// -1 (row not on the page) gives empty text.
		int index = position.IsAllRows ? position.Index : pageIndex;
		int count = position.IsAllRows ? position.Count : pageCount;
		if (index < 0)
			return string.Empty;
		int order = index + 1;
		// Descending counts down to one: with count 5, index 0 gives 5 and index 4 gives 1.
		return (sort == GridSortDirection.Descending ? count - index : order).ToString();
	}

	/// <summary>
	/// Filters are deep-copied via CloneFilter, and sorts and groups get new descriptors. Aggregate
	/// descriptors are added as the same instances. Null source collections are treated as empty.
	/// </summary>
	internal static DataSourceRequest ClonePage(DataSourceRequest source, int page, int pageSize)
	{
		var request = new DataSourceRequest
		{
			Page = page,
			PageSize = pageSize,
			Filters = [],
			Sorts = [],
			Groups = [],
			Aggregates = []
		};
		foreach (var filter in source.Filters ?? [])
			request.Filters.Add(CloneFilter(filter));
		foreach (var sort in source.Sorts ?? [])
			request.Sorts.Add(new SortDescriptor { Member = sort.Member, SortDirection = sort.SortDirection });
		foreach (var group in source.Groups ?? [])
			request.Groups.Add(new GroupDescriptor { Member = group.Member, MemberType = group.MemberType, SortDirection = group.SortDirection });
		foreach (var aggregate in source.Aggregates ?? [])
			request.Aggregates.Add(aggregate);
		return request;
	}

	/// <summary>True when the grid holds more rows than the first page returned, yet
	/// every first-page row is selected.</summary>
	internal static bool ShouldPromptForAllPages(IReadOnlyCollection<string> selectedRowIds,
		IReadOnlyCollection<string> pageRowIds, int total)
	{
		// If the total does not exceed the page rows, everything is already on the page. Example:
		// 50 page rows all selected with total 120 returns true.
		if (selectedRowIds.Count == 0 || pageRowIds.Count == 0 || total <= pageRowIds.Count)
			return false;
		var selected = new HashSet<string>(selectedRowIds, StringComparer.Ordinal);
		return pageRowIds.All(selected.Contains);
	}

	/// <summary>
	/// Composite filters render as "(Operator:...)" and simple ones as "member operator value;";
	/// descriptors of any other type add nothing.
	/// </summary>
	internal static string DescribeFilters(IEnumerable<IFilterDescriptor> filters)
	{
		var text = new StringBuilder();
		foreach (var filter in filters)
			AppendFilter(text, filter);
		return text.ToString();
	}

	internal static List<IFilterDescriptor> GetQueryFilters(
		IEnumerable<IFilterDescriptor>? filterDescriptors, IFilterDescriptor? searchFilter)
	{
		var filters = (filterDescriptors ?? []).ToList();
		if (searchFilter is not null)
			filters.Add(searchFilter);
		return filters;
	}

	internal static string DescribeContext(IEnumerable<IFilterDescriptor> userFilters, string? searchString)
	{
		// A null search string leaves a trailing "|".
		return DescribeFilters(userFilters) + "|" + searchString;
	}

	private static void AppendFilter(StringBuilder text, IFilterDescriptor filter)
	{
		switch (filter)
		{
			case CompositeFilterDescriptor composite:
				text.Append('(').Append(composite.LogicalOperator).Append(':');
				foreach (var nested in composite.FilterDescriptors)
					AppendFilter(text, nested);
				text.Append(')');
				break;
			case FilterDescriptor simple:
				text.Append(EncodeValue(simple.Member)).Append(' ')
					.Append(simple.Operator).Append(' ')
					.Append(EncodeValue(simple.Value)).Append(';');
				break;
		}
	}

	private static string EncodeValue(object? value)
	{
		var culture = CultureInfo.InvariantCulture;
		// Type prefixes keep equal-looking values apart: int 5 gives "Int32=5" while string "5"
		// gives "1:5". DateTime and DateTimeOffset are matched before IFormattable and use
		// round-trip format.
		return value switch
		{
			null => "~",
			DateTime date => "D" + date.ToString("O", culture),
			DateTimeOffset date => "O" + date.ToString("O", culture),
			IFormattable formattable => value.GetType().Name + "=" + formattable.ToString(null, culture),
			_ => LengthDelimited(value.ToString() ?? string.Empty)
		};
	}

	private static string LengthDelimited(string text) =>
		text.Length.ToString(CultureInfo.InvariantCulture) + ":" + text;

	/// <summary>Serializes captured cells as tab-separated text.</summary>
	internal static string ToTsv(string[] captions, string[][] rows, CancellationToken cancellationToken = default)
	{
		var text = new StringBuilder();
		// The caption line is written first; cancellation is checked before rows 0, 10000, 20000
		// and so on.
		AppendTsvLine(text, captions);
		for (int row = 0; row < rows.Length; row++)
		{
			if (row % 10000 == 0)
				cancellationToken.ThrowIfCancellationRequested();
			AppendTsvLine(text, rows[row]);
		}
		return text.ToString();
	}

	private static void AppendTsvLine(StringBuilder text, string[] cells)
	{
		for (int col = 0; col < cells.Length; col++)
		{
			if (col > 0)
				text.Append('\t');
			var value = cells[col];
			// Cells containing a tab, CR, LF or quote are quoted with inner quotes doubled, so a"b
			// becomes "a""b".
			if (value.AsSpan().IndexOfAny("\t\r\n\"".AsSpan()) >= 0)
				text.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
			else
				text.Append(value);
		}
		// Every line, including the last, ends with CRLF.
		text.Append("\r\n");
	}

	/// <summary>
	/// Grouped mode orders by the comparer alone; page mode returns rows to page order first.
	/// Duplicate keys are intentionally retained because they can be distinct business rows.
	/// </summary>
	internal static List<SeltavanItem> OrderSelectedItems(IEnumerable<SeltavanItem> selected,
		IReadOnlyList<SeltavanItem> pageRows, bool grouped, IComparer<SeltavanItem> order)
	{
		// Grouped mode sorts by the comparer alone. Page mode sorts by page position, placing rows
		// not on the page last (int.MaxValue) and ordering those by the comparer.
		if (grouped)
			return selected.OrderBy(item => item, order).ToList();

		var pageIndexOf = CreatePageIndexLookup(pageRows);
		return selected
			.OrderBy(item => { int index = pageIndexOf(item); return index < 0 ? int.MaxValue : index; })
			.ThenBy(item => item, order)
			.ToList();
	}

	internal static List<int>? GetSelectionObjectIds(IEnumerable<SeltavanItem> selected)
	{
		var objectIds = new List<int>();
		var uniqueObjectIds = new HashSet<int>();
		foreach (var row in selected)
		{
			// OBJECT_ID is parsed from its invariant text, falling back to GetObjectId when absent
			// or unparsable. Ids keep first-seen order.
			int objectId = row.TryGetValue("OBJECT_ID", out var value)
				&& int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out int parsed) ? parsed : row.GetObjectId();
			if (uniqueObjectIds.Add(objectId))
				objectIds.Add(objectId);
		}
		// Null means either no rows or more than MaxServerOrderedSelection distinct ids.
		return objectIds.Count > 0 && objectIds.Count <= MaxServerOrderedSelection ? objectIds : null;
	}

	internal static List<SeltavanItem> KeepSelected(IEnumerable<SeltavanItem> rows, IEnumerable<SeltavanItem> selectedRows)
	{
		// Keeps the order of rows and emits each selected identity once, at its first occurrence.
		var selected = new HashSet<string>(selectedRows.Select(GetRowIdentity), StringComparer.Ordinal);
		var kept = new HashSet<string>(StringComparer.Ordinal);
		return rows
			.Where(row => GetRowIdentity(row) is string key && selected.Contains(key) && kept.Add(key))
			.ToList();
	}

	/// <summary>
	/// Repeated members are ignored after their first occurrence. Members without a known type get
	/// typeof(object), and the result is wrapped for the object-id tie-break.
	/// </summary>
	internal static IComparer<SeltavanItem> CreateOrderComparer(IEnumerable<(string member, bool descending)> orders,
		IReadOnlyDictionary<string, Type>? memberTypes, bool naturalSort,
		IReadOnlyDictionary<string, bool>? numericTextColumns)
	{
		var columnOrders = new List<ColumnOrder>();
		var columns = new List<Column>();
		foreach (var (member, descending) in orders)
		{
			if (columns.Exists(column => column.Name == member))
				continue;
			Type type = memberTypes != null && memberTypes.TryGetValue(member, out var columnType)
				? columnType : typeof(object);
			columns.Add(new Column { Name = member, ColType = type });
			columnOrders.Add(new ColumnOrder { ColumnName = member, SortOrder = descending ? "DESC" : "ASC" });
		}

		return new RowOrderComparer(new DataResultComparer(columns, columnOrders, naturalSort, numericTextColumns));
	}

	internal static DataSourceRequest BuildAllRowsRequest(
		IEnumerable<IFilterDescriptor> filters,
		IEnumerable<GroupDescriptor> groups,
		IEnumerable<SortDescriptor> sorts,
		int page,
		int pageSize)
	{
		var request = new DataSourceRequest
		{
			Page = page,
			PageSize = pageSize,
			Filters = [],
			Sorts = [],
			Groups = [],
			Aggregates = []
		};
		foreach (var filter in filters)
			request.Filters.Add(CloneFilter(filter));

		// Grouping is the leading sort key.
		foreach (var group in groups)
			AddSort(request, group.Member, group.SortDirection);
		foreach (var sort in sorts)
			AddSort(request, sort.Member, sort.SortDirection);
		return request;
	}

	private static void AddSort(DataSourceRequest request, string member, ListSortDirection direction)
	{
		if (!request.Sorts.Any(existing => existing.Member == member))
			request.Sorts.Add(new SortDescriptor { Member = member, SortDirection = direction });
	}

	/// <summary>
	/// Composite and simple descriptors are copied recursively; any other descriptor type is
	/// returned as the same instance.
	/// </summary>
	private static IFilterDescriptor CloneFilter(IFilterDescriptor filter)
	{
		switch (filter)
		{
			case CompositeFilterDescriptor composite:
				var clone = new CompositeFilterDescriptor { LogicalOperator = composite.LogicalOperator };
				foreach (var nested in composite.FilterDescriptors)
					clone.FilterDescriptors.Add(CloneFilter(nested));
				return clone;
			case FilterDescriptor simple:
				return new FilterDescriptor(simple.Member, simple.Operator, simple.Value)
				{
					MemberType = simple.MemberType
				};
			default:
				return filter;
		}
	}

	internal static bool NeedsSingleRequest(bool defaultSortByObjId, DataSourceRequest request,
		bool hasSubQueries = false)
		=> hasSubQueries || (!defaultSortByObjId && request.Sorts?.Count is not > 0);

	/// <summary>
	/// Pulls Grid's normalized DataSourceRequest slices until the reported total is covered.
	/// Throws the normal cancellation exception for aborted exports and an
	/// <see cref="InvalidOperationException"/> when the view changes during the export.
	/// </summary>
	internal static async Task<int> LoadAllPagesAsync(
		Func<int, int, CancellationToken, Task<(IReadOnlyList<SeltavanItem> rows, int total)>> fetchPage,
		Action<IReadOnlyList<SeltavanItem>> consume,
		bool singleRequest,
		IProgress<int>? progress,
		CancellationToken cancellationToken,
		int? expectedTotal = null)
	{
		// int.MaxValue asks for every row in one request.
		int pageSize = singleRequest ? int.MaxValue : AllRowsPageSize;
		int loaded = 0;
		int firstTotal = 0;
		var seenRows = new HashSet<string>(StringComparer.Ordinal);
		for (int page = 1; ; page++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var (rows, total) = await fetchPage(page, pageSize, cancellationToken);
			cancellationToken.ThrowIfCancellationRequested();
			// The first page fixes the baseline total and must match expectedTotal when given;
			// every later page must report that same total.
			if (page == 1)
			{
				firstTotal = total;
				if (expectedTotal is { } expected && total != expected)
					throw new InvalidOperationException(
						$"The row count changed after the question (expected {expectedTotal}, now {total}). " +
						"Please start the export again.");
			}
			else if (total != firstTotal)
				throw new InvalidOperationException(
					$"The view changed during the export (row count {firstTotal} became {total}). " +
					"Please start the export again.");

			// A full first page with composed rows switches the whole export to one request.
			if (page == 1 && !singleRequest && rows.Count >= pageSize && rows.Any(IsComposedRow))
			{
				singleRequest = true;
				pageSize = int.MaxValue;
				page = 0; // For loop increment sets the one total request to Page 1.
				continue;
			}

			// Runs on a thread-pool thread. All identities of a page are checked before consume
			// sees it, and seenRows spans pages, so duplicates across pages are caught too.
			await Task.Run(() =>
			{
				for (int i = 0; i < rows.Count; i++)
				{
					if (i % 10000 == 0)
						cancellationToken.ThrowIfCancellationRequested();
					var item = rows[i];
					if (!seenRows.Add(GetRowIdentity(item)))
						throw new InvalidOperationException(
							"The view changed during the export " +
							"(row " + GetKey(item) + " was received twice). Please start the export again.");
				}
				consume(rows);
			}, cancellationToken);
			loaded += rows.Count;
			progress?.Report(loaded);
			// Example with 120,000 rows: pages of 50,000, 50,000 and 20,000 end the loop at the
			// short third page. With exactly 100,000, a third fetch returns 0 rows and ends it.
			if (singleRequest || rows.Count < pageSize)
				break;
		}
		// The loaded count must equal the first reported total, or the export fails in either
		// direction.
		if (loaded < firstTotal)
			throw new InvalidOperationException(
				$"The export ended early: {loaded} of {firstTotal} rows were received. Please start the export again.");
		if (loaded > firstTotal)
			throw new InvalidOperationException(
				$"The export received {loaded} rows, but the row count is {firstTotal}. Please start the export again.");
		cancellationToken.ThrowIfCancellationRequested();
		return loaded;
	}
}
