/*
 * Wraps three Blazor lifecycle callbacks so that derived components override the Safe hooks
 * instead, because the overrides here are sealed. An exception thrown by a hook goes to
 * HandleLifecycleExceptionAsync instead of reaching the renderer. The ComponentBase version of
 * each callback is still called afterwards.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Core
{

    public abstract class SafeComponentBase : ComponentBase
    {
        /// <summary>
        /// The default does nothing, so a hook's exception is discarded unless a subclass overrides
        /// this to log or display it.
        /// </summary>
        protected virtual Task HandleLifecycleExceptionAsync(Exception ex)
            => Task.CompletedTask;

        protected bool IsRenderComplete { get; private set; }

        protected sealed override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                await OnAfterRenderSafeAsync(firstRender);
            }
            catch (Exception ex)
            {
                await HandleLifecycleExceptionAsync(ex);
            }

            await base.OnAfterRenderAsync(firstRender);

            // Becomes true once an after-render pass finishes, even when the hook threw and was
            // handled; nothing here sets it back to false.
            IsRenderComplete = true;
        }

        protected sealed override async Task OnInitializedAsync()
        {
            try
            {
                await OnInitializedSafeAsync();
            }
            catch (Exception ex)
            {
                await HandleLifecycleExceptionAsync(ex);
            }

            await base.OnInitializedAsync();
        }

        protected sealed override async Task OnParametersSetAsync()
        {
            try
            {
                await OnParametersSetSafeAsync();
            }
            catch (Exception ex)
            {
                await HandleLifecycleExceptionAsync(ex);
            }

            await base.OnParametersSetAsync();
        }

        protected virtual Task OnAfterRenderSafeAsync(bool firstRender)
            => Task.CompletedTask;
        protected virtual Task OnInitializedSafeAsync()
            => Task.CompletedTask;
        protected virtual Task OnParametersSetSafeAsync()
            => Task.CompletedTask;
    }
}
