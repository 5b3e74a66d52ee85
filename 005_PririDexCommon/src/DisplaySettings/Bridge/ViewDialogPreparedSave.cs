namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>
/// A view dialog save, checked and prepared by the server, as handed to the desktop bridge
/// (serialized as JSON). The fingerprints let the bridge refuse a save made from stale settings.
/// </summary>
public sealed class ViewDialogPreparedSave
{
    public int Version { get; set; }
    public ViewDialogPreparedKind Kind { get; set; }
    public string ViewName { get; set; } = string.Empty;
    public bool IsMobile { get; set; }
    public ViewDialogPreparedGridRuntimeContext? GridRuntimeContext { get; set; }
    public ViewDialogPreparedSharedBaseline? SharedBaseline { get; set; }
    public ViewDialogPreparedViewDocument? ViewDocument { get; set; }
    public ViewDialogPreparedGridPatch? Grid { get; set; }
    public ViewDialogPreparedTreePatch? Tree { get; set; }
    public ViewDialogPreparedShowDisplayNameChange? ShowDisplayName { get; set; }
}

/// <summary>The bridge's answer to a prepared save; a committed save carries its new baseline fingerprint.</summary>
public sealed class ViewDialogPreparedSaveResult
{
    public int Version { get; set; }
    public ViewDialogPreparedSaveOutcome Outcome { get; set; }
    public string? ErrorCode { get; set; }
    public string? PostCommitBaselineFingerprint { get; set; }
}

/// <summary>The open grid a dialog belongs to: its runtime key, view name, query and device form.</summary>
public sealed class ViewDialogPreparedGridRuntimeContext
{
    public string ViewKeyName { get; set; } = string.Empty;
    public string ViewName { get; set; } = string.Empty;
    public string ViewQuery { get; set; } = string.Empty;
    public bool IsMobile { get; set; }
}

public sealed class ViewDialogPreparedSharedBaseline
{
    public string? RetainedBaselineFingerprint { get; set; }
    public string? PreparedSnapshotFingerprint { get; set; }
    public bool DisplayNameValue { get; set; }
    public ViewDialogPreparedDisplayNameBaseline? DisplayNameBaseline { get; set; }
}

public sealed class ViewDialogPreparedDisplayNameBaseline
{
    public string? EffectivePreferenceSnapshotFingerprint { get; set; }
    public string? UserSettingsSnapshotFingerprint { get; set; }
    public string? UserParameterSnapshotFingerprint { get; set; }
}

public sealed class ViewDialogPreparedShowDisplayNameChange
{
    public bool Value { get; set; }
}

/// <summary>
/// Where the settings are written (DestinationKind/Key/ChildName), which stored source they were
/// read from, and the candidates read in order; SelectedCandidateOrder names the one chosen.
/// </summary>
public sealed class ViewDialogPreparedViewDocument
{
    public ViewDialogPreparedDestinationKind DestinationKind { get; set; }
    public string? DestinationKey { get; set; }
    public string? DestinationChildName { get; set; }
    public string? SelectedChildName { get; set; }
    public ViewDialogPreparedResolutionStage ResolutionStage { get; set; }
    public ViewDialogPreparedChildPolicy ChildPolicy { get; set; }
    public List<ViewDialogPreparedSourceCandidate> SourceCandidates { get; set; } = new();
    public string? DestinationSnapshotFingerprint { get; set; }
    public int? SelectedCandidateOrder { get; set; }
}

/// <summary>One stored settings source that was read, with the fingerprint of what it held.</summary>
public sealed class ViewDialogPreparedSourceCandidate
{
    public int OrderedReadScope { get; set; }
    public ViewDialogPreparedResolutionStage ResolutionStage { get; set; }
    public ViewDialogPreparedSourceKind SourceKind { get; set; }
    public ViewDialogPreparedSourceOwnerRole OwnerRole { get; set; }
    public string? SourceKey { get; set; }
    public int ClassId { get; set; }
    public bool IsAbsent { get; set; }
    public string? SnapshotFingerprint { get; set; }
    public int? SelectedOrdinal { get; set; }
}

public sealed class ViewDialogPreparedGridPatch
{
    public List<ViewDialogPreparedGridColumn> Columns { get; set; } = new();
    public ViewDialogPreparedViewOptions? ViewOptions { get; set; }
}

/// <summary>One grid column as stored in the view settings (the attribute values as text).</summary>
public sealed class ViewDialogPreparedGridColumn
{
    public int Index { get; set; }
    public string? ColName { get; set; }
    public string? Display { get; set; }
    public string? TextAlign { get; set; }
    public string? Width { get; set; }
    public int ClassId { get; set; }
    public string? ClassKey { get; set; }
    public string? IndicatorColor { get; set; }
    public string? FilterGroupMode { get; set; }
    public string? DateTimeFormat { get; set; }
    public string? OpenLinkList { get; set; }
    public string? SumColumn { get; set; }
    public string? GroupInterval { get; set; }
    public string? HideWhenGrouped { get; set; }
    public string? FilterUnread { get; set; }
    public string? FilterDelete { get; set; }
    public string? MultiLine { get; set; }
    public string? ComboFilter { get; set; }
    public string? ComboFilterSort { get; set; }
    public string? AggFunc { get; set; }
    public string? AutoSizeColumn { get; set; }
    public string? ProjectionId { get; set; }
    public string? Image { get; set; }
    public string? ColumnTypeToken { get; set; }
}

/// <summary>The view options a save writes; null leaves an option as stored.</summary>
public sealed class ViewDialogPreparedViewOptions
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
    public bool? AblageReihenfolge { get; set; }
    public int? ExpandLevel { get; set; }
    public int? ExpandLevelLinkList { get; set; }
}

public sealed class ViewDialogPreparedTreePatch
{
    public ViewDialogPreparedTreeSharedScope? SharedScope { get; set; }
    public List<ViewDialogPreparedTreeClassPatch> EditedClasses { get; set; } = new();
    public ViewDialogPreparedTreeLinkDelta? LinkChanges { get; set; }
}

public sealed class ViewDialogPreparedTreeSharedScope
{
    public string? SnapshotFingerprint { get; set; }
    public string? ViewOptionsSnapshotFingerprint { get; set; }
    public string? LinkSetSnapshotFingerprint { get; set; }
    public ViewDialogPreparedViewOptions? ViewOptions { get; set; }
}

/// <summary>The new display mask of one tree class.</summary>
public sealed class ViewDialogPreparedTreeClassPatch
{
    public int ClassId { get; set; }
    public string? RetainedBaselineFingerprint { get; set; }
    public string? SnapshotFingerprint { get; set; }
    public List<ViewDialogPreparedTreeMaskEntry> MaskEntries { get; set; } = new();
}

public sealed class ViewDialogPreparedTreeLinkDelta
{
    public List<int> AddedClassIds { get; set; } = new();
    public List<int> RemovedClassIds { get; set; } = new();
}

/// <summary>A field of the mask, or a literal text between fields.</summary>
public sealed class ViewDialogPreparedTreeMaskEntry
{
    public ViewDialogPreparedTreeMaskEntryKind Kind { get; set; }
    public string? Literal { get; set; }
    public ViewDialogPreparedTreeField? Field { get; set; }
}

public sealed class ViewDialogPreparedTreeField
{
    public int ClassId { get; set; }
    public string? FieldName { get; set; }
    public string? ClassKey { get; set; }
}
