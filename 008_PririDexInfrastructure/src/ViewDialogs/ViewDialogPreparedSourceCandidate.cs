using PririDex.Common.DisplaySettings.Bridge;

namespace PririDex.Infrastructure.ViewDialogs;

/// <summary>
/// One settings source a prepared view dialog may read from: which stage, kind, owner and key it
/// stands for, and what the capture found there.
/// </summary>
public sealed class ViewDialogPreparedSourceCandidate
{
    /// <summary>
    /// Position in the read order; candidates are captured and fingerprinted in this order.
    /// </summary>
    public int OrderedReadScope { get; set; }

    public ViewDialogPreparedResolutionStage ResolutionStage { get; set; }

    public ViewDialogPreparedSourceKind SourceKind { get; set; }

    public ViewDialogPreparedSourceOwnerRole OwnerRole { get; set; }

    /// <summary>
    /// The view name or class-defaults key the source is stored under.
    /// </summary>
    public string? SourceKey { get; set; }

    public int ClassId { get; set; }

    /// <summary>
    /// True when none of the captured records exists.
    /// </summary>
    public bool IsAbsent { get; set; }

    public string? SnapshotFingerprint { get; set; }

    /// <summary>
    /// For XML sources, the ordinal of the row the resolver selected; null otherwise.
    /// </summary>
    public int? SelectedOrdinal { get; set; }
}
