using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Core
{
    /// <summary>
    /// Disposes JS object references while tolerating a lost circuit or an object already released
    /// on the JS side.
    /// </summary>
    public static class JsInteropDisposer
    {
        public static async ValueTask DisposeInstanceAsync(IJSObjectReference reference)
        {
            try
            {
                // Calls the object's own JS "dispose" first, then releases the .NET reference; any
                // other JSException propagates and skips the release.
                await reference.InvokeVoidAsync("dispose");
            }
            catch (JSDisconnectedException)
            {
                // Circuit already gone - nothing to clean up on the client.
            }
            catch (JSException ex) when (IsReleasedObject(ex))
            {
                // Object was already released on the JS side - cleanup already happened.
            }

            // Runs after either tolerated failure, so the reference is still released.
            await DisposeReferenceAsync(reference);
        }

        public static async ValueTask DisposeReferenceAsync(IJSObjectReference reference)
        {
            try
            {
                await reference.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Circuit already gone.
            }
            catch (JSException ex) when (IsReleasedObject(ex))
            {
                // Object was already released on the JS side.
            }
        }

        internal static bool IsReleasedObject(JSException exception)
        {
            // Recognises the "already released" error only by its message text, so a changed
            // runtime message makes these errors propagate.
            return exception.Message.StartsWith("JS object instance with ID ", StringComparison.Ordinal)
                && exception.Message.Contains(" does not exist", StringComparison.Ordinal);
        }
    }
}
