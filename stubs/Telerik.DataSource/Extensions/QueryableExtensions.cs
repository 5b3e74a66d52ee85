// Stand-in for Telerik.DataSource.Extensions: applies a DataSourceRequest to an in-memory sequence
// (filter, sort, count, aggregate, page, then group the page).
namespace Telerik.DataSource.Extensions;

public static class QueryableExtensions
{
    public static Task<DataSourceResult> ToDataSourceResultAsync(this IEnumerable source, DataSourceRequest request)
        => Task.FromResult(source.ToDataSourceResult(request));

    public static DataSourceResult ToDataSourceResult(this IEnumerable source, DataSourceRequest request)
    {
        var elementType = ElementType(source);
        // Every row is read into memory and tested here. Telerik's extension instead builds LINQ
        // expressions on an IQueryable, so a query provider such as a database can filter, sort
        // and page on its own side.
        var rows = source.Cast<object>()
            .Where(row => (request.Filters ?? []).All(filter => DataEvaluator.Matches(row, filter)))
            .ToList();

        var groups = (request.Groups ?? []).Where(group => !string.IsNullOrEmpty(group.Member)).ToList();
        var sortKeys = groups.Cast<SortDescriptor>().Concat(request.Sorts ?? []).ToList();
        if (sortKeys.Count > 0)
        {
            IOrderedEnumerable<object>? ordered = null;
            foreach (var sort in sortKeys)
            {
                var member = sort.Member;
                Func<object, object?> key = row => DataEvaluator.GetValue(row, member);
                bool descending = sort.SortDirection == ListSortDirection.Descending;
                ordered = ordered is null
                    ? descending ? rows.OrderByDescending(key, ValueComparer.Instance) : rows.OrderBy(key, ValueComparer.Instance)
                    : descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance);
            }
            rows = ordered!.ToList();
        }

        var result = new DataSourceResult
        {
            Total = rows.Count,
            AggregateResults = DataEvaluator.Aggregate(rows, request.Aggregates)
        };

        long skip = request.Skip ?? (long)(Math.Max(request.Page, 1) - 1) * Math.Max(request.PageSize, 0);
        IEnumerable<object> page = rows.Skip((int)Math.Min(skip, int.MaxValue));
        if (request.PageSize > 0)
            page = page.Take(request.PageSize);
        var pageRows = page.ToList();

        result.Data = groups.Count > 0
            ? DataEvaluator.Group(pageRows, groups, 0, elementType, request.Aggregates)
            : DataEvaluator.TypedList(pageRows, elementType);
        return result;
    }

    private static Type ElementType(IEnumerable source)
    {
        var enumerable = source.GetType().GetInterfaces()
            .Prepend(source.GetType())
            .FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0] ?? typeof(object);
    }
}
