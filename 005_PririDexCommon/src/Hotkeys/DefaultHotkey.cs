/*
 * Describes one built-in shortcut by its display text, command name, key and aliases. It matches
 * typed commands against the name or any alias, and converts the definition into a built-in hotkey
 * entry. Typed input is normalized through DefaultHotkeys before the comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PririDex.Common.Hotkeys;

/// <summary>Built-in shortcut definitions shared by every PririDex shell.</summary>
public sealed class DefaultHotkey(
    string text, string commandName, ShortcutKey key, bool guarded = false, params string[] aliases)
{
    public string Text { get; } = text;
    public string CommandName { get; } = commandName;
    public ShortcutKey Key { get; } = key;
    public bool Guarded { get; } = guarded;
    public IReadOnlyList<string> Aliases { get; } = aliases;

    public bool Matches(string command)
    {
        string normalized = DefaultHotkeys.Normalize(command);
        // Only the input is normalized; CommandName and the aliases are compared as stored,
        // ignoring case. With no aliases, only the name can match.
        return string.Equals(normalized, CommandName, StringComparison.OrdinalIgnoreCase)
            || Aliases.Any(alias => string.Equals(
                normalized, alias, StringComparison.OrdinalIgnoreCase));
    }

    internal HotkeyEntry ToEntry() => new(
        Text,
        CommandName == "std.AICHAT.HOTKEY"
            ? CommandName
            : "execcommand:" + CommandName,
        null,
        Key,
        HotkeySource.BuiltIn);
}

/// <summary>Built-in hotkey entries together with the commands they displaced.</summary>
public sealed record DefaultHotkeyResolution(
    IReadOnlyList<HotkeyEntry> Entries, IReadOnlyList<string> Displaced);
