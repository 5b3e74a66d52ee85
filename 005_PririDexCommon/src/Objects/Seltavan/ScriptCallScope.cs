/*
 * Exposes read-only variables and runs the given end action when disposed. The action is swapped
 * out atomically, so it runs at most once, even across repeated or concurrent Dispose calls.
 */
namespace PririDex.Common.Objects.Seltavan;

public sealed class ScriptCallScope : IDisposable
{
    private Action? _end;

    public ScriptCallScope(IReadOnlyDictionary<string, string> variables, Action end)
    {
        Variables = variables;
        _end = end;
    }

    public IReadOnlyDictionary<string, string> Variables { get; }

    public void Dispose()
    {
        // Avoid double-invoking in weird edge cases
        Interlocked.Exchange(ref _end, null)?.Invoke();
    }
}
