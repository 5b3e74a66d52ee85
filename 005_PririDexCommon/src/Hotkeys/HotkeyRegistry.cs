using System;
using System.Collections.Generic;
using System.Linq;
using PririDex.Common.Objects.Menu;

namespace PririDex.Common.Hotkeys;

/// <summary>
/// One globally bound keyboard shortcut and its resolved command.
/// <see cref="Command"/> uses the client's command format ("execview:…",
/// "execscript:…", or an internal command name); context menu entries carry
/// an "execcommand:"-prefixed command name. <see cref="Script"/> mirrors the
/// originating menu object's script.
/// </summary>
public sealed class HotkeyEntry
{
    /// <summary>
    /// Plain holder: values are stored as given, without validation.
    /// </summary>
    public HotkeyEntry(string text, string command, string script, ShortcutKey key, HotkeySource source,
        MenuObject menuObject = null)
    {
        Text = text;
        Command = command;
        Script = script;
        Key = key;
        Source = source;
        MenuObject = menuObject;
    }

    public string Text { get; }
    public string Command { get; }
    /// <summary>
    /// The menu object's raw script, without the "execscript:" prefix.
    /// </summary>
    public string Script { get; }
    public ShortcutKey Key { get; }
    public HotkeySource Source { get; }
    /// <summary>
    /// The menu object this entry was resolved from.
    /// </summary>
    public MenuObject MenuObject { get; }
}

/// <summary>
/// Registry of globally bound keyboard shortcuts, rebuilt from the menu tree.
/// Readers get a snapshot list that is replaced as a whole; the Changed event
/// fires after a rebuild (or clear).
/// </summary>
public sealed class HotkeyRegistry
{
    /// <summary>
    /// Readers take a reference to the current list; Rebuild replaces it with a new list instead of
    /// mutating it.
    /// </summary>
    public IReadOnlyList<HotkeyEntry> Entries { get; private set; } = [];
    public event Action Changed;
    /// <summary>
    /// Key bindings dropped during the last rebuild because an earlier entry
    /// already claimed the same key label.
    /// </summary>
    public IReadOnlyList<string> DroppedDuplicates { get; private set; } = [];

    private readonly object _gate = new();

    public void Rebuild(IEnumerable<MenuObject> mainMenu, IEnumerable<MenuObject> contextMenu)
    {
        // Collection order is depth-first, main menu before context menu, and that order decides
        // which binding wins a shared key label.
        var found = new List<(MenuObject Node, MenuObject Parent, ShortcutKey Key, string Command, HotkeySource Source)>();
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var dropped = new List<string>();
        Collect(mainMenu, null, HotkeySource.MainMenu, found, claimed, dropped);
        // Context menu roots only group entries: their own shortcuts are skipped, and their
        // children are collected with no parent.
        foreach (var root in contextMenu ?? [])
        {
            Collect(root.Children, null, HotkeySource.ContextMenu, found, claimed, dropped);
        }

        // A visible text shared by several entries is qualified with the
        // parent's text, so the entries can be told apart.
        var ambiguous = found.GroupBy(entry => entry.Node.Text, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For example, two entries named "Neu" under "Kunde" and "Auftrag" become "Kunde > Neu"
        // and "Auftrag > Neu"; an entry without parent text keeps its plain text.
        var entries = found
            .Select(entry => new HotkeyEntry(
                ambiguous.Contains(entry.Node.Text)
                    && entry.Parent?.Text is { Length: > 0 } parentText
                        ? $"{parentText} > {entry.Node.Text}"
                        : entry.Node.Text,
                entry.Command, entry.Node.Script, entry.Key, entry.Source, entry.Node))
            .ToList();
        // Entries and DroppedDuplicates are swapped together under the lock so they describe the
        // same rebuild.
        lock (_gate)
        {
            Entries = entries;
            DroppedDuplicates = dropped;
        }
        // Raised outside the lock, so handlers may read the registry or trigger another rebuild
        // without blocking on _gate.
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clearing an already empty registry does not raise Changed.
            if (Entries.Count == 0 && DroppedDuplicates.Count == 0)
            {
                return;
            }
            Entries = [];
            DroppedDuplicates = [];
        }
        Changed?.Invoke();
    }

    private static void Collect(
        IEnumerable<MenuObject> nodes,
        MenuObject parent, HotkeySource source,
        List<(MenuObject, MenuObject, ShortcutKey, string, HotkeySource)> found,
        HashSet<string> claimed,
        List<string> dropped)
    {
        if (nodes is null)
        {
            return;
        }
        foreach (var node in nodes)
        {
            // An invisible node is skipped together with its whole subtree, because the recursion
            // below is never reached.
            if (!node.Visible)
            {
                continue;
            }
            // Entries marked WebRelevant get no global binding. The first
            // binding per key label wins; later collisions are dropped and
            // reported.
            if (!node.WebRelevant
                && ShortcutParser.TryParse(node.ShortCut, out var key)
                && TryResolveCommand(node, source, out var command))
            {
                if (claimed.Add(key.DisplayLabel))
                {
                    found.Add((node, parent, key, command, source));
                }
                else
                {
                    dropped.Add(key.DisplayLabel + " (" + node.Text + ")");
                }
            }
            // Children are always visited, even when the node itself has no usable binding or lost
            // its label to an earlier entry.
            Collect(node.Children, node, source, found, claimed, dropped);
        }
    }

    /// <summary>
    /// Resolves a menu node to the client's command format; context menu
    /// entries prefix internal command names with "execcommand:".
    /// </summary>
    private static bool TryResolveCommand(MenuObject node, HotkeySource source, out string command)
    {
        // Precedence is View, then Script, then CommandName; a node with none of them gets no
        // binding.
        if (!string.IsNullOrEmpty(node.View))
        {
            command = "execview:" + node.View;
        }
        else if (!string.IsNullOrEmpty(node.Script))
        {
            command = "execscript:" + node.Script;
        }
        else if (!string.IsNullOrEmpty(node.CommandName))
        {
            // Main menu command names stay unprefixed, and DefaultHotkeys.Normalize makes both
            // forms compare equal.
            command = source == HotkeySource.ContextMenu
                ? "execcommand:" + node.CommandName
                : node.CommandName;
        }
        else
        {
            command = string.Empty;
        }
        return command.Length > 0;
    }
}
