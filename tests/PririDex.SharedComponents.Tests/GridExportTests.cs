using PririDex.Common.Objects;
using PririDex.SharedComponents.Grid;

namespace PririDex.SharedComponents.Tests;

// The grid's clipboard export: rows become tab-separated lines under the captions, cells that would
// break a line are quoted; when the user is asked about all pages; the row-order column's numbers.
// The export read by the outside program: rows in chunks, then the rows marked at export time.
public class GridExportTests
{
    private static SeltavanItem Row(int objectId, string name) =>
        new(null!) { ["CLASS_ID"] = 5, ["OBJECT_ID"] = objectId, ["NAME"] = name };

    [Fact]
    public void Rows_become_tab_separated_lines_under_the_captions()
    {
        var rows = new List<string[]>();
        var keys = new List<string>();
        Func<SeltavanItem, ExportRowPosition, string>[] cells =
        [
            (item, _) => item.GetObjectId().ToString(),
            (item, _) => (string)item["NAME"],
        ];

        GridExportMaterializer.AppendRows([Row(1, "plain"), Row(2, "a\tb"), Row(3, "say \"hi\"")], cells, rows, keys, 3, false);

        Assert.Equal("Nr\tName\r\n1\tplain\r\n2\t\"a\tb\"\r\n3\t\"say \"\"hi\"\"\"\r\n",
            GridExportMaterializer.ToTsv(["Nr", "Name"], rows.ToArray()));
        Assert.Equal(3, keys.Count);
    }

    [Theory]
    [InlineData(new[] { "a", "b" }, new[] { "a", "b" }, 5, true)]   // whole first page selected, more rows exist
    [InlineData(new[] { "a" }, new[] { "a", "b" }, 5, false)]       // only part of the page selected
    [InlineData(new[] { "a", "b" }, new[] { "a", "b" }, 2, false)]  // the page already holds every row
    [InlineData(new string[0], new[] { "a", "b" }, 5, false)]       // nothing selected
    public void Asks_about_all_pages_only_when_the_whole_page_is_selected_and_more_rows_exist(
        string[] selected, string[] page, int total, bool expected)
    {
        Assert.Equal(expected, GridExportMaterializer.ShouldPromptForAllPages(selected, page, total));
    }

    [Theory]
    [InlineData(GridSortDirection.None, 0, false, "")]
    [InlineData(GridSortDirection.Ascending, 0, false, "1")]
    [InlineData(GridSortDirection.Descending, 0, false, "3")]       // page of 3 rows counts down to 1
    [InlineData(GridSortDirection.Descending, 9, true, "1")]        // all rows: last of 10 is 1
    [InlineData(GridSortDirection.Ascending, -1, false, "")]        // row not on the page
    public void Row_order_numbers_follow_the_sort(GridSortDirection sort, int index, bool allRows, string expected)
    {
        var position = new ExportRowPosition(index, 10, allRows);
        Assert.Equal(expected, GridExportMaterializer.GetRowOrderText(sort, allRows ? 0 : index, 3, position));
    }

    [Fact]
    public void Export_program_reads_the_rows_then_the_marked_selection()
    {
        var operation = new GridExportOperation("cb", new object(), null, exportId: "e1");
        operation.SetRows(["Name"], [["Anna"], ["Bert"]], ["5,1", "5,2"], ["r1", "r2"]);

        var chunk = GridExportDataResponder.Build(
            new PririDex.Common.GridExportDataRequest { CallBackId = "cb", ExportId = "e1", Offset = 0, Count = 100 },
            operation, DateTimeOffset.UtcNow);
        var keys = GridExportDataResponder.SelectKeys(
            GridExportDataResponder.ParseSelectionRequest("callbackId=cb;exportId=e1"), operation, out var rowIds);

        Assert.Equal(("ok", 2), (chunk.Status, chunk.Rows.Length));
        Assert.Equal(new[] { "Name" }, chunk.Captions);
        Assert.Equal(new[] { "5,1", "5,2" }, keys);
        Assert.Equal(new[] { "r1", "r2" }, rowIds);
    }
}
