// Stand-in for Toolbelt.Blazor.HotKeys2 (not served here): key identities and binding options.
namespace Toolbelt.Blazor.HotKeys2;

/// <summary>A physical key, as the browser's KeyboardEvent.code names it (e.g. "ArrowUp", "KeyA").</summary>
public sealed class Code
{
    public Code(string value) => Value = value;

    public string Value { get; }

    public override string ToString() => Value;
}

/// <summary>A produced key value, as the browser's KeyboardEvent.key names it (e.g. "a", "F2").</summary>
public sealed class Key
{
    public Key(string value) => Value = value;

    public string Value { get; }

    public override string ToString() => Value;
}

public class HotKeyOptions
{
    public string? Description { get; set; }

    public Exclude Exclude { get; set; } = Exclude.Default;

    /// <summary>CSS selector; a key pressed inside a matching element does not fire the shortcut.</summary>
    public string ExcludeSelector { get; set; } = string.Empty;
}

/// <summary>One keydown as the page reports it.</summary>
public class HotKeyDownEventArgs
{
    public string Key { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public bool Ctrl { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    public bool Meta { get; set; }

    /// <summary>Upper-case tag name of the focused element ("INPUT", "TEXTAREA", …).</summary>
    public string TagName { get; set; } = string.Empty;

    /// <summary>The type attribute of a focused input element.</summary>
    public string InputType { get; set; } = string.Empty;

    public bool ContentEditable { get; set; }

    /// <summary>The registered exclude selectors the focused element lies inside.</summary>
    public string[] MatchedSelectors { get; set; } = Array.Empty<string>();
}
