/*
 * Holds a link-list tab's context (class, parent class, object, link direction) and captures a
 * runtime grid view key from a GridViewObject only when that view's context matches the tab's. The
 * key can also be cleared, or carried over from an earlier set of tabs with the same context and
 * base view name. Tabs sort ordinally by title, with higher ClassId first when titles tie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririDex.Common.Requests;
using PririDex.Common.Objects.Views;

namespace PririDex.SharedComponents.LinkList;

public class LinkListTabPages
{
    public string TabTitle { get; set; } = "";
    public string BaseViewName { get; set; } = "";
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int ObjectId { get; set; }
    public int ClassId { get; set; }
    public int ParentClassId { get; set; }
    public bool IsSelected { get; set; }
    public LinkViewDirection Direction { get; set; }
    public string? RuntimeGridViewKey { get; private set; }

    internal bool TryUpdateRuntimeGridViewContext(GridViewObject view)
    {
        // The key is cleared first, so a rejected view never leaves an earlier key behind.
        RuntimeGridViewKey = null;

        if (view.ChildClass?.Id != ClassId ||
            view.ParentClass?.Id != ParentClassId ||
            view.ObjectId != ObjectId ||
            view.LinkDirection != Direction)
            return false;

        var viewKey = view.RuntimeGridViewKey;
        // A null or empty key still counts as a match; the tab then simply has no key.
        if (string.IsNullOrEmpty(viewKey))
            return true;
        // A key that is blank, longer than 512 characters or padded with spaces makes the call
        // return false, even though the context matched.
        if (string.IsNullOrWhiteSpace(viewKey) || viewKey.Length > 512 || viewKey != viewKey.Trim())
            return false;

        RuntimeGridViewKey = viewKey;
        return true;
    }

    internal void ClearRuntimeGridViewContext() => RuntimeGridViewKey = null;

    /// <summary>
    /// The first earlier tab with the same ids, direction and ordinally equal BaseViewName supplies
    /// the key; with no such tab, the key becomes null.
    /// </summary>
    internal void RestoreRuntimeGridViewContext(IEnumerable<LinkListTabPages> previousTabs) =>
        RuntimeGridViewKey = previousTabs.FirstOrDefault(IsSameRuntimeGridViewContext)?.RuntimeGridViewKey;

    private bool IsSameRuntimeGridViewContext(LinkListTabPages other) =>
        other.ClassId == ClassId &&
        other.ParentClassId == ParentClassId &&
        other.ObjectId == ObjectId &&
        other.Direction == Direction &&
        string.Equals(other.BaseViewName, BaseViewName, StringComparison.Ordinal);
}

public class LinkListTabPagesComparer : IComparer<LinkListTabPages>
{
    public int Compare(LinkListTabPages? x, LinkListTabPages? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // Null tabs sort before any non-null tab.
        if (ReferenceEquals(y, null)) return 1;
        if (ReferenceEquals(x, null)) return -1;

        // If TabTitle is the same, compare ClassId
        if (string.Compare(x.TabTitle, y.TabTitle, StringComparison.Ordinal) == 0)
            return y.ClassId.CompareTo(x.ClassId);

        // If TabTitle is different, compare TabTitle
        return string.Compare(x.TabTitle, y.TabTitle, StringComparison.Ordinal);
    }
}
