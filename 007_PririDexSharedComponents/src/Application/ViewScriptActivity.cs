/*
 * Tracks which scripts are currently running in a view and raises Changed whenever one starts or
 * ends. Begin adds a trimmed name and returns a scope, and disposing that scope removes the name
 * again. Entries sit in a list, so the same name can be held more than once. Each entry is removed
 * by its own scope. Every access to the list takes a lock on the list itself.
 */
namespace PririDex.SharedComponents.Application;

public sealed class ViewScriptActivity
{
    private readonly List<string> _runningScripts = new();

    public bool IsRunning
    {
        get
        {
            lock (_runningScripts)
            {
                return _runningScripts.Count > 0;
            }
        }
    }

    public string? RunningScriptNames
    {
        get
        {
            lock (_runningScripts)
            {
                // Unnamed scripts are dropped and repeated names are shown once, ignoring case.
                // For example, entries ["Load", "load", ""] yield "Load", while IsRunning is still
                // true.
                var names = string.Join(Environment.NewLine, _runningScripts.Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
                return names.Length > 0 ? names : null;
            }
        }
    }

    public event Action? Changed;

    public IDisposable Begin(string? scriptName = null)
    {
        var normalized = scriptName?.Trim() ?? string.Empty;

        lock (_runningScripts)
        {
            _runningScripts.Add(normalized);
        }

        // Raised outside the lock, so handlers do not run while the list is locked.
        Changed?.Invoke();

        return new Scope(this, normalized);
    }

    private void End(string scriptName)
    {
        lock (_runningScripts)
        {
            _runningScripts.Remove(scriptName);
        }

        Changed?.Invoke();
    }

    private sealed class Scope : IDisposable
    {
        private readonly ViewScriptActivity _owner;
        private readonly string _scriptName;
        private int _disposed;

        public Scope(ViewScriptActivity owner, string scriptName)
        {
            _owner = owner;
            _scriptName = scriptName;
        }

        public void Dispose()
        {
            // The exchange lets only the first Dispose call End. A second Dispose cannot remove
            // another scope's entry with the same name.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.End(_scriptName);
            }
        }
    }
}
