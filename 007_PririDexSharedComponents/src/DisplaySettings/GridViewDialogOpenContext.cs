/*
 * Immutable snapshot of what a host passes when opening a grid selection dialog: a view identity,
 * a query string, a recycled flag and an optional runtime key. The identity is copied on the way
 * in and again on every read, so neither the caller's object nor any copy handed out can change
 * the stored one.
 */
using PririDex.Common.DisplaySettings;
using System;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Explicit host-provided context for a generic grid selection dialog.
/// </summary>
public sealed class GridViewDialogOpenContext
{
    private readonly ViewDialogViewIdentity _identity;

    public GridViewDialogOpenContext(
        ViewDialogViewIdentity identity,
        string viewQuery,
        bool showRecycled,
        string? runtimeGridViewKey = null)
    {
        // Rejects a null identity, or one whose view name is null, empty or whitespace, before
        // anything is stored.
        ArgumentNullException.ThrowIfNull(identity, nameof(identity));
        if (string.IsNullOrWhiteSpace(identity.ViewName))
        {
            throw new ArgumentException("The base view name is required.", nameof(identity));
        }

        _identity = CloneIdentity(identity);
        // A null query is normalized to an empty string, while the runtime key stays nullable as
        // given.
        ViewQuery = viewQuery ?? string.Empty;
        ShowRecycled = showRecycled;
        RuntimeGridViewKey = runtimeGridViewKey;
    }

    public ViewDialogViewIdentity Identity => CloneIdentity(_identity);

    public string ViewQuery { get; }

    public bool ShowRecycled { get; }

    public string? RuntimeGridViewKey { get; }

    public ViewDialogViewIdentity CreateIdentityCopy()
    {
        return CloneIdentity(_identity);
    }

    private static ViewDialogViewIdentity CloneIdentity(ViewDialogViewIdentity source)
    {
        return new ViewDialogViewIdentity
        {
            ViewName = source.ViewName,
            IsMobile = source.IsMobile,
            LinkParentClassId = source.LinkParentClassId,
            LinkChildClassId = source.LinkChildClassId,
            LinkObjectId = source.LinkObjectId,
            LinkDirection = source.LinkDirection
        };
    }
}
