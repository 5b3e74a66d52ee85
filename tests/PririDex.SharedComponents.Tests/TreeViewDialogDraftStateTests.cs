/*
 * Exercises TreeViewDialogDraftState with hand-built LoadViewDialogResponse values. A first load
 * without a class brings the view-wide values, then a load per class fills the active mask. Each
 * response is applied only with the ticket from its own BeginLoad, so late responses or responses
 * for another class are dropped. Saving builds a request from the baseline fingerprint, link
 * changes and edited masks. When an entry is invalid it returns null and a failure naming the
 * entry's kind and row id.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.SharedComponents.DisplaySettings;

namespace PririDex.SharedComponents.Tests;

// The tree view settings dialog loads the view's shared values and one class mask at a time, and
// saves only what the user changed: the edited masks and the link classes added or removed.
public class TreeViewDialogDraftStateTests
{
    /// <summary>
    /// All field entries share class key "K", and only class id and field name tell them apart.
    /// </summary>
    static ViewDialogTreeMaskEntry Field(string rowId, int classId, string name) =>
        new() { RowId = rowId, Kind = ViewDialogTreeMaskEntryKind.Field, Field = new() { ClassId = classId, FieldName = name, ClassKey = "K" } };

    static ViewDialogTreeMaskEntry Literal(string rowId, string text) =>
        new() { RowId = rowId, Kind = ViewDialogTreeMaskEntryKind.Literal, Literal = text };

    /// <summary>
    /// A null class id gives an empty class list, so only shared values load. A class id adds that
    /// class with a single NAME field as its mask, and link class 3 is already effective.
    /// </summary>
    static LoadViewDialogResponse Response(int? classId) => new()
    {
        Kind = ViewDialogKind.Tree,
        BaselineFingerprint = "b1",
        Values = new()
        {
            Tree = new()
            {
                ViewOptions = new() { ExpandLevel = 1 },
                Classes = classId is int id ? [new() { ClassId = id, BaselineFingerprint = "c", MaskEntries = [Field("r1", id, "NAME")] }] : [],
                EffectiveLinkClassIds = [3]
            },
            ShowDisplayName = new() { Value = true }
        },
        Capabilities = new() { CanSave = true }
    };

    static TreeViewDialogDraftState LoadedWithClass7()
    {
        var state = new TreeViewDialogDraftState();
        Assert.True(state.TryApplyLoad(state.BeginLoad(null), Response(null)));
        // Shared load first, then class 7, each with its own ticket from BeginLoad.
        Assert.True(state.TryApplyLoad(state.BeginLoad(7), Response(7)));
        return state;
    }

    [Fact]
    public void Save_sends_the_edited_mask_and_the_link_change()
    {
        using var state = LoadedWithClass7();
        // Class 7 is not among the effective link ids [3], so making it a member shows as one
        // addition and no removal.
        state.SetClassLinkMembership(7, true);
        // Replacing class 7's single NAME entry with three entries makes it the one edited class.
        state.CaptureActiveMask([Field("r1", 7, "NAME"), Literal("r2", " - "), Field("r3", 7, "NR")]);

        var request = state.CreateSaveRequest(new ViewDialogViewIdentity { ViewName = "V" }, out var failure);

        Assert.Null(failure);
        // The request carries the view-wide baseline "b1", not the class baseline "c".
        Assert.Equal("b1", request!.BaselineFingerprint);
        Assert.Equal([7], request.Tree.LinkChanges.AddedClassIds);
        Assert.Empty(request.Tree.LinkChanges.RemovedClassIds);
        Assert.Equal(3, Assert.Single(request.Tree.EditedClasses).MaskEntries.Count);
    }

    [Fact]
    public void Stale_or_foreign_class_load_is_ignored()
    {
        var state = new TreeViewDialogDraftState();
        Assert.True(state.TryApplyLoad(state.BeginLoad(null), Response(null)));
        long first = state.BeginLoad(7);
        // Starting class 8's load supersedes the ticket taken for class 7.
        long second = state.BeginLoad(8);

        // first is stale. second is current but was begun for class 8 while the response is for
        // class 7.
        Assert.False(state.TryApplyLoad(first, Response(7)));
        Assert.False(state.TryApplyLoad(second, Response(7)));
        // Neither response was applied, so no class is active.
        Assert.Null(state.ActiveClassId);
    }

    [Theory]
    [InlineData("other class", "Field")]
    [InlineData("twice", "Field")]
    [InlineData("brace", "Literal")]
    public void Invalid_edited_mask_blocks_the_save_and_names_the_entry(string fault, string target)
    {
        using var state = LoadedWithClass7();
        // Each bad entry sits at row "r2": a field of class 8 inside class 7's mask, NAME a second
        // time, or a literal containing braces.
        ViewDialogTreeMaskEntry bad = fault switch
        {
            "other class" => Field("r2", 8, "NR"),
            "twice" => Field("r2", 7, "NAME"),
            _ => Literal("r2", "{x}")
        };
        state.CaptureActiveMask([Field("r1", 7, "NAME"), bad]);

        Assert.Null(state.CreateSaveRequest(new ViewDialogViewIdentity { ViewName = "V" }, out var failure));
        Assert.Equal(target, failure!.Target.ToString());
        Assert.Equal("r2", failure.RowId);
    }
}
