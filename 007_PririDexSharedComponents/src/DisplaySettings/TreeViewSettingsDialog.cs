/*
 * Supports the tree view settings dialog with helpers that map logical tabs to rendered tab
 * positions, build field identities and row IDs, and hold an immutable draft of selected and
 * available tree fields. Every draft change, whether toggling, committing or cancelling pending
 * fields or moving a row, returns a new draft built through Create. Create snapshots the inputs
 * and re-checks that column IDs are non-blank and unique across both lists, and that pending IDs
 * are distinct and available. Pending IDs are kept in the order of the available list, so a commit
 * appends them to the selected rows in that order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace PririDex.SharedComponents.DisplaySettings
{
    public sealed record TreeViewSettingsChangedEventArgs(Guid SaveId, bool ExpandLevelChanged);

    internal static class TreeViewSettingsPortraitLayout
    {
        internal static int GetRenderIndex(TreeViewSettingsLogicalTab logicalTab, bool compactLayout)
        {
            // In the compact layout the index is the enum's numeric value; GetLogicalTab maps 0, 1
            // and 2 back to Fields, Properties and View.
            if (compactLayout)
            {
                return (int)logicalTab;
            }

            // Otherwise only two positions exist: View at 1 and every other tab at 0.
            // GetLogicalTab reads 0 back as Properties, so Fields does not round-trip in this
            // layout.
            return logicalTab == TreeViewSettingsLogicalTab.View ? 1 : 0;
        }

        internal static TreeViewSettingsLogicalTab GetLogicalTab(int renderIndex, bool compactLayout)
        {
            if (compactLayout)
            {
                // Indexes outside 0 to 2 fall back to Properties.
                return renderIndex switch
                {
                    0 => TreeViewSettingsLogicalTab.Fields,
                    1 => TreeViewSettingsLogicalTab.Properties,
                    2 => TreeViewSettingsLogicalTab.View,
                    _ => TreeViewSettingsLogicalTab.Properties,
                };
            }

            return renderIndex switch
            {
                1 => TreeViewSettingsLogicalTab.View,
                _ => TreeViewSettingsLogicalTab.Properties,
            };
        }
    }

    internal static class TreeViewSettingsFieldProjection
    {
        internal static ViewDialogTreeFieldIdentity CreateIdentity(
            int activeClassId,
            string activeClassKey,
            string fieldName)
        {
            // The class ID must be positive and the key and field name non-blank; otherwise
            // ArgumentException is thrown.
            if (activeClassId <= 0 || string.IsNullOrWhiteSpace(activeClassKey) || string.IsNullOrWhiteSpace(fieldName))
            {
                throw new ArgumentException("An active class and field name are required.");
            }

            return new ViewDialogTreeFieldIdentity
            {
                ClassId = activeClassId,
                ClassKey = activeClassKey,
                FieldName = fieldName,
            };
        }

        internal static string CreateRowId(int activeClassId, string fieldName)
        {
            if (activeClassId <= 0 || string.IsNullOrWhiteSpace(fieldName))
            {
                throw new ArgumentException("An active class and field name are required.");
            }

            // E.g. class 7 and field Name give "available:7:Name".
            return $"available:{activeClassId}:{fieldName}";
        }
    }

    /// <summary>
    /// Immutable state of the portrait field editor: SelectedRows in display order, AvailableFields
    /// not yet chosen, and PendingFieldIds marked in the available list but not yet committed.
    /// Operations that change nothing return the same instance.
    /// </summary>
    internal sealed class TreeViewSettingsPortraitDraft
    {
        private TreeViewSettingsPortraitDraft(
            IReadOnlyList<GridColumnModel> selectedRows,
            IReadOnlyList<GridColumnModel> availableFields,
            IReadOnlyList<string> pendingFieldIds)
        {
            SelectedRows = selectedRows;
            AvailableFields = availableFields;
            PendingFieldIds = pendingFieldIds;
        }

        internal IReadOnlyList<GridColumnModel> SelectedRows { get; }

        internal IReadOnlyList<GridColumnModel> AvailableFields { get; }

        internal IReadOnlyList<string> PendingFieldIds { get; }

        internal static TreeViewSettingsPortraitDraft Create(
            IEnumerable<GridColumnModel> selectedRows,
            IEnumerable<GridColumnModel> availableFields,
            IEnumerable<string>? pendingFieldIds = null)
        {
            ArgumentNullException.ThrowIfNull(selectedRows);
            ArgumentNullException.ThrowIfNull(availableFields);

            // Copies the inputs so later changes to the caller's collections cannot alter the
            // draft, and so each sequence is enumerated once.
            List<GridColumnModel> selectedSnapshot = selectedRows.ToList();
            List<GridColumnModel> availableSnapshot = availableFields.ToList();
            ValidateRows(selectedSnapshot, availableSnapshot);

            // A null pending list means none; it is validated, then reordered to follow
            // AvailableFields.
            List<string> pending = pendingFieldIds?.ToList() ?? [];
            ValidatePending(availableSnapshot, pending);

            return new TreeViewSettingsPortraitDraft(
                new ReadOnlyCollection<GridColumnModel>(selectedSnapshot),
                new ReadOnlyCollection<GridColumnModel>(availableSnapshot),
                new ReadOnlyCollection<string>(OrderPending(availableSnapshot, pending)));
        }

        /// <summary>
        /// A row that is not found gives -1 and so false, the same as for the first row.
        /// </summary>
        internal bool CanMoveUp(string rowId) => FindSelectedIndex(rowId) > 0;

        internal bool CanMoveDown(string rowId)
        {
            int index = FindSelectedIndex(rowId);
            return index >= 0 && index < SelectedRows.Count - 1;
        }

        internal TreeViewSettingsPortraitDraft TogglePending(string fieldId)
        {
            EnsureAvailable(fieldId);
            HashSet<string> pending = new(PendingFieldIds, StringComparer.Ordinal);
            // Add fails when the ID is already pending, which turns this into a toggle.
            if (!pending.Add(fieldId))
            {
                pending.Remove(fieldId);
            }

            return Create(SelectedRows, AvailableFields, pending);
        }

        internal TreeViewSettingsPortraitDraft CommitPending()
        {
            if (PendingFieldIds.Count == 0)
            {
                return this;
            }

            HashSet<string> pending = new(PendingFieldIds, StringComparer.Ordinal);
            List<GridColumnModel> nextSelected = SelectedRows.ToList();
            // Pending fields are appended in the available list's order, not the order they were
            // toggled; the remaining available fields keep their order, and the new draft has no
            // pending IDs.
            nextSelected.AddRange(AvailableFields.Where(field => pending.Contains(field.ColumnId)));
            return Create(nextSelected,
                AvailableFields.Where(field => !pending.Contains(field.ColumnId)));
        }

        internal TreeViewSettingsPortraitDraft CancelPending()
            => PendingFieldIds.Count == 0 ? this : Create(SelectedRows, AvailableFields);

        internal TreeViewSettingsPortraitDraft Move(string rowId, int offset)
        {
            // Only single steps are allowed, -1 for up and 1 for down; a row at the edge, e.g.
            // index 0 with offset -1, returns the draft unchanged instead of throwing.
            if (offset != -1 && offset != 1)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            int currentIndex = FindSelectedIndex(rowId);
            if (currentIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(rowId));
            }

            int targetIndex = currentIndex + offset;
            if (targetIndex < 0 || targetIndex >= SelectedRows.Count)
            {
                return this;
            }

            List<GridColumnModel> reordered = SelectedRows.ToList();
            (reordered[currentIndex], reordered[targetIndex]) = (reordered[targetIndex], reordered[currentIndex]);
            return Create(reordered, AvailableFields, PendingFieldIds);
        }

        internal static IReadOnlyList<string> RetainPendingAvailable(
            IEnumerable<GridColumnModel> availableFields,
            IEnumerable<string> pendingFieldIds)
        {
            ArgumentNullException.ThrowIfNull(availableFields);
            ArgumentNullException.ThrowIfNull(pendingFieldIds);
            // Drops pending IDs no longer among the available fields without throwing as Create
            // would; duplicates collapse and the order follows the available fields.
            return new ReadOnlyCollection<string>(OrderPending(availableFields.ToList(), pendingFieldIds));
        }

        internal static string? GetNearestRowIdAfterRemoval(IReadOnlyList<GridColumnModel> remainingRows, int removedIndex)
        {
            ArgumentNullException.ThrowIfNull(remainingRows);
            if (removedIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(removedIndex));
            }
            // removedIndex may equal Count, which is the case where the last row was removed.
            if (removedIndex > remainingRows.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(removedIndex));
            }

            // Picks the row that moved into the removed slot, else the one before it, else null.
            // E.g. removing C from A,B,C leaves A,B, and index 2 yields B; an empty list yields
            // null.
            return remainingRows.ElementAtOrDefault(removedIndex)?.ColumnId
                ?? remainingRows.ElementAtOrDefault(removedIndex - 1)?.ColumnId;
        }

        private int FindSelectedIndex(string rowId)
        {
            for (int index = 0; index < SelectedRows.Count; index++)
            {
                // Ordinal comparison, matching the ordinal hash sets used for validation.
                if (string.Equals(SelectedRows[index].ColumnId, rowId, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }

        private void EnsureAvailable(string fieldId)
        {
            if (string.IsNullOrWhiteSpace(fieldId) || !AvailableFields.Any(field => string.Equals(field.ColumnId, fieldId, StringComparison.Ordinal)))
            {
                throw new ArgumentOutOfRangeException(nameof(fieldId));
            }
        }

        private static void ValidateRows(
            IEnumerable<GridColumnModel> selectedRows,
            IEnumerable<GridColumnModel> availableFields)
        {
            HashSet<string> projectionIds = new(StringComparer.Ordinal);
            foreach (GridColumnModel column in selectedRows.Concat(availableFields))
            {
                // One set spans both lists, so an ID present in both selected and available is
                // also rejected as a duplicate.
                if (string.IsNullOrWhiteSpace(column.ColumnId) || !projectionIds.Add(column.ColumnId))
                {
                    throw new ArgumentException("Tree mask projection IDs must be present and unique.");
                }
            }
        }

        private static void ValidatePending(IEnumerable<GridColumnModel> availableFields, IEnumerable<string> pendingFieldIds)
        {
            HashSet<string> availableIds = availableFields.Select(field => field.ColumnId).ToHashSet(StringComparer.Ordinal);
            HashSet<string> seenPendingIds = new(StringComparer.Ordinal);

            foreach (string fieldId in pendingFieldIds)
            {
                if (string.IsNullOrWhiteSpace(fieldId) || !availableIds.Contains(fieldId) || !seenPendingIds.Add(fieldId))
                {
                    throw new ArgumentException("Pending Treeview field IDs must be distinct and available.", nameof(pendingFieldIds));
                }
            }
        }

        private static List<string> OrderPending(
            IEnumerable<GridColumnModel> availableFields,
            IEnumerable<string> pendingFieldIds)
        {
            HashSet<string> pending = new(pendingFieldIds, StringComparer.Ordinal);
            // The order comes from availableFields; IDs absent there are dropped, and duplicates
            // collapse through the set.
            return availableFields.Select(field => field.ColumnId).Where(pending.Contains).ToList();
        }
    }
}
