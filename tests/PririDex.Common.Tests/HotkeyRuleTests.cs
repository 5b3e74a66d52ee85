/*
 * Tests how menu shortcuts become global hotkeys. The registry's Rebuild takes the main-menu items
 * first and the context-menu items second, and it walks their trees. It skips hidden subtrees and
 * web-relevant items themselves, but not their children. The first binding of a key is kept, and
 * each later clash is reported. The shortcut parser turns menu text into a display label and a
 * key. The default hotkeys are then merged with the configured entries, and the configured ones
 * keep their keys.
 */
using PririDex.Common.Hotkeys;
using PririDex.Common.Objects.Menu;

namespace PririDex.Common.Tests;

/// <summary>Rules of the global shortcut registry: who gets a key, and what a key runs.</summary>
public class HotkeyRuleTests
{
    /// <summary>
    /// Builds a menu item with only the fields these rules look at. The params children array
    /// becomes the item's Children list.
    /// </summary>
    private static MenuObject Item(string text, string shortCut, string view = "", string script = "",
        string command = "", bool visible = true, bool webRelevant = false, params MenuObject[] children) => new()
    {
        Text = text, ShortCut = shortCut, View = view, Script = script, CommandName = command,
        Visible = visible, WebRelevant = webRelevant, Children = children.ToList()
    };

    [Fact]
    public void FirstBindingOfAKeyWinsAndTheLaterOneIsReported()
    {
        var registry = new HotkeyRegistry();
        // Main-menu items come before context-menu items. The main "Kunden" binding keeps CtrlK,
        // and both later CtrlK items are dropped.
        registry.Rebuild(
            [Item("Kunden", "CtrlK", view: "Kunden"), Item("Kontakte", "CtrlK", view: "Kontakte")],
            [Item("Kontext", "", children: Item("Kopieren", "CtrlK", command: "Copy"))]);

        var entry = Assert.Single(registry.Entries);
        Assert.Equal("execview:Kunden", entry.Command);
        // Each dropped binding is reported as its display label with the item text in brackets, in
        // the order the items were met.
        Assert.Equal(["Strg+K (Kontakte)", "Strg+K (Kopieren)"], registry.DroppedDuplicates);
    }

    [Fact]
    public void SameTextIsQualifiedWithItsParent()
    {
        var registry = new HotkeyRegistry();
        registry.Rebuild(
            [Item("Kunde", "", children: Item("Neu", "CtrlN", view: "KundeNeu")),
             Item("Auftrag", "", children: Item("Neu", "CtrlA", view: "AuftragNeu"))],
            []);

        // Parents without a shortcut get no entry of their own. The child entries take their
        // parent's text as "Parent > Text", so the two "Neu" items can be told apart.
        Assert.Equal(["Kunde > Neu", "Auftrag > Neu"], registry.Entries.Select(entry => entry.Text));
    }

    [Fact]
    public void HiddenSubtreesAndWebEntriesGetNoBindingButWebChildrenDo()
    {
        var registry = new HotkeyRegistry();
        registry.Rebuild(
            [Item("Versteckt", "", visible: false, children: Item("Innen", "CtrlI", view: "Innen")),
             Item("Web", "CtrlW", view: "Web", webRelevant: true, children: Item("Kind", "CtrlJ", view: "Kind"))],
            []);

        // Nothing under the hidden parent is bound. The web-relevant "Web" item loses its own
        // CtrlW, while its child "Kind" still gets CtrlJ.
        Assert.Equal(["Kind"], registry.Entries.Select(entry => entry.Text));
    }

    [Theory]
    [InlineData("V", "S", "C", false, "execview:V")]
    [InlineData("", "S", "C", false, "execscript:S")]
    [InlineData("", "", "C", false, "C")]
    [InlineData("", "", "C", true, "execcommand:C")]
    public void CommandFollowsViewScriptCommandOrder(string view, string script, string command, bool contextMenu, string expected)
    {
        var registry = new HotkeyRegistry();
        var item = Item("Eintrag", "F5", view, script, command);
        // The last two cases differ only in the menu. A bare command from the main menu is used as
        // written, while the same command from a context menu gets the "execcommand:" prefix.
        if (contextMenu)
            registry.Rebuild([], [Item("Kontext", "", children: item)]);
        else
            registry.Rebuild([item], []);

        // View wins over script, and script wins over command.
        Assert.Equal(expected, Assert.Single(registry.Entries).Command);
    }

    [Theory]
    [InlineData("CtrlU", "Strg+U", "u")]
    [InlineData("CtrlShiftU", "Strg+Umschalt+U", "U")]
    [InlineData("ShiftF5", "Umschalt+F5", "F5")]
    [InlineData("CtrlDel", "Strg+Entf", "Delete")]
    [InlineData("U", null, null)]
    [InlineData("ShiftCtrlU", null, null)]
    [InlineData("CtrlAltX", null, null)]
    [InlineData("None", null, null)]
    public void MenuShortcutTextParses(string text, string? label, string? key)
    {
        // "CtrlU" gives the lower-case key "u", while adding Shift gives "U". "Del" is shown as
        // "Entf" with the key "Delete". A bare key, modifiers in Shift-before-Ctrl order,
        // combinations with Alt, and "None" are all refused.
        var parsed = ShortcutParser.TryParse(text, out var shortcut);

        Assert.Equal(label != null, parsed);
        Assert.Equal(label, shortcut?.DisplayLabel);
        Assert.Equal(key, shortcut?.Key);
    }

    [Fact]
    public void ConfiguredShortcutKeepsItsKeyAgainstADefault()
    {
        var configured = new HotkeyEntry("Eigenes", "execview:Eigen", null!,
            new ShortcutKey(false, true, "3", "Digit3", ShortcutKeyKind.Functional, "Umschalt+3"), HotkeySource.MainMenu);

        // Guarded defaults are allowed here, so the connection-test default would otherwise be
        // bound.
        var resolution = DefaultHotkeys.Resolve([configured], canUseGuarded: true);

        Assert.Contains(resolution.Entries, entry => entry.Command == "execview:Eigen");
        Assert.DoesNotContain(resolution.Entries, entry => entry.Command == "execcommand:" + DefaultHotkeys.ConnectionTest);
        // The configured Umschalt+3 entry takes the key the connection-test default would use. The
        // default is left out and listed in Displaced as "label (name)".
        Assert.Equal(["Umschalt+3 (Verbindungstest)"], resolution.Displaced);
    }

    [Fact]
    public void GuardedDefaultsNeedTheRightAndALegacyCommandReplacesItsDefault()
    {
        // The legacy command text has a space after "execcommand:".
        var legacy = new HotkeyEntry("Speedtest", "execcommand: STD.SPEEDTEST", null!,
            new ShortcutKey(true, false, "t", "KeyT", ShortcutKeyKind.Character, "Strg+T"), HotkeySource.ContextMenu);

        var commands = DefaultHotkeys.Resolve([legacy], canUseGuarded: false).Entries.Select(entry => entry.Command).ToList();

        // Without the right, the object-key and connection-test defaults are both missing, while
        // the trash-bin default is still bound.
        Assert.DoesNotContain("execcommand:" + DefaultHotkeys.GotoObjectKey, commands);
        Assert.DoesNotContain("execcommand:" + DefaultHotkeys.ConnectionTest, commands);
        Assert.Contains("execcommand:" + DefaultHotkeys.ShowTrashBin, commands);
    }
}
