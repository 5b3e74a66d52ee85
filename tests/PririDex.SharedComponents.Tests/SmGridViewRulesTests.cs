using ViewDialogViewIdentity = PririDex.Common.DisplaySettings.ViewDialogViewIdentity;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Grid;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Tests;

// After changed view settings the grid puts its columns back in the committed order (behind the class-id
// column); loaded DTS data is reused only for the very same view context.
public class SmGridViewRulesTests
{
    [Theory]
    [InlineData(2, 3, true)]  // view index 2 behind one CLASS_ID column: grid index 3
    [InlineData(0, 1, false)] // already there: nothing to apply
    public void Committed_column_order_is_shifted_behind_the_class_id_column(int viewIndex, int expectedGridIndex, bool expectedChanged)
    {
        var state = new GridState<SeltavanItem>
        {
            ColumnStates = new List<GridColumnState>
            {
                new() { Field = "CLASS_ID", Index = 0 },
                new() { Field = "NAME", Index = 1 }
            }
        };
        var column = new GridViewColumn { ColName = "NAME", Index = viewIndex };

        bool changed = SmGrid.ApplyCommittedColumnOrder(state, new List<GridViewColumn> { column });

        Assert.Equal(expectedChanged, changed);
        Assert.Equal(expectedGridIndex, state.ColumnStates.Single(c => c.Field == column.FieldName).Index);
    }

    [Theory]
    [InlineData("V", 7, "V", 7, true, true)]
    [InlineData("V", 7, "V", 8, false, false)]  // another linked object
    public void Dts_data_is_reused_only_for_the_same_view_context(string view, int objectId, string nextView, int nextObjectId,
        bool reuse, bool sameContext)
    {
        var current = new ViewDialogViewIdentity { ViewName = view, LinkObjectId = objectId, LinkDirection = LinkViewDirection.Child };
        var next = new ViewDialogViewIdentity { ViewName = nextView, LinkObjectId = nextObjectId, LinkDirection = LinkViewDirection.Child };

        Assert.Equal(reuse, SmGrid.CanReuseDtsInfo(current, next));
        Assert.Equal(sameContext, SmGrid.IsSameGridContext(current, next));
        Assert.False(SmGrid.CanReuseDtsInfo(null!, null!));
        Assert.True(SmGrid.IsSameGridContext(null!, null!));
    }
}
