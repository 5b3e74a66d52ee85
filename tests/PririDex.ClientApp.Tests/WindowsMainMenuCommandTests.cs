using PririDex.ClientApp.Layout;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Menu;
using PririDex.SharedComponents.Menu;

namespace PririDex.ClientApp.Tests;

public class WindowsMainMenuCommandTests
{
    private static MenuItem Item(bool disabled = false, bool separator = false, bool withChildren = false, bool withCommand = true) => new()
    {
        Text = "Drucken",
        Disabled = disabled,
        Separator = separator,
        Items = withChildren ? new[] { new MenuItem { Text = "Vorschau" } } : null,
        MenuObject = withCommand ? new MenuObject { CommandName = "execcommand:std.PRINT", Script = "print.js" } : null,
    };

    private static async Task<List<string>> ClickAsync(MenuItem item)
    {
        var steps = new List<string>();
        await WindowsMainMenuCommand.ExecuteAsync(
            item,
            () => { steps.Add("close"); return Task.CompletedTask; },
            (clicked, args) => { steps.Add($"run {args.Command} {args.Script}"); return Task.CompletedTask; });
        return steps;
    }

    // A click on something that cannot run leaves the menu open and starts nothing.
    [Theory]
    [InlineData(true, false, false, true)]
    [InlineData(false, true, false, true)]
    [InlineData(false, false, true, true)]
    [InlineData(false, false, false, false)]
    public async Task Items_that_cannot_run_are_ignored(bool disabled, bool separator, bool withChildren, bool withCommand)
    {
        Assert.Empty(await ClickAsync(Item(disabled, separator, withChildren, withCommand)));
    }

    // The menu closes before the command starts, and the command carries the item's command and script.
    [Fact]
    public async Task Runnable_item_closes_the_menu_then_runs_its_command()
    {
        Assert.Equal(new[] { "close", "run execcommand:std.PRINT print.js" }, await ClickAsync(Item()));
    }
}
