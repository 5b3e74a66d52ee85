using Bunit;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.SharedComponents.LinkList;

namespace PririDex.SharedComponents.Tests;

// A user-edited link view query is kept only for the link tab (classes, owner object, direction) it
// was made for, and only with a usable key.
public class LinkListTabPagesTests
{
    [Theory]
    [InlineData(7, LinkViewDirection.Child, "grid-1", true, "grid-1")]
    [InlineData(8, LinkViewDirection.Child, "grid-1", false, null)]  // another owner object
    [InlineData(7, LinkViewDirection.Parent, "grid-1", false, null)] // another direction
    [InlineData(7, LinkViewDirection.Child, " grid-1", false, null)] // key with surrounding blanks
    [InlineData(7, LinkViewDirection.Child, "", true, null)]         // nothing to remember
    public void Runtime_view_key_is_kept_only_for_its_own_tab(int objectId, LinkViewDirection direction, string key, bool applied, string? kept)
    {
        var tab = new LinkListTabPages { ClassId = 2, ParentClassId = 1, ObjectId = 7, Direction = LinkViewDirection.Child };
        var view = new GridViewObject
        {
            ChildClass = new Class { Id = 2 }, ParentClass = new Class { Id = 1 },
            ObjectId = objectId, LinkDirection = direction, RuntimeGridViewKey = key
        };

        Assert.Equal(applied, tab.TryUpdateRuntimeGridViewContext(view));
        Assert.Equal(kept, tab.RuntimeGridViewKey);
    }

    // The link list lets go of its picker when it goes; a picker that was closed stays closed.
    [Fact]
    public async Task Closed_link_picker_stays_closed_when_its_owner_lets_go()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ProfileCardPageTests.AddServices(ctx, ProfileCardPageTests.SignedInState(), ProfileCardFormulaTests.Fake<ISeltavanClientClient>(_ => null));
        var cut = ctx.Render<SmLinkListTabPageSelection>();

        cut.Instance.Unregister();
        cut.Render();

        Assert.False(cut.Instance.IsVisible());
        Assert.DoesNotContain("Links werden geladen", cut.Markup);
    }
}
