/*
 * Reads and writes plain text on the browser clipboard by calling navigator.clipboard through JS
 * interop.
 */
namespace PririDex.SharedComponents.Services;

using Microsoft.JSInterop;

public sealed class ClipboardService
{
    private IJSRuntime jsRuntime;

    public ClipboardService(IJSRuntime jsRuntime)
    {
        this.jsRuntime = jsRuntime;
    }

    public ValueTask<string> ReadTextAsync()
    {
        return this.jsRuntime.InvokeAsync<string>("navigator.clipboard.readText");
    }

    public ValueTask WriteTextAsync(string text)
    {
        return this.jsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
    }
}
