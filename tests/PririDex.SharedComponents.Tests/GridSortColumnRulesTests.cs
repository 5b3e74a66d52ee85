using ViewSettingsObject = PririDex.Common.DisplaySettings.ViewSettingsObject;
using PririDex.Common.Objects;
using PririDex.SharedComponents.Grid;

namespace PririDex.SharedComponents.Tests;

// The grid's default sort in the recycle bin and whether the class-icon column is shown.
public class GridSortColumnRulesTests
{
    [Theory]
    [InlineData(true, false, true)]   // recycle bin without a sort: sorted by the recycle date
    [InlineData(false, false, false)] // normal view: no default sort
    [InlineData(true, true, false)]   // a user's sort is kept
    public void Recycle_bin_sorts_by_recycle_date_only_without_existing_sort(bool showRecycled, bool hasSort, bool expectSort)
    {
        var recycle = new GridViewColumn { ColName = "go_rec_date" };
        var columns = new List<GridViewColumn> { new() { ColName = "NAME" }, recycle };
        Assert.Equal(expectSort ? recycle.FieldName : null,
            SmGridHelper.ResolveRecycledDefaultSortMember(showRecycled, hasSort, columns));
    }

    [Theory]
    [InlineData(false, false, false, false, false)] // icons off, not file managed
    [InlineData(false, true, true, false, true)]    // file managed: document status keeps the column
    [InlineData(false, false, true, false, false)]  // document status counts only in file-managed views
    [InlineData(false, false, false, true, true)]   // an active sort/filter keeps the column
    [InlineData(true, false, false, false, true)]   // class icons shown
    public void Class_id_column_is_shown_while_it_has_content_or_an_active_header_action(
        bool icons, bool fileManaged, bool docStatus, bool headerAction, bool expected)
    {
        var settings = new ViewSettingsObject { ShowClassIcons = icons, ShowDocStatus = docStatus };
        Assert.Equal(expected, SmGridHelper.ShouldRenderClassIdColumn(settings, fileManaged, headerAction));
    }
}
