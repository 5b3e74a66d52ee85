using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Applies Seltavan class-lock rules to the grid context menu.
    /// </summary>
    /// <remarks>
    /// Object-menu commands are disabled — never hidden — while any selected
    /// class is copy locked. Convert and Copy are blocked for copy-locked
    /// classes; Copy additionally requires the add-object right. Add-by-menu
    /// is only disabled when none of the New Menu candidate classes is enabled.
    /// </remarks>
    internal static class ContextMenuLockRules
    {
        internal const string AddObjectCommand = "std.AddObject";
        internal const string AddObjectAsCopyCommand = "std.AddObjectAsCopy";
        internal const string ConvertObjectCommand = "std.ConvertObject";

        /// <summary>
        /// Determines whether a single menu command is disabled for the selection.
        /// </summary>
        /// <param name="commandName">The command of the evaluated menu item.</param>
        /// <param name="selectedClassIds">Classes of the current grid selection.</param>
        /// <param name="newMenuCandidateClassIds">
        /// Concrete target classes exposed by any New Menu relation for the
        /// first selected class.
        /// </param>
        /// <param name="classManager">The loaded, authenticated class tree.</param>
        /// <returns><c>true</c> when the command must be disabled.</returns>
        internal static bool IsDisabled(
            string commandName,
            IReadOnlyCollection<int> selectedClassIds,
            IReadOnlyCollection<int> newMenuCandidateClassIds,
            ClassManager classManager)
        {
            // With an empty selection no command is disabled, whatever its lock state.
            if (selectedClassIds.Count == 0)
            {
                return false;
            }

            if (IsCommand(commandName, AddObjectAsCopyCommand))
            {
                // Copy is disabled if any selected class is copy locked or lacks the AddObject
                // right.
                return selectedClassIds.Any(id =>
                    classManager.IsCopyLocked(id) ||
                    !classManager.HasRight(id, Common.Enum.RightType.AddObject));
            }

            if (IsCommand(commandName, ConvertObjectCommand))
            {
                return selectedClassIds.Any(classManager.IsCopyLocked);
            }

            if (IsCommand(commandName, AddObjectCommand))
            {
                // Add is disabled only when no candidate class is enabled. A null candidate list
                // is treated as empty, which disables Add.
                return !classManager.HasEnabledNewMenuClass(
                    newMenuCandidateClassIds ?? Array.Empty<int>());
            }

            return false;
        }

        /// <summary>
        /// Recomputes the <c>Disabled</c> flag of every item in the menu tree.
        /// </summary>
        /// <param name="rootItems">The root menu item collection.</param>
        /// <param name="selectedClassIds">Classes of the current grid selection, order preserved.</param>
        /// <param name="newObjectWithoutLinks">
        /// The New Menu setting passed to the candidate class discovery.
        /// </param>
        /// <param name="classManager">The loaded, authenticated class tree.</param>
        /// <param name="isCurrent">
        /// A function that returns <c>false</c> once the setup has been superseded
        /// by a newer request (selection changed while the candidate discovery was in flight).
        /// </param>
        /// <returns>
        /// <c>true</c> when the setup is still current and at least one flag changed;
        /// <c>false</c> when nothing needs to be re-rendered.
        /// </returns>
        internal static async Task<bool> ApplyAsync(
            IEnumerable<SmGrid.ContextMenuItem> rootItems,
            IReadOnlyList<int> selectedClassIds,
            bool newObjectWithoutLinks,
            ClassManager classManager,
            Func<bool> isCurrent)
        {
            if (rootItems == null || classManager == null)
            {
                return false;
            }

            var entries = new List<SmGrid.ContextMenuItem>();
            // Nested items are collected so that submenu commands get the same rules as top-level
            // ones.
            Flatten(rootItems, entries);

            IReadOnlyCollection<int> newMenuCandidateClassIds = Array.Empty<int>();
            // Candidate discovery is comparatively costly, so it runs only when there is a
            // selection and an Add command exists somewhere in the tree. It uses the first
            // selected class only.
            if (selectedClassIds.Count > 0 && entries.Any(entry =>
                    IsCommand(entry.MenuObject?.CommandName, AddObjectCommand)))
            {
                List<NewObjectMenu.AddItemClass> candidates = await PririDex.SharedComponents.Application
                    .NewObjectMenu.DiscoverCandidatesAsync(
                        classManager,
                        selectedClassIds[0],
                        newObjectWithoutLinks);
                newMenuCandidateClassIds = candidates?
                    .Select(candidate => candidate.ClassId)
                    .ToList() ?? new List<int>();
            }

            // The selection may have changed while discovery was being awaited. A superseded call
            // must not overwrite the flags set by the newer one.
            if (!isCurrent())
            {
                return false;
            }

            var changed = false;
            foreach (SmGrid.ContextMenuItem entry in entries)
            {
                var disabled = IsDisabled(
                    entry.MenuObject?.CommandName,
                    selectedClassIds,
                    newMenuCandidateClassIds,
                    classManager);
                // Unchanged flags are skipped so the caller re-renders only when something
                // actually flipped.
                if (entry.Disabled == disabled)
                {
                    continue;
                }

                entry.Disabled = disabled;
                changed = true;
            }

            return changed;
        }

        private static void Flatten(
            IEnumerable<SmGrid.ContextMenuItem> items,
            List<SmGrid.ContextMenuItem> result)
        {
            foreach (SmGrid.ContextMenuItem item in items)
            {
                result.Add(item);
                if (item.Items != null)
                {
                    Flatten(item.Items, result);
                }
            }
        }

        private static bool IsCommand(string commandName, string expected)
        {
            // Command names match without regard to case. A null name matches nothing here, so the
            // item stays enabled.
            return string.Equals(commandName, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
