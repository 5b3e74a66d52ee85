using PririDex.SharedComponents.Tree;

namespace PririDex.SharedComponents.Tests;

// Selecting an object in the tree loads the path the client reports ("class,object" segments from the
// root, separated by backslashes) only when every segment is a plain positive id pair and the path ends
// at the object asked for.
public class TreeObjectPathTests
{
    [Theory]
    [InlineData(@"1,5\12,340", 12, 340, true)]
    [InlineData(@"12,340", 12, 340, true)]
    [InlineData(@"1,5\12,341", 12, 340, false)]
    [InlineData(@"01,5\12,340", 12, 340, false)]
    [InlineData(@"1,-5\12,340", 12, 340, false)]
    [InlineData(@"1,5,7\12,340", 12, 340, false)]
    [InlineData(@"1,5\\12,340", 12, 340, false)]
    [InlineData(@"0,5\12,340", 12, 340, false)]
    public void Tree_path_is_taken_only_when_well_formed_and_ending_at_the_object(string path, int classId, int objectId, bool taken)
    {
        Assert.Equal(taken, SmTree.TryParseTreeObjectPath(path, classId, objectId, out var segments));
        if (taken)
            Assert.Equal(path.Split('\\'), segments);
    }
}
