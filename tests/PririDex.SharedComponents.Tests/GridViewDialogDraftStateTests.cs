using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.SharedComponents.DisplaySettings;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.Tests;

// The grid view settings dialog saves the columns in the order the user left them, with the
// view's filter/grouping switches packed into every column, and says whether the display-name
// switch changed since the load.
public class GridViewDialogDraftStateTests
{
    [Fact]
    public void Save_orders_columns_and_packs_view_switches()
    {
        var state = new GridViewDialogDraftState(new GridViewDialogOpenContext(new ViewDialogViewIdentity { ViewName = "V" }, "", false));
        Assert.True(state.TryApplyLoad(new LoadViewDialogResponse
        {
            Kind = ViewDialogKind.Grid,
            BaselineFingerprint = "b1",
            Values = new() { Grid = new() { ViewOptions = new() }, ShowDisplayName = new() { Value = false } },
            Capabilities = new() { CanSave = true }
        }));

        var request = state.CreateSaveRequest(
            [new GridViewColumn { ColName = "B", Index = 5 }, new GridViewColumn { ColName = "A", Index = 0 }],
            new ViewDialogViewOptions { ShowFilter = true, ShowGridFilter = true },
            showDisplayName: true);

        Assert.Equal(["B", "A"], request!.Grid.Columns.Select(c => c.ColName));
        Assert.Equal([0, 1], request.Grid.Columns.Select(c => c.Index));
        Assert.All(request.Grid.Columns, c => Assert.Equal("5", c.FilterGroupMode));
        Assert.True(request.ShowDisplayName.Changed);
        Assert.Equal("V", request.View.ViewName);
    }
}
