using PririDex.SharedComponents.Application;

namespace PririDex.SharedComponents.Tests;

// A column dragged from the profile card onto the view: which grid or tree takes it.
public class ColumnDropRoutingTests
{
    [Theory]
    // table data: only the matching main grid, never the link grid; the tree only without a main grid
    [InlineData(true, false, true, true, false, ColumnDropTarget.MainGrid)]
    [InlineData(true, true, true, true, false, ColumnDropTarget.None)]
    [InlineData(true, false, false, false, true, ColumnDropTarget.MainTree)]
    // other fields: the link grid showing the card wins over the main grid it matches
    [InlineData(false, true, true, true, false, ColumnDropTarget.LinkListGrid)]
    [InlineData(false, true, false, true, false, ColumnDropTarget.None)]
    [InlineData(false, false, true, true, false, ColumnDropTarget.MainGrid)]
    [InlineData(false, false, false, false, true, ColumnDropTarget.MainTree)]
    public void Dropped_column_goes_to_one_target(bool tableData, bool linkGridShowsCard, bool mainGridMatches,
        bool hasMainGrid, bool hasMainTree, ColumnDropTarget expected)
    {
        Assert.Equal(expected, ColumnDropRouting.Resolve(tableData, linkGridShowsCard, mainGridMatches, hasMainGrid, hasMainTree));
    }
}
