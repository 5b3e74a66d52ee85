/*
 * Defines the data shapes a view dialog exchanges: the identity of a view, its option flags, grid
 * columns, tree mask drafts for loading and saving, and a capabilities record. Loading carries
 * every class draft and the effective link class ids, while saving carries only edited classes and
 * link changes as added and removed ids. ViewDialogViewIdentity can also turn itself into a
 * SaveViewSelectionRequest for a root row and an optional linked row.
 */
using PririDex.Common.Objects;
using PririDex.Common.Requests;

namespace PririDex.Common.DisplaySettings;

/// <summary>
/// ToSelectionSnapshot puts this same instance into the request it builds, so later changes to it
/// show through that request; when no linked pair is passed, Selection.Linked is left null rather
/// than an empty object.
/// </summary>
public sealed class ViewDialogViewIdentity
{
    public string ViewName { get; set; }
    public bool IsMobile { get; set; }
    public int? LinkParentClassId { get; set; }
    public int? LinkChildClassId { get; set; }
    public int? LinkObjectId { get; set; }
    public LinkViewDirection LinkDirection { get; set; }

    /// <summary>The selection of this view (root row, optionally the linked row) as it is saved.</summary>
    public SaveViewSelectionRequest ToSelectionSnapshot((int ClassId, int ObjectId) root, (int ClassId, int ObjectId)? linked = null)
        => new()
        {
            View = this,
            Selection = new ViewSelectionSnapshot
            {
                Root = new ViewSelectionObject { ClassId = root.ClassId, ObjectId = root.ObjectId },
                Linked = linked is { } l ? new ViewSelectionObject { ClassId = l.ClassId, ObjectId = l.ObjectId } : null
            }
        };
}

/// <summary>
/// Every option is nullable, so one instance can carry values for some options and none for others.
/// </summary>
public sealed class ViewDialogViewOptions
{
    public bool? ShowParentInLinkList { get; set; }
    public bool? ShowClassIcons { get; set; }
    public bool? ShowDocStatus { get; set; }
    public bool? ShowOnlyValid { get; set; }
    public bool? ShowOnlyNewestVersion { get; set; }
    public bool? SaveLastSelection { get; set; }
    public bool? NaturalSort { get; set; }
    public bool? AutoSizeGrid { get; set; }
    public bool? ShowFilter { get; set; }
    public bool? ShowGrouping { get; set; }
    public bool? ShowGridFilter { get; set; }
    public int? ExpandLevel { get; set; }
    public int? ExpandLevelLinkList { get; set; }
    public bool? AblageReihenfolge { get; set; }
}

/// <summary>
/// Value and Changed are separate flags, so a false Value can still be marked as changed.
/// </summary>
public sealed class ViewDialogShowDisplayName
{
    public bool Value { get; set; }
    public bool Changed { get; set; }
}

public sealed class ViewDialogTreeFieldIdentity
{
    public int ClassId { get; set; }
    public string FieldName { get; set; }
    public string ClassKey { get; set; }
}

public sealed class ViewDialogTreeMaskEntry
{
    public string RowId { get; set; }
    public ViewDialogTreeMaskEntryKind Kind { get; set; }
    public ViewDialogTreeFieldIdentity Field { get; set; }
    public string Literal { get; set; }
}

/// <summary>
/// MaskEntries starts as an empty list, not null, so entries can be appended to a new draft without
/// a check.
/// </summary>
public sealed class ViewDialogTreeClassDraft
{
    public int ClassId { get; set; }
    public string BaselineFingerprint { get; set; }
    public List<ViewDialogTreeMaskEntry> MaskEntries { get; set; } = new();
}

/// <summary>
/// Link changes are kept as two id lists rather than a full list, and nothing here stops an id from
/// appearing in both.
/// </summary>
public sealed class ViewDialogTreeLinkDelta
{
    public List<int> AddedClassIds { get; set; } = new();
    public List<int> RemovedClassIds { get; set; } = new();
}

public sealed class ViewDialogGridValues
{
    public ViewDialogViewOptions ViewOptions { get; set; }
    public List<Objects.GridViewColumn> Columns { get; set; } = new();
}

public sealed class ViewDialogTreeLoadValues
{
    public ViewDialogViewOptions ViewOptions { get; set; }
    public List<ViewDialogTreeClassDraft> Classes { get; set; } = new();
    public List<int> EffectiveLinkClassIds { get; set; } = new();
}

/// <summary>
/// Unlike the load shape, only edited classes are carried; LinkChanges has no default and stays
/// null until it is set.
/// </summary>
public sealed class ViewDialogTreeSaveValues
{
    public ViewDialogTreeLinkDelta LinkChanges { get; set; }
    public ViewDialogViewOptions ViewOptions { get; set; }
    public List<ViewDialogTreeClassDraft> EditedClasses { get; set; } = new();
}

public sealed class ViewDialogValues
{
    public ViewDialogGridValues Grid { get; set; }
    public ViewDialogTreeLoadValues Tree { get; set; }
    public ViewDialogShowDisplayName ShowDisplayName { get; set; }
}

/// <summary>
/// A new instance has CanSave false and UnavailableReason set to "not-probed", so it reports saving
/// as unavailable until its fields are filled in.
/// </summary>
public sealed class ViewDialogCapabilities
{
    public int? DialogSaveVersion { get; set; }
    public int? BridgeProtocolVersion { get; set; }
    public bool SchemaReady { get; set; }
    public bool AtomicDisplayName { get; set; }
    public bool ExplicitEmptyTreeLinks { get; set; }
    public bool CanSave { get; set; }
    public string UnavailableReason { get; set; } = "not-probed";
}
