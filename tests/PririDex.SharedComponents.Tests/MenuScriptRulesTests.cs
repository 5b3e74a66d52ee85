/*
 * Checks MenuScriptRules: which target a menu script runs on, from its origin, the selected key
 * and the profile card's key, and how the script is rewritten for the bridge and whether a view
 * refresh follows.
 */
using PririDex.SharedComponents.Application;

namespace PririDex.SharedComponents.Tests;

// A script from the menu bar or a context menu: which object it runs on, and how it goes to the bridge.
public class MenuScriptRulesTests
{
    /// <summary>
    /// In these rows, a context menu whose selected key equals the card's key targets the card, and
    /// a context menu with no selected key targets nothing. A menu-bar script with a selection
    /// targets it; with no selection and no card, it falls to the current user.
    /// </summary>
    [Theory]
    [InlineData(false, "1,2", true, "1,3", "Selection")]
    [InlineData(true, "1,2", true, "1,2", "ProfileCard")]
    [InlineData(true, null, true, "1,2", "None")]
    [InlineData(false, null, false, null, "CurrentUser")]
    public void Script_target_follows_selection_card_and_user(bool fromContextMenu, string? selectedKey, bool hasCard, string? cardKey, string expected)
    {
        Assert.Equal(expected, MenuScriptRules.ResolveTarget(fromContextMenu, selectedKey!, hasCard, cardKey!).ToString());
    }

    [Theory]
    [InlineData("Dokument.ixvonix [NeueVersionAusw]", "Dokument.ixvonix [NeueVersionAusw]", true)]
    [InlineData("execcommand:STD.HELPCONTENTS", "execcommand:STD.HELPCONTENTS", false)]
    [InlineData("ShowMessage|Hallo", "GENERIK:ShowMessage|Hallo", false)]
    public void Script_goes_to_the_bridge_and_refreshes_where_needed(string script, string bridge, bool refresh)
    {
        Assert.Equal(bridge, MenuScriptRules.ToBridgeScript(script));
        Assert.Equal(refresh, MenuScriptRules.RequiresViewRefresh(script));
    }
}
