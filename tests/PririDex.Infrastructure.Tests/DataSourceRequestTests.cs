/*
 * Tests the grid request as it arrives on the server. Each request is built, sent through
 * camelCase JSON and read back, then applied to ten ExpandoObject rows with
 * ToDataSourceResultAsync. The checks cover combined filters, sorting, paging, the filtered total,
 * and grouping.
 */
using System.Dynamic;
using System.Text;
using System.Text.Json;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace PririDex.Infrastructure.Tests;

/// <summary>
/// The grid request as the client serializes it and the server reads it back (camelCase JSON),
/// applied to the server's ExpandoObject rows.
/// </summary>
public class DataSourceRequestTests
{
    /// <summary>
    /// CamelCase naming is used both for writing and for reading the request.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Builds ten rows: OBJECT_ID 1 to 10, NAME "Item" plus i mod 3, and CREATED as 1 to 10 January
    /// 2024.
    /// </summary>
    private static List<ExpandoObject> Rows() => Enumerable.Range(1, 10).Select(i =>
    {
        IDictionary<string, object?> row = new ExpandoObject();
        row["OBJECT_ID"] = i;
        row["NAME"] = "Item" + (i % 3);
        row["CREATED"] = new DateTime(2024, 1, i);
        return (ExpandoObject)row;
    }).ToList();

    /// <summary>
    /// The request is sent through UTF-8 JSON and back, so the test applies what the server would
    /// actually read.
    /// </summary>
    private static DataSourceRequest OverTheWire(DataSourceRequest request) =>
        JsonSerializer.Deserialize<DataSourceRequest>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, Wire)), Wire)!;

    [Fact]
    public async Task FilteredSortedPagedRequest_GivesThePageAndTheFilteredTotal()
    {
        var request = OverTheWire(new DataSourceRequest
        {
            Page = 2,
            PageSize = 2,
            Sorts = { new SortDescriptor("OBJECT_ID", ListSortDirection.Descending) },
            Filters =
            {
                new CompositeFilterDescriptor
                {
                    // The OR group matches Item1 (1, 4, 7, 10) through Contains "item1" and Item2
                    // (2, 5, 8) through "ITEM2", so both matches ignore case. The top-level date
                    // filter is combined with AND and drops row 1, giving the total of 6.
                    LogicalOperator = FilterCompositionLogicalOperator.Or,
                    FilterDescriptors =
                    {
                        new FilterDescriptor("NAME", FilterOperator.Contains, "item1"),
                        new FilterDescriptor("NAME", FilterOperator.IsEqualTo, "ITEM2")
                    }
                },
                new FilterDescriptor("CREATED", FilterOperator.IsGreaterThanOrEqualTo, new DateTime(2024, 1, 2)) { MemberType = typeof(DateTime?) }
            }
        });

        var result = await Rows().ToDataSourceResultAsync(request);

        Assert.Equal(6, result.Total);
        // The six matches sorted descending are 10, 8, 7, 5, 4, 2. Page 2 with size 2 is therefore
        // 7 and 5.
        Assert.Equal([7, 5], result.Data.Cast<IDictionary<string, object?>>().Select(row => row["OBJECT_ID"]));
    }

    [Fact]
    public async Task GroupedRequest_GivesGroupsOfThePageInKeyOrder()
    {
        var request = OverTheWire(new DataSourceRequest
        {
            Groups = { new GroupDescriptor { Member = "NAME", SortDirection = ListSortDirection.Descending } },
            Sorts = { new SortDescriptor("OBJECT_ID", ListSortDirection.Ascending) }
        });

        var groups = (await Rows().ToDataSourceResultAsync(request)).Data.Cast<AggregateFunctionsGroup>().ToList();

        // Group keys are in descending order. The rows inside each group follow the ascending
        // OBJECT_ID sort: Item2 holds 2, 5, 8 and Item1 holds four rows.
        Assert.Equal(["Item2", "Item1", "Item0"], groups.Select(group => group.Key));
        Assert.Equal([2, 5, 8], groups[0].Items!.Cast<IDictionary<string, object?>>().Select(row => row["OBJECT_ID"]));
        Assert.Equal(4, groups[1].ItemCount);
    }
}
