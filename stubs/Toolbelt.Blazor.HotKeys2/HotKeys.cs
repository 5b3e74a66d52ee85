// Stand-in for Toolbelt.Blazor.HotKeys2 (not served here): listens to the page's keydown events and
// runs the handler bound to the pressed key.
using Microsoft.JSInterop;

namespace Toolbelt.Blazor.HotKeys2;

public class HotKeys : IAsyncDisposable
{
    private const string ModulePath = "./_content/Toolbelt.Blazor.HotKeys2/hotKeys2.js";

    private readonly IJSRuntime _js;
    private readonly List<HotKeysContext> _contexts = new();
    private readonly HashSet<string> _selectors = new(StringComparer.Ordinal);
    private DotNetObjectReference<HotKeys>? _selfRef;
    private IJSObjectReference? _module;
    private Task? _attaching;

    public HotKeys(IJSRuntime js) => _js = js;

    public HotKeysContext CreateContext()
    {
        HotKeysContext context = new HotKeysContext(this);
        lock (_contexts)
        {
            _contexts.Add(context);
        }

        _attaching ??= AttachAsync();
        return context;
    }

    /// <summary>
    /// Runs the handler bound to the key press; the newest context is asked first and only one
    /// handler runs. Returns whether a handler ran.
    /// </summary>
    [JSInvokable]
    public async Task<bool> OnKeyDown(HotKeyDownEventArgs e)
    {
        Func<Task>? handler;
        lock (_contexts)
        {
            handler = Enumerable.Reverse(_contexts).Select(c => c.FindHandler(e)).FirstOrDefault(h => h != null);
        }

        if (handler == null)
        {
            return false;
        }

        await handler();
        return true;
    }

    internal void Remove(HotKeysContext context)
    {
        lock (_contexts)
        {
            _contexts.Remove(context);
        }
    }

    internal void RegisterSelector(string selector)
    {
        bool added;
        lock (_selectors)
        {
            added = _selectors.Add(selector);
        }

        if (added && _module != null)
        {
            _ = PushSelectorsAsync();
        }
    }

    private async Task AttachAsync()
    {
        try
        {
            _selfRef = DotNetObjectReference.Create(this);
            _module = await _js.InvokeAsync<IJSObjectReference>("import", ModulePath);
            await _module.InvokeVoidAsync("attach", _selfRef);
            await PushSelectorsAsync();
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            // No page to listen to (yet): the next context tries again.
            _module = null;
            _attaching = null;
        }
    }

    private async Task PushSelectorsAsync()
    {
        string[] selectors;
        lock (_selectors)
        {
            selectors = _selectors.ToArray();
        }

        try
        {
            if (_module != null)
            {
                await _module.InvokeVoidAsync("setSelectors", (object)selectors);
            }
        }
        catch (JSDisconnectedException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_module != null)
        {
            try
            {
                await _module.InvokeVoidAsync("detach");
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }

            _module = null;
        }

        _selfRef?.Dispose();
        _selfRef = null;
    }
}
