namespace PririDex.SharedComponents.ProfileCard.Model;

/// <summary>
/// Pure helper that translates between two index spaces used by the ProfileCard UI:
/// <list type="bullet">
///   <item><b>Model index</b> — zero-based position in <c>ProfileCardModel.Pages</c>.</item>
///   <item><b>Rendered index</b> — zero-based position within the visible sequence of pages
///         (pages whose <c>IsRendered</c> is <c>true</c>). The tab strip's selected index
///         lives in this space, so a hidden page between two visible ones would otherwise
///         shift every subsequent tab off by one.</item>
/// </list>
/// The mapper is kept free of Blazor/framework references so the same logic can be unit tested
/// directly.
/// </summary>
public static class ProfileCardTabIndexMapper
{
    /// <summary>Counts how many entries of <paramref name="renderedFlags"/> are <c>true</c>.</summary>
    public static int CountRendered(IReadOnlyList<bool>? renderedFlags)
    {
        // A null list is treated as having no rendered pages.
        if (renderedFlags is null) return 0;
        var count = 0;
        for (var i = 0; i < renderedFlags.Count; i++)
        {
            if (renderedFlags[i]) count++;
        }
        return count;
    }

    /// <summary>
    /// Converts a zero-based model index to its position in the visible-tab sequence.
    /// Returns <c>null</c> when the model index is out of range or the page is hidden.
    /// </summary>
    public static int? ToRenderedIndex(IReadOnlyList<bool>? renderedFlags, int modelIndex)
    {
        // Out-of-range and hidden pages both yield null, so callers cannot select a tab that has
        // no panel.
        if (renderedFlags is null || modelIndex < 0 || modelIndex >= renderedFlags.Count)
            return null;

        if (!renderedFlags[modelIndex])
            return null;

        // With flags [true, false, true], model index 2 maps to rendered index 1, because only one
        // visible page precedes it.
        var renderedIndexBeforeTarget = 0;
        for (var i = 0; i < modelIndex; i++)
        {
            if (renderedFlags[i]) renderedIndexBeforeTarget++;
        }
        return renderedIndexBeforeTarget;
    }

    /// <summary>
    /// Converts a zero-based rendered index back to the matching model index.
    /// Returns <c>null</c> when the index is out of range.
    /// </summary>
    public static int? FromRenderedIndex(IReadOnlyList<bool>? renderedFlags, int renderedIndex)
    {
        // An index past the last visible page falls through the loop and also returns null.
        if (renderedFlags is null || renderedIndex < 0) return null;

        var seen = 0;
        for (var i = 0; i < renderedFlags.Count; i++)
        {
            if (!renderedFlags[i]) continue;
            // With flags [false, true, true], rendered index 1 maps to model index 2.
            if (seen == renderedIndex) return i;
            seen++;
        }
        return null;
    }

    /// <summary>Counts entries of <paramref name="pages"/> whose <see cref="ProfileCardPageModel.IsRendered"/> is <c>true</c>.</summary>
    public static int CountRendered(IReadOnlyList<ProfileCardPageModel>? pages)
        => CountRendered(ToRenderedFlags(pages));

    /// <summary>Same as the flag-based overload, but accepts the actual page list directly.</summary>
    public static int? ToRenderedIndex(IReadOnlyList<ProfileCardPageModel>? pages, int modelIndex)
        => ToRenderedIndex(ToRenderedFlags(pages), modelIndex);

    /// <summary>Resolves the rendered index of a concrete page instance.</summary>
    public static int? ToRenderedIndex(IReadOnlyList<ProfileCardPageModel>? pages, ProfileCardPageModel? page)
    {
        if (pages is null || page is null) return null;

        for (var i = 0; i < pages.Count; i++)
        {
            // Matches by reference, so an equal but distinct page instance is not found.
            if (ReferenceEquals(pages[i], page))
            {
                // Rebuilds the flag array for this lookup, so each call is O(n) over the pages.
                return ToRenderedIndex(pages, i);
            }
        }

        return null;
    }

    /// <summary>Same as the flag-based overload, but accepts the actual page list directly.</summary>
    public static ProfileCardPageModel? FromRenderedIndex(IReadOnlyList<ProfileCardPageModel>? pages, int renderedIndex)
    {
        if (pages is null) return null;
        var modelIndex = FromRenderedIndex(ToRenderedFlags(pages), renderedIndex);
        // modelIndex comes from flags built from this same pages list, so it is within range.
        return modelIndex.HasValue ? pages[modelIndex.Value] : null;
    }

    /// <summary>
    /// Resolves a <c>SwitchProfileCardTab</c> 1-based page number to the matching
    /// rendered-index (the value the tab strip binds to). Returns <c>null</c> when the page
    /// number is invalid (&lt;= 0) or the target page is hidden or out of range — hidden
    /// pages cannot be navigated to.
    /// </summary>
    public static int? MapSwitchTabTarget(IReadOnlyList<ProfileCardPageModel>? pages, int oneBasedPageNumber)
        => MapSwitchTabTarget(ToRenderedFlags(pages), oneBasedPageNumber);

    /// <summary>Flag-based variant for callers that already hold a precomputed mask.</summary>
    public static int? MapSwitchTabTarget(IReadOnlyList<bool>? renderedFlags, int oneBasedPageNumber)
    {
        if (oneBasedPageNumber < 1) return null;
        // Page number 1 is model index 0; a hidden target returns null instead of jumping to a
        // neighbouring tab.
        return ToRenderedIndex(renderedFlags, oneBasedPageNumber - 1);
    }

    private static IReadOnlyList<bool> ToRenderedFlags(IReadOnlyList<ProfileCardPageModel>? pages)
    {
        // A null list gives an empty mask, so every lookup on it returns null.
        if (pages is null) return Array.Empty<bool>();

        var flags = new bool[pages.Count];
        for (var i = 0; i < pages.Count; i++)
        {
            // IsRendered is read once here; a later change to a page's visibility is not reflected
            // in this mask.
            flags[i] = pages[i].IsRendered;
        }

        return flags;
    }
}
