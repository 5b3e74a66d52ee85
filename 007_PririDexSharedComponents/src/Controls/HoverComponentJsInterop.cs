/*
 * Loads two JavaScript modules on demand and calls into them for hover components. Both imports
 * are lazy, and any method that talks to JavaScript first awaits the root module and then the
 * Blazor module, in that order. Registration calls the Blazor module's dragAndDrop export. The
 * InitializeAsync overloads call an initialize export on a module task supplied by the caller and
 * return a JavaScript object reference. Disposal releases only modules that were actually
 * imported.
 */
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Controls
{
    public class HoverComponentJsInterop(IJSRuntime jsRuntime) : IAsyncDisposable
    {
        /// <summary>
        /// The import runs at most once, on the first access to Value, and the task is cached for
        /// every later caller.
        /// </summary>
        private readonly Lazy<Task<IJSObjectReference>> _interactRoot = new(()
            => jsRuntime.InvokeAsync<IJSObjectReference>("import",
                 "./_content/PririDex.SharedComponents/interact.min.js").AsTask());

        private readonly Lazy<Task<IJSObjectReference>> _interactBl = new(()
            => jsRuntime.InvokeAsync<IJSObjectReference>("import",
                 "./_content/PririDex.SharedComponents/interact.blazor.js").AsTask());

        /// <summary>
        /// Checking IsValueCreated first avoids starting an import just to dispose it. The Blazor
        /// module is released before the root module.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_interactBl.IsValueCreated)
            {
                var module = await _interactBl.Value;
                await module.DisposeAsync();
            }

            if (_interactRoot.IsValueCreated)
            {
                var module = await _interactRoot.Value;
                await module.DisposeAsync();
            }
        }

        /// <summary>
        /// Awaiting the root first makes sure its import has finished before the Blazor module's
        /// import is started.
        /// </summary>
        private async Task Initialize()
        {
            await _interactRoot.Value;
            
            await _interactBl.Value;
        }

        public async Task RegisterDragAndDrop(DotNetObjectReference<HoverComponent> dotNetRef, string className)
        {
            await Initialize();
            
            if (_interactBl.IsValueCreated && _interactRoot.IsValueCreated)
            {
                var interactRoot = await _interactRoot.Value;
                var module = await _interactBl.Value;
                await module.InvokeVoidAsync("dragAndDrop", dotNetRef, className);
            }
        }

        /// <summary>
        /// The module comes from the caller's own lazy task rather than from the two fields. The
        /// returned object reference belongs to the caller, who must dispose it.
        /// </summary>
        public async Task<IJSObjectReference> InitializeAsync(Lazy<Task<IJSObjectReference>> moduleTask,
            DotNetObjectReference<HoverComponent> dotNetRef,
            string parentId,
            int targetX,
            int targetY,
            bool positionAtTarget = false)
        {
            await Initialize();
            var module = await moduleTask.Value;
            return await module.InvokeAsync<IJSObjectReference>("initialize", dotNetRef, parentId, targetX, targetY,
                positionAtTarget);
        }
        
        public async Task<IJSObjectReference> InitializeAsync(Lazy<Task<IJSObjectReference>> moduleTask,
            DotNetObjectReference<HoverViewComponent> dotNetRef,
            string parentId,
            int targetX,
            int targetY)
        {
            await Initialize();
            var module = await moduleTask.Value;
            return await module.InvokeAsync<IJSObjectReference>("initialize", dotNetRef, parentId, targetX, targetY);
        }
    }
}
