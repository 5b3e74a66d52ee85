using System.Linq;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Recycled and non-recycled views of one parent are tracked as separate scopes.
/// </summary>
internal sealed record LinkMetadataParentScope(int ParentId, bool ShowRecycled);
internal sealed record LinkMetadataPairScope(int ParentId, int ChildId, bool ShowRecycled);

/// <summary>
/// Identifies the database and model generation that persisted metadata belongs to.
/// </summary>
internal sealed record LinkMetadataGenerationTag(
    int FormatRevision,
    long Epoch,
    string ApplicationIdentity,
    string HelperIdentity,
    string DatabaseTarget,
    string DatabaseGuid,
    string DatabaseVersion,
    long DatabaseLastUpdateTicks,
    string ModelToken,
    string ModelContentSha256);

/// <summary>
/// Revision and owner identity of the shared metadata, optionally marked as a tombstone.
/// </summary>
internal sealed record LinkMetadataModelTag(
    int FormatRevision,
    long Revision,
    string OwnerToken,
    LinkMetadataGenerationTag Generation,
    bool Tombstone);

/// <summary>
/// Persisted shared snapshot, tied to the database generation it was built for.
/// </summary>
internal sealed record LinkMetadataEnvelope(
    int FormatRevision,
    long Revision,
    string OwnerToken,
    LinkMetadataGenerationTag Generation,
    bool Tombstone,
    LinkMetadataEntry[] Entries,
    bool[] LoadedGlobalModes,
    LinkMetadataParentScope[] LoadedParents,
    LinkMetadataPairScope[] QueriedPairs)
{
    /// <summary>
    /// Revision written into new envelopes, model tags and generation tags.
    /// </summary>
    internal const int CurrentFormatRevision = 1;

    /// <summary>
    /// Copy clones the four arrays so edits to the copy's lists don't reach this envelope.
    /// Generation and the entries themselves stay shared, and records compare arrays by reference,
    /// so two copies are never equal.
    /// </summary>
    internal LinkMetadataEnvelope Copy()
        => new(FormatRevision, Revision, OwnerToken, Generation, Tombstone, Entries.ToArray(),
            LoadedGlobalModes.ToArray(), LoadedParents.ToArray(),
            QueriedPairs.ToArray());
}
