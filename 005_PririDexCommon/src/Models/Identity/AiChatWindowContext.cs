/*
 * Static bridge for the AI chat window: it stores a token and API base URL and passes chat
 * requests on to subscribers. A request with no subscriber returns a completed task. It holds one
 * disposable lease at a time. Hotkey requests are dropped unless
 * ConfigurationHelper.IsAiChatAllowed is set.
 */
namespace PririDex.Common.Models.Identity;

public static class AiChatWindowContext
{
    private static IDisposable? _secondaryScopeLease;

    public static string? Token { get; set; }

    public static string? ApiBaseUrl { get; set; }

    public static event Func<Task>? EmbeddedChatRequested;

    public static Task RequestEmbeddedChatAsync()
    {
        return EmbeddedChatRequested?.Invoke() ?? Task.CompletedTask;
    }

    public static event Func<Task>? ChatRequestedByHotkey;

    public static Task RequestChatByHotkeyAsync()
    {
        if (!ConfigurationHelper.IsAiChatAllowed)
            return Task.CompletedTask;

        return ChatRequestedByHotkey?.Invoke() ?? Task.CompletedTask;
    }

    public static void SetSecondaryScopeLease(IDisposable lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // Atomic swap; the lease it replaces, if any, is disposed.
        Interlocked.Exchange(ref _secondaryScopeLease, lease)?.Dispose();
    }

    public static void ReleaseSecondaryScopeLease()
    {
        Interlocked.Exchange(ref _secondaryScopeLease, null)?.Dispose();
    }
}
