using System;
using System.Collections.Generic;
using System.Linq;
using PririDex.Common.Objects.Menu;

namespace PririDex.Common.Hotkeys;
/// <summary>
/// The standard Seltavan keyboard shortcut set: its commands, key bindings and
/// defaults. Every shortcut uses Umschalt together with "?" or one of the
/// digit keys from 1 to 6.
/// </summary>
public static class DefaultHotkeys
{
    public const string ShowHotkeys = "std.ShowHotkeys";
    public const string ConnectionTest = "std.ConnectionTest";
    public const string LegacySpeedtest = "STD.SPEEDTEST";
    public const string ShowTrashBin = "std.ShowTrashBin";
    public const string JoinMobileApp = "std.JoinMobileApp";
    public const string GotoObjectKey = "std.GotoObjectKey";
    public const string OpenViewByName = "std.OpenViewByName";
    public const string AiChat = "std.AICHAT.HOTKEY";
    public const string LegacyAiChat = "STD.AICHAT";

    /// <summary>
    /// Order matters in Resolve: a default added earlier claims its key label first, and a later
    /// default with the same label is dropped.
    /// </summary>
    public static IReadOnlyList<DefaultHotkey> All { get; } =
    [
        new DefaultHotkey("Tastenkürzel anzeigen", ShowHotkeys,
            new ShortcutKey(ctrl: false, shift: true, key: "?", code: "Slash",
                ShortcutKeyKind.Character, "Umschalt+?")),
        new DefaultHotkey("Verbindungstest", ConnectionTest,
            new ShortcutKey(ctrl: false, shift: true, key: "3", code: "Digit3",
                ShortcutKeyKind.Functional, "Umschalt+3"),
            aliases: [LegacySpeedtest]),
        new DefaultHotkey("Papierkorb anzeigen", ShowTrashBin,
            new ShortcutKey(ctrl: false, shift: true, key: "4", code: "Digit4",
                ShortcutKeyKind.Functional, "Umschalt+4")),
        new DefaultHotkey("CalmeLor App verbinden", JoinMobileApp,
            new ShortcutKey(ctrl: false, shift: true, key: "5", code: "Digit5",
                ShortcutKeyKind.Functional, "Umschalt+5")),
        new DefaultHotkey("Gehe zu Objekt", GotoObjectKey,
            new ShortcutKey(ctrl: false, shift: true, key: "1", code: "Digit1",
                ShortcutKeyKind.Functional, "Umschalt+1"),
            guarded: true),
        new DefaultHotkey("View öffnen", OpenViewByName,
            new ShortcutKey(ctrl: false, shift: true, key: "2", code: "Digit2",
                ShortcutKeyKind.Functional, "Umschalt+2"),
            guarded: true),
        new DefaultHotkey("KI-Chat öffnen", AiChat,
            new ShortcutKey(ctrl: false, shift: true, key: "6", code: "Digit6",
                ShortcutKeyKind.Functional, "Umschalt+6"),
            aliases: [LegacyAiChat])
    ];

    /// <summary>
    /// Matches a configured command string against the standard entry's
    /// current command and legacy aliases.
    /// </summary>
    public static bool Is(string command, string commandName)
    {
        // Only the entry whose CommandName equals commandName is consulted, so a command matching
        // some other standard entry yields false.
        return All.Any(hotkey => hotkey.CommandName == commandName && hotkey.Matches(command));
    }

    /// <summary>
    /// The configured entries (without guarded ones when they may not be used,
    /// and without AI chat entries) completed by the default entries whose
    /// command is not already assigned to a configured shortcut. Defaults
    /// whose key label is also taken by a configured shortcut are ignored and
    /// reported as dropped duplicates.
    /// </summary>
    public static DefaultHotkeyResolution Resolve(
        IEnumerable<HotkeyEntry> menuEntries, bool canUseGuarded,
        bool aiChatAvailable = true)
    {
        // Materialized once because the input is enumerated twice, for filtering and for the
        // per-default assignment check.
        var entries = menuEntries.ToList();
        // Configured AI chat entries are always removed; the AI chat binding can only come from
        // the default entry, and only when aiChatAvailable is true.
        var result = entries.Where(entry => (canUseGuarded || !IsGuarded(entry.Command))
            && !Is(entry.Command, AiChat)).ToList();
        // Configured entries claim their labels before any default is considered, so on a label
        // clash the configured shortcut always wins.
        var takenLabels = new HashSet<string>(result.Select(entry => entry.Key.DisplayLabel), StringComparer.Ordinal);
        var dropped = new List<string>();
        foreach (var hotkey in All)
        {
            if (hotkey.Guarded && !canUseGuarded)
            {
                continue;
            }
            if (!aiChatAvailable && hotkey.CommandName == AiChat)
            {
                continue;
            }
            // The check runs against all configured entries, including guarded ones filtered out
            // above, so a filtered guarded command also suppresses its default.
            if (hotkey.CommandName != AiChat && entries.Any(entry => hotkey.Matches(entry.Command)))
            {
                continue;
            }
            // HashSet.Add returns false for a label already taken by a configured entry or an
            // earlier default.
            if (!takenLabels.Add(hotkey.Key.DisplayLabel))
            {
                // Reported as "Umschalt+3 (Verbindungstest)", the label followed by the entry
                // text.
                dropped.Add(hotkey.Key.DisplayLabel + " (" + hotkey.Text + ")");
                continue;
            }
            result.Add(hotkey.ToEntry());
        }
        return new DefaultHotkeyResolution(result, dropped);
    }

    /// <summary>
    /// Normalizes a configured command for matching: trims it and strips a
    /// context menu "execcommand:" prefix, so both list formats compare equal.
    /// </summary>
    internal static string Normalize(string command)
    {
        // A null command becomes an empty string, so matching never throws on null.
        var value = command?.Trim() ?? string.Empty;
        // "execcommand: std.ShowHotkeys" becomes "std.ShowHotkeys"; the prefix test ignores case,
        // and the remainder is trimmed again.
        return value.StartsWith("execcommand:", StringComparison.OrdinalIgnoreCase)
            ? value["execcommand:".Length..].Trim()
            : value;
    }

    private static bool IsGuarded(string command) =>
        All.Any(hotkey => hotkey.Guarded && hotkey.Matches(command));
}
