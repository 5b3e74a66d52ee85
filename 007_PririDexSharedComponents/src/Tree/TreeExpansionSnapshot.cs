namespace PririDex.SharedComponents.Tree
{
    /// <summary>
    /// Remembers which nodes of a <see cref="SmTree"/> the user had expanded, as paths built from the
    /// items' keys joined by <see cref="PathSeparator"/>.
    ///
    /// The expanded ancestors of the selected item are always kept; the remaining budget up to
    /// <see cref="MaxExpandedPaths"/> is filled with other expanded paths whose parent is kept, shallowest first.
    ///
    /// The snapshot also carries the request the state belongs to.
    /// </summary>
    internal sealed record TreeExpansionSnapshot(IReadOnlyList<string> ExpandedPaths,
                                                 string SelectedPath,
                                                 object Request)
    {
        /// <summary>
        /// The budget counts only non-ancestor paths. A selection nested deeper than 200 expanded
        /// levels keeps every ancestor, so the result can exceed this number.
        /// </summary>
        internal const int MaxExpandedPaths = 200;
        internal const char PathSeparator = '\\';

        /// <summary>
        /// Captures the expansion state of the given rows, keyed by the path of item keys.
        /// </summary>
        internal static TreeExpansionSnapshot Capture(IReadOnlyList<SmTree.TreeItem> roots,
                                                      IEnumerable<object> expandedItems,
                                                      SmTree.TreeItem selected,
                                                      object request)
        {
            // Items are matched by instance, so a rebuilt item with an equal key is not counted as
            // expanded.
            HashSet<object> expanded = new(expandedItems, ReferenceEqualityComparer.Instance);
            List<(string Path, int Depth)> visible = [];
            string selectedPath = null;

            // This must run before isSelectionAncestor is used, because it sets selectedPath.
            buildPaths(roots, string.Empty, 0, true);

            // OrderBy is stable, so paths are ordered shallowest first and siblings keep tree
            // order. Because of this, a parent is always decided before its children.
            List<string> allExpanded = visible.OrderBy(entry => entry.Depth)
                                               .Select(entry => entry.Path)
                                               .ToList();
            HashSet<string> expandedAncestors = new(allExpanded.Where(isSelectionAncestor), StringComparer.Ordinal);

            // every expanded ancestor of the selection is kept first; the remainder of the budget is filled
            // downwards, so the strand to the selection stays complete.
            int remainingBudget = Math.Max(0, MaxExpandedPaths - expandedAncestors.Count);

            // For example, 3 expanded ancestors leave room for 197 further paths.
            foreach (string path in allExpanded)
            {
                if (remainingBudget <= 0)
                    break;

                if (expandedAncestors.Contains(path) || !hasKeptParent(path, expandedAncestors))
                    continue;

                expandedAncestors.Add(path);
                remainingBudget--;
            }

            // This re-filters through allExpanded to restore depth order, which the HashSet does
            // not keep.
            List<string> kept = allExpanded.Where(expandedAncestors.Contains).ToList();

            return new(kept, selectedPath, request);

            void buildPaths(IReadOnlyList<SmTree.TreeItem> nodes, string parentPath, int depth, bool parentVisible)
            {
                foreach (SmTree.TreeItem item in nodes)
                {
                    string path = parentPath.Length == 0 ? item.Key : parentPath + PathSeparator + item.Key;
                    if (ReferenceEquals(item, selected))
                        selectedPath = path;

                    // A node counts only when it and all its ancestors are expanded. Expanded
                    // nodes under a collapsed parent are dropped.
                    bool isVisible = parentVisible && expanded.Contains(item);

                    if (isVisible)
                        visible.Add((path, depth));

                    // The recursion continues under collapsed nodes so that selectedPath is found
                    // anywhere in the tree.
                    buildPaths(item.Children, path, depth + 1, isVisible);
                }
            }

            bool isSelectionAncestor(string path)
            {
                // Appending the separator keeps "A\B" from matching "A\B1".
                return selectedPath != null && (selectedPath == path || selectedPath.StartsWith(path + PathSeparator, StringComparison.Ordinal));
            }

            static bool hasKeptParent(string path, HashSet<string> kept)
            {
                int separatorIndex = path.LastIndexOf(PathSeparator);

                // Root paths contain no separator and always pass.
                return separatorIndex < 0 || kept.Contains(path[..separatorIndex]);
            }
        }
    }
}
