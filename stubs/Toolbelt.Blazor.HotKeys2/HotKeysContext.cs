// Stand-in for Toolbelt.Blazor.HotKeys2 (not served here): a set of shortcut bindings, removed on dispose.
namespace Toolbelt.Blazor.HotKeys2;

public class HotKeysContext : IDisposable, IAsyncDisposable
{
    private static readonly HashSet<string> NonTextInputTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "checkbox", "radio", "button", "submit", "reset", "image", "file", "color", "range", "hidden",
    };

    private readonly HotKeys _owner;
    private readonly List<Binding> _bindings = new();

    internal HotKeysContext(HotKeys owner) => _owner = owner;

    public HotKeysContext Add(ModCode modifiers, Code code, Func<Task> action, HotKeyOptions options)
    {
        return AddBinding(new Binding((int)modifiers, code.Value, null, action, options));
    }

    public HotKeysContext Add(ModKey modifiers, Key key, Func<Task> action, HotKeyOptions options)
    {
        return AddBinding(new Binding((int)modifiers, null, key.Value, action, options));
    }

    private HotKeysContext AddBinding(Binding binding)
    {
        lock (_bindings)
        {
            _bindings.Add(binding);
        }

        if (!string.IsNullOrEmpty(binding.Options.ExcludeSelector))
        {
            _owner.RegisterSelector(binding.Options.ExcludeSelector);
        }

        return this;
    }

    /// <summary>The handler of the first binding that matches the key press, or null.</summary>
    internal Func<Task>? FindHandler(HotKeyDownEventArgs e)
    {
        lock (_bindings)
        {
            return _bindings.FirstOrDefault(b => Matches(b, e) && !IsExcluded(b.Options, e))?.Action;
        }
    }

    private static bool Matches(Binding b, HotKeyDownEventArgs e)
    {
        int pressed = (e.Alt ? (int)ModCode.Alt : 0) | (e.Ctrl ? (int)ModCode.Ctrl : 0)
                      | (e.Shift ? (int)ModCode.Shift : 0) | (e.Meta ? (int)ModCode.Meta : 0);
        if (b.Code != null)
        {
            return pressed == b.Modifiers && string.Equals(b.Code, e.Code, StringComparison.Ordinal);
        }

        // A key value already carries the Shift state in the produced character, so Shift only
        // counts when the binding asks for it.
        if ((b.Modifiers & (int)ModKey.Shift) == 0)
        {
            pressed &= ~(int)ModKey.Shift;
        }

        return pressed == b.Modifiers && string.Equals(b.Key, e.Key, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExcluded(HotKeyOptions options, HotKeyDownEventArgs e)
    {
        if (!string.IsNullOrEmpty(options.ExcludeSelector) && e.MatchedSelectors.Contains(options.ExcludeSelector))
        {
            return true;
        }

        Exclude target = e.ContentEditable ? Exclude.ContentEditable
            : string.Equals(e.TagName, "TEXTAREA", StringComparison.OrdinalIgnoreCase) ? Exclude.TextArea
            : string.Equals(e.TagName, "INPUT", StringComparison.OrdinalIgnoreCase)
                ? (NonTextInputTypes.Contains(e.InputType) ? Exclude.InputNonText : Exclude.InputText)
            : Exclude.None;
        return (options.Exclude & target) != 0;
    }

    public void Dispose()
    {
        lock (_bindings)
        {
            _bindings.Clear();
        }

        _owner.Remove(this);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed record Binding(int Modifiers, string? Code, string? Key, Func<Task> Action, HotKeyOptions Options);
}
