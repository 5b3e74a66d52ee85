/*
 * Rules for menu-bar scripts: which target a script applies to, a grid row's class and object IDs,
 * the bridge prefix, and when the view needs refreshing. Also a comparer that orders new-object
 * menu entries by link type, then class name.
 */
using Microsoft.Extensions.Caching.Memory;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Services;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.ProfileCard.Model;
using Telerik.Blazor.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Timers;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.AspNetCore.Components.Routing;
using Markdig.Helpers;
using System.Net.NetworkInformation;

namespace PririDex.SharedComponents.Application
{
    /// <summary>
    /// Regeln, auf welches Ziel ein Skript aus der Menüleiste angewendet wird.
    /// </summary>
    internal static class MenuScriptRules
    {
        internal const string NewDocumentVersionScript = "Dokument.ixvonix [NeueVersionAusw]";

        internal static MenuScriptTarget ResolveTarget(
            bool fromContextMenu, string selectedKey, bool hasProfileCard, string cardKey)
        {
            // A selection different from the card wins. For example, selectedKey "A" with cardKey
            // "B" gives Selection, while equal keys fall through to the card or user.
            if (selectedKey is not null && selectedKey != cardKey) return MenuScriptTarget.Selection;
            // A context menu with nothing selected has no target.
            if (fromContextMenu && selectedKey is null) return MenuScriptTarget.None;
            return hasProfileCard ? MenuScriptTarget.ProfileCard : MenuScriptTarget.CurrentUser;
        }

        internal static (int ClassId, int ObjectId)? GetRowObject(SeltavanItem? row)
        {
            if (row is null) return null;
            var classId = row.GetClassId();
            var objectId = row.GetObjectId();
            // Both IDs must be above zero. A 0 or negative ID gives null.
            return classId > 0 && objectId > 0 ? (classId, objectId) : null;
        }

        /// <summary>
        /// Scripts with a .IXVONIX reference or an execcommand: prefix pass through unchanged;
        /// anything else gets the GENERIK: prefix.
        /// </summary>
        internal static string ToBridgeScript(string script) =>
            script.Contains(".IXVONIX", StringComparison.OrdinalIgnoreCase)
                || script.StartsWith("execcommand:", StringComparison.OrdinalIgnoreCase)
                    ? script : "GENERIK:" + script;

        /// <summary>
        /// Matching ignores case and surrounding whitespace, but otherwise the text must equal the
        /// constant.
        /// </summary>
        internal static bool RequiresViewRefresh(string script) =>
            string.Equals(script.Trim(), NewDocumentVersionScript, StringComparison.OrdinalIgnoreCase);
    }

    internal class NewObjectMenuComparer : System.Collections.Generic.IComparer<NewObjectMenu.AddItemClass>
    {
        public int Compare(NewObjectMenu.AddItemClass? x, NewObjectMenu.AddItemClass? y)
        {
            // Nulls sort before any item, and the same reference counts as equal.
            if (ReferenceEquals(x, y))
                return 0;

            if (y is null)
                return 1;

            if (x is null)
                return -1;

            // Entries with equal LnkType are ordered by ClassName with a case-sensitive ordinal
            // comparison.
            var comp = x.LnkType.CompareTo(y.LnkType);
            if (comp == 0)
            {
                return string.CompareOrdinal(x.ClassName, y.ClassName);
            }
            return comp;
        }
    }
}
