// Stand-in for Toolbelt.Blazor.HotKeys2 (not served here): modifier and exclusion flags.
namespace Toolbelt.Blazor.HotKeys2;

/// <summary>Modifier keys of a shortcut bound to a physical key code.</summary>
[Flags]
public enum ModCode
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Meta = 8,
}

/// <summary>Modifier keys of a shortcut bound to the produced key value.</summary>
[Flags]
public enum ModKey
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Meta = 8,
}

/// <summary>Focused elements in which a shortcut does not fire.</summary>
[Flags]
public enum Exclude
{
    None = 0,
    InputText = 1,
    InputNonText = 2,
    TextArea = 4,
    ContentEditable = 8,
    Default = InputText | TextArea,
}
