using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.Identity;
using PririDex.Infrastructure.Service;

namespace PririDex.ClientApp.Layout
{
    /// <summary>
    /// Members the other slices and the markup call that no slice declared.
    /// </summary>
    public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// The click-driven main menu of the desktop window (opened and closed through
        /// windowsMainMenu.js) is used where the host draws its own window chrome; elsewhere the
        /// menu opens on hover.
        /// </summary>
        private bool UseWindowsMainMenuBehavior => HasKopfleiste && !StateProvider.IsMobileDevice;

        /// <summary>
        /// Once the layout has rendered for a signed-in session (restored at start or just signed in)
        /// it is initialised: the automatic logoff is armed, the start view (or the first drawer
        /// entry) opens and the host-chrome menu is attached. A sign-out clears these flags and stops
        /// the automatic logoff, so the next sign-in runs this again.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_isInitialized && !_isDisposed && StateProvider.IsAuthenticated())
            {
                _isInitialized = true;
                StartAutoLogoffScheduler();
                await OpenStartViewOrFirstDrawer();
                _startViewsHandled = true;
                await AttachWindowsMainMenuAsync();
                _windowsMainMenuReady = _windowsMainMenuController != null;
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Imports the Windows main-menu module once per session and attaches it to the menu
        /// element with a reference back to this layout. Concurrent callers share one attach; a
        /// failed attach is tried again on the next call.
        /// </summary>
        private Task AttachWindowsMainMenuAsync()
        {
            if (_isDisposed || !UseWindowsMainMenuBehavior || _windowsMainMenuController != null)
            {
                return Task.CompletedTask;
            }

            if (_windowsMainMenuAttachTask == null || _windowsMainMenuAttachTask.IsFaulted)
            {
                _windowsMainMenuAttachTask = AttachWindowsMainMenuCoreAsync();
            }

            return _windowsMainMenuAttachTask;
        }

        private async Task AttachWindowsMainMenuCoreAsync()
        {
            IJSObjectReference module = await JsRuntime.InvokeAsync<IJSObjectReference>("import", WindowsMainMenuModulePath);
            DotNetObjectReference<MainLayout> reference = DotNetObjectReference.Create(this);
            await module.InvokeVoidAsync("attach", reference, _mainMenuDrawer);
            _windowsMainMenuReference = reference;
            _windowsMainMenuController = module;
        }

        /// <summary>
        /// Detaches and disposes a JavaScript handle, then the .NET reference it called back on. A
        /// JavaScript side that is already gone is ignored, so disposal always finishes.
        /// </summary>
        private static async Task ReleaseJavaScriptHandleAsync(IJSObjectReference handle, DotNetObjectReference<MainLayout>? reference)
        {
            try
            {
                await handle.InvokeVoidAsync("detach");
                await handle.DisposeAsync();
            }
            catch (Exception)
            {
            }

            reference?.Dispose();
        }

        /// <summary>
        /// A sign-out clears the menus and session state of the layout, so the next sign-in builds
        /// them afresh; a sign-in loads the menus (LoadMenus with stateChange: outside a render, so it
        /// redraws itself).
        /// </summary>
        private async void AuthenticationStateProvider_AuthenticationStateChanged(Task<AuthenticationState> task)
        {
            try
            {
                AuthenticationState state = await task;
                if (state.User.Identity?.IsAuthenticated != true)
                {
                    await InvokeAsync(ResetSessionLayoutStateAsync);
                }
                else if (!_isDisposed)
                {
                    await InvokeAsync(() => LoadMenus(true));
                }
            }
            catch (Exception ex)
            {
                Log4NetLogger.Debug(typeof(MainLayout), "Applying the authentication state to the layout failed.", ex);
            }
        }

        /// <summary>
        /// Opens the AI chat: a registered chat-window service opens its own window with the token
        /// and server address; without one the main window's embedded chat is asked for.
        /// </summary>
        private Task ConfigurationHelper_ShowAiWindow(object sender, string e)
        {
            if (ServiceProvider.GetService(typeof(IAiChatWindowService)) is IAiChatWindowService aiService)
            {
                aiService.OpenChatWindow(StateProvider.GetTokenId(), StateProvider.GetHttpClient().BaseAddress?.AbsoluteUri ?? string.Empty);
                return Task.CompletedTask;
            }

            return AiChatWindowContext.RequestEmbeddedChatAsync();
        }

        private Task ConfigurationHelper_ShowLlmSetupWindow(object sender, string e)
        {
            return InvokeAsync(async () =>
            {
                if (_llmSetupDialog != null)
                {
                    await _llmSetupDialog.ShowAsync();
                }
            });
        }
    }
}
