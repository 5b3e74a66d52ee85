using PririDex.Common.Objects;
using PririDex.SharedComponents.Grid;

namespace PririDex.SharedComponents.Tests;

// The grid reports a restored row in two forms (with the row, or plain); the view must see both as
// Completed to go on with the linked row, and nothing else as Completed.
public class SavedSelectionRestoreOutcomeTests
{
    [Fact]
    public void Restored_row_counts_as_completed_whatever_form_the_grid_reports_it_in()
    {
        var groupedLeaf = new SavedSelectionRestoreOutcome(new SeltavanItem(null!), true);

        Assert.True(groupedLeaf == SavedSelectionRestoreOutcome.Completed);
        Assert.True(SavedSelectionRestoreOutcome.Restored == SavedSelectionRestoreOutcome.Completed);
        Assert.False(SavedSelectionRestoreOutcome.NotFound == SavedSelectionRestoreOutcome.Completed);
        Assert.True(default(SavedSelectionRestoreOutcome) == SavedSelectionRestoreOutcome.Unavailable);
    }
}
