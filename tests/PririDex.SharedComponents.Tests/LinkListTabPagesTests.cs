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
}
