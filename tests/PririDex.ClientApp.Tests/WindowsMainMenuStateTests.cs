using PririDex.ClientApp.Layout;

namespace PririDex.ClientApp.Tests;

public class WindowsMainMenuStateTests
{
    // Open/close intents arrive from script out of order: an older revision must not undo a newer
    // one, and the flyout key only moves on a reset.
    [Fact]
    public void Applies_only_newer_intents()
    {
        var state = new WindowsMainMenuState();

        Assert.True(state.TryApply(new WindowsMainMenuIntent(7, true, true)));
        Assert.False(state.TryApply(new WindowsMainMenuIntent(6, false, false)));
        Assert.True(state.IsOpen);

        Assert.True(state.TryApply(new WindowsMainMenuIntent(8, false, false)));
        Assert.False(state.IsOpen);
        Assert.Equal(7, state.RenderKey);
    }
}
