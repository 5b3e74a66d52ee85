/*
 * Checks in-memory row ordering through DataResultComparer, along with the grid-view settings that
 * feed it. The Order helper wraps each value in a single-column row keyed "V", stores null as
 * DBNull and sorts by one ColumnOrder. It then maps the rows back to strings, so expectations can
 * be written as plain text. The other tests cover reading a saved group's direction from view XML,
 * keeping GridViewSettings' column list and its XML in step across adds and removes, and
 * tie-breaking by later order columns.
 */
using System.ComponentModel;
using System.Xml;
using PririDex.Common.Database;
using PririDex.Common.Objects;

namespace PririDex.Common.Tests;

/// <summary>Rules for ordering result rows in memory the way the SQL ORDER BY does.</summary>
public class RowOrderRuleTests
{
    private static List<string?> Order(object?[] values, string direction, bool naturalSort, bool? numericDotDecimal = null)
    {
        var rows = values.Select(value => new Dictionary<string, object> { ["V"] = value ?? DBNull.Value }).ToList();
        var columns = new List<Column> { new() { Name = "V", ColType = typeof(string) } };
        // The per-column numeric map is only passed when numericDotDecimal is given; otherwise the
        // comparer receives null.
        var numeric = numericDotDecimal is bool dot ? new Dictionary<string, bool> { ["V"] = dot } : null;
        rows.Sort(new DataResultComparer(columns, [new ColumnOrder { ColumnName = "V", SortOrder = direction }], naturalSort, numeric));
        return rows.Select(row => row["V"] is DBNull ? null : row["V"].ToString()).ToList();
    }

    [Theory]
    [InlineData(true, "1.2,1.9,1.10")]
    [InlineData(false, "1.10,1.2,1.9")]
    public void NaturalSortOrdersNumberedSectionsByValue(bool naturalSort, string expected)
    {
        // Natural sort compares 9 with 10 as numbers, so the order is 1.2, 1.9, 1.10. Plain text
        // comparison decides on the third character ('1' < '2' < '9'), which puts 1.10 first.
        Assert.Equal(expected.Split(','), Order(["1.10", "1.9", "1.2"], "ASC", naturalSort));
    }

    [Theory]
    [InlineData("ASC", new[] { null, "a", "B" })]
    [InlineData("DESC", new[] { "B", "a", null })]
    public void NullsComeFirstAscendingAndTextIgnoresCase(string direction, string?[] expected)
    {
        // Ascending puts null first and 'a' before 'B', which an ordinal comparison would reverse
        // because uppercase codes are lower. Descending is the exact mirror.
        Assert.Equal(expected, Order(["B", null, "a"], direction, naturalSort: false));
    }

    [Fact]
    public void NumberTextColumnsOrderByTheirNumber()
    {
        // With false for the dot flag, the comma is the decimal mark and the dot groups thousands.
        // So 999 < 1234.5 < 12000 gives the order 999, 1.234,5, 12.000, where text order would put
        // 1.234,5 first.
        Assert.Equal(["999", "1.234,5", "12.000"], Order(["12.000", "999", "1.234,5"], "ASC", naturalSort: false, numericDotDecimal: false));
    }

    [Fact]
    public void SavedAscendingGroupStaysAscending()
    {
        var xml = "<Views><View Viewname=\"V\"><GridViewSettings FilterAndGroup=\"&lt;root&gt;&lt;groups&gt;"
            + "&lt;groupelement colname=&quot;NAME&quot; sortorder=&quot;1&quot;/&gt;&lt;/groups&gt;&lt;/root&gt;\"/></View></Views>";

        // The group element sits XML-encoded inside the FilterAndGroup attribute, and its
        // sortorder="1" is expected to read back as Ascending.
        var group = Assert.Single(GridViewColumn.ExtractFilterAndGroupFromXml(xml, "V", false).Grouping);

        Assert.Equal(ListSortDirection.Ascending, group.SortOrder);
    }

    [Fact]
    public void RemovedColumnLeavesTheXmlAndTheListAlike()
    {
        var document = new XmlDocument();
        document.LoadXml("<GridViewSettings><Columns><GridViewColumn Index=\"0\" ColName=\"A\"/><GridViewColumn Index=\"1\" ColName=\"B\"/></Columns></GridViewSettings>");
        var settings = new DisplaySettings.GridViewSettings(document.DocumentElement!);

        // Adding a column at position 0 and then removing position 0 should drop the just-added C,
        // leaving both the object list and the XML nodes as A, B.
        settings.AddGridViewColumn(0).ColName = "C";
        settings.RemoveGridViewColumn(0);

        Assert.Equal(["A", "B"], settings.Columns.Select(column => column.ColName));
        Assert.Equal(["A", "B"], document.SelectNodes("//GridViewColumn")!.Cast<XmlElement>().Select(node => node.GetAttribute("ColName")));
    }

    [Fact]
    public void ColumnAddedAfterARemovalIsKept()
    {
        var document = new XmlDocument();
        document.LoadXml("<GridViewSettings><Columns><GridViewColumn Index=\"0\" ColName=\"A\"/><GridViewColumn Index=\"1\" ColName=\"B\"/><GridViewColumn Index=\"2\" ColName=\"C\"/></Columns></GridViewSettings>");
        var settings = new DisplaySettings.GridViewSettings(document.DocumentElement!);

        settings.RemoveGridViewColumn(0);
        // After A is removed, D is added; three columns (B, C, D) are expected, so the addition
        // must not be lost.
        settings.AddGridViewColumn().ColName = "D";

        Assert.Equal(3, settings.GetColumnData().Count);
    }

    [Fact]
    public void LaterColumnsDecideTies()
    {
        // K ascending puts the K=0 row (id 1) first. The two K=1 rows tie, and OBJECT_ID
        // descending orders them 9 then 5. The first ColumnOrder sets no SortOrder and is expected
        // to sort ascending.
        var rows = new List<Dictionary<string, object>>
        {
            new() { ["K"] = 1, ["OBJECT_ID"] = 5 },
            new() { ["K"] = 1, ["OBJECT_ID"] = 9 },
            new() { ["K"] = 0, ["OBJECT_ID"] = 1 }
        };
        var columns = new List<Column> { new() { Name = "K", ColType = typeof(int) }, new() { Name = "OBJECT_ID", ColType = typeof(int) } };

        rows.Sort(new DataResultComparer(columns,
            [new ColumnOrder { ColumnName = "K" }, new ColumnOrder { ColumnName = "OBJECT_ID", SortOrder = "DESC" }], false, null));

        Assert.Equal([1, 9, 5], rows.Select(row => (int)row["OBJECT_ID"]));
    }
}
