using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace PririDex.Common.Hotkeys;
/// <summary>How a shortcut's key code is specified.</summary>
public enum ShortcutKeyKind
{
    /// <summary>A character key, like "Strg+U" (code "KeyU").</summary>
    Character,
    /// <summary>A functional key, like "F2", "Entf" (Delete) or a digit.</summary>
    Functional,

    // Names other callers use.
    Key = Character,
    Code = Functional,
}

/// <summary>
/// A keyboard shortcut in the HTML.KeyboardEvent vocabulary: the browser client
/// matches keydown events against <see cref="Ctrl"/>, <see cref="Shift"/>,
/// <see cref="Key"/> and <see cref="Code"/>; <see cref="DisplayLabel"/> is the
/// display form, e.g. "Strg+U" or "F2".
/// </summary>
public sealed class ShortcutKey
{
    /// <summary>
    /// Plain holder: values are stored as given; ShortcutParser is what produces consistent
    /// combinations.
    /// </summary>
    public ShortcutKey(bool ctrl, bool shift, string key, string code,
        ShortcutKeyKind kind, string displayLabel)
    {
        Ctrl = ctrl;
        Shift = shift;
        Key = key;
        Code = code;
        Kind = kind;
        DisplayLabel = displayLabel;
    }

    public bool Ctrl { get; }
    public bool Shift { get; }
    public string Key { get; }
    public string Code { get; }
    public ShortcutKeyKind Kind { get; }
    /// <summary>
    /// Display form, e.g. "Strg+U" or "F2": the modifiers in fixed order
    /// Strg, Umschalt (German UI labels), then the key name.
    /// </summary>
    public string DisplayLabel { get; }

    /// <summary>
    /// Returns the German label, e.g. "Strg+Umschalt+F2".
    /// </summary>
    public override string ToString() => DisplayLabel;
}

/// <summary>
/// Parses CalmeLor menu shortcut text into client key descriptions and builds
/// the display labels shown next to menu entries.
/// </summary>
/// <remarks>
/// A shortcut string consists of optional modifier prefixes ("Ctrl" for Strg,
/// then "Shift" for Umschalt) followed by the key name: a function key
/// "F1"-"F12", "Del" (Entf), "Ins" (Einfg), or, with "Ctrl" only, an
/// uppercase letter "A"-"Z" or a digit "0"-"9". "Alt" shortcuts are not
/// supported. The text "None" (case-sensitive) marks a menu item without a
/// shortcut.
/// </remarks>
public static class ShortcutParser
{
    private const string CtrlDisplay = "Strg";
    private const string ShiftDisplay = "Umschalt";

    public static bool TryParse(string shortCut, [NotNullWhen(true)] out ShortcutKey key)
    {
        key = null;
        if (string.IsNullOrWhiteSpace(shortCut))
        {
            return false;
        }
        var name = shortCut.Trim();
        // The comparison is ordinal, so "none" falls through and fails later as an unknown key.
        if (name == "None")
        {
            return false;
        }

        // Modifiers are recognized only in the order Ctrl then Shift; "ShiftCtrlU" leaves "CtrlU"
        // as the key name and fails.
        var ctrl = TryStripPrefix(ref name, "Ctrl");
        var shift = TryStripPrefix(ref name, "Shift");
        // Checked after stripping Ctrl and Shift, so "CtrlAltX" is rejected as well.
        if (name.StartsWith("Alt", StringComparison.Ordinal))
        {
            return false;
        }

        // Function keys are accepted with or without modifiers, e.g. "F5" or "ShiftF5".
        if (TryParseFunctionKey(name, out var functionKeyName))
        {
            key = Functional(ctrl, shift, functionKeyName, functionKeyName, functionKeyName);
            return true;
        }
        if (name.Length == 1)
        {
            var letter = name[0];
            // Letters and digits require Ctrl; a bare "U" or "ShiftU" is rejected.
            if (letter is >= 'A' and <= 'Z' && ctrl)
            {
                // KeyboardEvent.key reports the shifted case, so "CtrlU" gives key "u" and
                // "CtrlShiftU" gives key "U", both with code "KeyU".
                var display = shift ? char.ToUpperInvariant(letter) : char.ToLowerInvariant(letter);
                key = new ShortcutKey(ctrl, shift, display.ToString(), $"Key{letter}",
                    ShortcutKeyKind.Character, BuildLabel(ctrl, shift, letter.ToString()));
                return true;
            }
            if (letter is >= '0' and <= '9' && ctrl)
            {
                key = Functional(ctrl, shift, letter.ToString(), $"Digit{letter}",
                    letter.ToString());
                return true;
            }
            return false;
        }

        switch (name)
        {
            case "Del":
                key = Functional(ctrl, shift, "Delete", "Delete", "Entf");
                return true;
            case "Ins":
                key = Functional(ctrl, shift, "Insert", "Insert", "Einfg");
                return true;
            default:
                return false;
        }
    }

    private static bool TryStripPrefix(ref string name, string prefix)
    {
        // The length check keeps a bare "Ctrl" or "Shift" from being stripped to an empty key
        // name.
        if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.Ordinal))
        {
            name = name[prefix.Length..];
            return true;
        }
        return false;
    }

    private static bool TryParseFunctionKey(string name, out string code)
    {
        code = string.Empty;
        // The final comparison rejects leading zeros and signs, e.g. "F01" or "F+1", which
        // int.TryParse would accept.
        if (name.Length is < 2 or > 3 || name[0] != 'F'
            || !int.TryParse(name.AsSpan(1), out var number)
            || number is < 1 or > 12
            || name != "F" + number)
        {
            return false;
        }
        code = name;
        return true;
    }

    private static ShortcutKey Functional(bool ctrl, bool shift, string key, string code, string keyDisplay)
        => new(ctrl, shift, key, code, ShortcutKeyKind.Functional,
            BuildLabel(ctrl, shift, keyDisplay));

    private static string BuildLabel(bool ctrl, bool shift, string keyDisplay)
    {
        // Builds e.g. "Strg+Umschalt+Entf" from Ctrl, Shift and "Del".
        List<string> parts = new(capacity: 3);
        if (ctrl) parts.Add(CtrlDisplay);
        if (shift) parts.Add(ShiftDisplay);
        parts.Add(keyDisplay);
        return string.Join('+', parts);
    }
}
