/*
 * Decides from an optional JSON sidecar beside the executable, plus command-line switches, which
 * UI-test actions to run at launch; without the sidecar every switch-based setting is off or null.
 * UiTestLaunchHooks subscribes to MenuLoaded and to the window's Destroying when it is
 * constructed. On each menu load it opens the modal AI chat, the embedded chat and the LLM setup
 * at most once each, polling for a loaded main menu first. UiTestLaunchSettings reads the sidecar
 * once per process and derives ports, roots and flags from it. Destroying unsubscribes both
 * handlers and makes later menu loads return at once.
 */
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;

namespace PririDex.ClientMaui.Components;

/// <summary>Harness-only launch requests. Production behavior is unchanged when no switch is present.</summary>
internal sealed class UiTestLaunchHooks {
    private static readonly TimeSpan UiTestAiChatReadinessInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// With a 250 ms interval, a 90 s timeout allows about 360 readiness polls before giving up.
    /// </summary>
    private static readonly TimeSpan UiTestAiChatReadinessTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Each flag is set before the first await of its action, so a MenuLoaded raised while a wait
    /// is pending cannot start the same action a second time.
    /// </summary>
    private bool _uiTestAiChatOpened;
    private bool _uiTestAiChatEmbeddedOpened;
    private bool _uiTestLlmSetupOpened;
    /// <summary>
    /// Filled from the first MenuLoaded sender that implements IAccountManagement; the readiness
    /// poll reads its MainMenu.
    /// </summary>
    private IAccountManagement? _stateProvider;
    /// <summary>
    /// Set by the Destroying handler and read by the MenuLoaded handler; once it is true, any later
    /// menu load does nothing.
    /// </summary>
    private volatile bool _destroyed;

    internal UiTestLaunchHooks(Microsoft.Maui.Controls.Window window) {
        ConfigurationHelper.MenuLoaded += ConfigurationHelper_MenuLoaded;
        window.Destroying += Window_Destroying;
    }

    private void Window_Destroying(object? sender, EventArgs e) {
        _destroyed = true;

        // Terminal teardown: once Destroying has been raised, unsubscribing makes
        // platform cleanup independent of any later or repeated MenuLoaded publish.
        ConfigurationHelper.MenuLoaded -= ConfigurationHelper_MenuLoaded;
        if (sender is Microsoft.Maui.Controls.Window window)
            window.Destroying -= Window_Destroying;
    }

    private async Task ConfigurationHelper_MenuLoaded(object? sender, object?[] e) {
        if (_destroyed)
            return;

        // The ??= keeps the first matching sender; a later sender never replaces it.
        _stateProvider ??= sender as IAccountManagement;

        if (!_uiTestAiChatOpened && UiTestLaunchSettings.AutoOpenAiChat) {
            _uiTestAiChatOpened = true;
            // On timeout the chat is still requested, and only a debug line records that readiness
            // was not reached.
            if (!await WaitForUiTestAiChatReadinessAsync(requireChatAllowed: true))
                Log4NetLogger.Debug(typeof(UiTestLaunchHooks), "UI-test AI chat readiness timed out; opening so the scenario can report the unmet assertion.");
            await AiChatWindowContext.RequestChatByHotkeyAsync();
        }
        if (!_uiTestAiChatEmbeddedOpened && UiTestLaunchSettings.AiChatFlagsConflict) {
            _uiTestAiChatEmbeddedOpened = true; // Flags are not commutative; the modal switch wins.
            Log4NetLogger.Debug(typeof(UiTestLaunchHooks),
                "UI-test launch sets /UITESTOPENAICHAT and /UITESTOPENAICHATEMBEDDED together; ignoring the embedded switch.");
        }
        // When both chat switches are given this is already false, and the conflict branch above
        // has set the flag, so the embedded chat is skipped.
        if (!_uiTestAiChatEmbeddedOpened && UiTestLaunchSettings.AutoOpenAiChatEmbedded) {
            _uiTestAiChatEmbeddedOpened = true;
            // The result is ignored: the embedded chat opens after readiness or after the full
            // timeout, and does not wait for IsAiChatAllowed.
            await WaitForUiTestAiChatReadinessAsync(requireChatAllowed: false);
            await AiChatWindowContext.RequestEmbeddedChatAsync();
        }
        if (!_uiTestLlmSetupOpened && UiTestLaunchSettings.AutoOpenLlmSetup) {
            _uiTestLlmSetupOpened = true;
            await ConfigurationHelper.InvokeShowLlmSetupWindow(this, string.Empty);
        }
    }

    private async Task<bool> WaitForUiTestAiChatReadinessAsync(bool requireChatAllowed = false) {
        long startedAt = Environment.TickCount64;
        // Uses elapsed TickCount64 milliseconds instead of counting iterations, so the time spent
        // in each check also counts toward the 90 s.
        while (Environment.TickCount64 - startedAt < UiTestAiChatReadinessTimeout.TotalMilliseconds) {
            // Ready means a non-empty main menu; the modal path additionally requires that AI chat
            // is allowed.
            if (_stateProvider?.MainMenu is { Count: > 0 } && (!requireChatAllowed || ConfigurationHelper.IsAiChatAllowed))
                return true;

            await Task.Delay(UiTestAiChatReadinessInterval);
        }
        return false;
    }
}

/// <summary>Caches the sidecar written beside the executable before WebView2 is configured.</summary>
internal static class UiTestLaunchSettings {
    private static SettingsDocument? ReadSettings() {
        try {
            string? executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
                return null;

            // For example, an executable at C:\App\Client.exe is paired with
            // C:\App\Client.exe.uitest-launch.json.
            string sidecarPath = executablePath + ".uitest-launch.json";
            return File.Exists(sidecarPath)
                ? System.Text.Json.JsonSerializer.Deserialize<SettingsDocument>(File.ReadAllText(sidecarPath))
                : null;
        } catch {
            // Normal launches have no sidecar, and diagnostic setup must never affect startup.
        }
        return null;
    }

    /// <summary>
    /// Lazy evaluates ReadSettings only on first access, so every property below sees the same
    /// snapshot. ReadSettings catches every exception and returns null instead, so no exception is
    /// stored here.
    /// </summary>
    private static readonly Lazy<SettingsDocument?> Settings = new(ReadSettings);

    /// <summary>
    /// A missing port deserializes as 0 and becomes null, as does 70000; 9222 is kept.
    /// </summary>
    internal static int? CdpPort => Settings.Value?.CdpPort is >= 1 and <= 65535 ? Settings.Value.CdpPort : null;
    internal static string? UserDataRoot => Settings.Value?.UserDataRoot;
    internal static bool EnableDevTools => Settings.Value?.EnableDevTools ?? false;
    internal static bool AutoOpenAiChat => LaunchFileLoaded && GetEffectiveCommandLineArgs().Any(static argument => argument.Equals("/UITESTOPENAICHAT", StringComparison.OrdinalIgnoreCase));
    internal static bool AutoOpenAiChatEmbedded => LaunchFileLoaded && HasEmbeddedChatFlag && !AutoOpenAiChat;
    internal static bool AiChatFlagsConflict => LaunchFileLoaded && HasEmbeddedChatFlag && AutoOpenAiChat;
    private static bool HasEmbeddedChatFlag => GetEffectiveCommandLineArgs().Any(static argument => argument.Equals("/UITESTOPENAICHATEMBEDDED", StringComparison.OrdinalIgnoreCase));
    internal static bool AutoOpenLlmSetup => LaunchFileLoaded && GetEffectiveCommandLineArgs().Any(static argument => argument.Equals("/UITESTOPENLLMSETUP", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The isolated LLM profile falls back to UserDataRoot when the sidecar gives no
    /// LlmProfileRoot.
    /// </summary>
    internal static string? LlmProfileRoot => LaunchFileLoaded && GetEffectiveCommandLineArgs().Any(static argument => argument.Equals("/UITESTISOLATELLM", StringComparison.OrdinalIgnoreCase))
        ? Settings.Value?.LlmProfileRoot ?? UserDataRoot
        : null;
    internal static string? UpdateStateRoot {
        get {
            if (!LaunchFileLoaded || !GetEffectiveCommandLineArgs().Any(static argument => argument.Equals("/UITESTISOLATEUPDATER", StringComparison.OrdinalIgnoreCase)))
                return null;
            string? stateRoot = Settings.Value?.UpdateStateRoot;
            // With the switch present but no root, it throws instead of returning null, because
            // null would mean no isolation.
            if (string.IsNullOrWhiteSpace(stateRoot))
                throw new InvalidOperationException("Isolated updater tests require an explicit UpdateStateRoot.");
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(stateRoot));
        }
    }
    internal static string? UpdateRegistryRoot {
        get {
            string? stateRoot = UpdateStateRoot;
            if (stateRoot is null) return null;
            // Trimming and then re-adding one separator, plus the upper-casing below, makes "c:\x"
            // and "C:\X\" give the same digest and so the same registry key.
            string normalizedRoot = Path.TrimEndingDirectorySeparator(stateRoot) + Path.DirectorySeparatorChar;
            byte[] digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedRoot.ToUpperInvariant()));
            return @"Software\PririDex\UiTests\Updater\" + Convert.ToHexString(digest);
        }
    }
    internal static bool EnableDeepLinkTrigger => LaunchFileLoaded && GetEffectiveCommandLineArgs().Any(static argument => argument.Equals("/UITESTDEEPLINK", StringComparison.OrdinalIgnoreCase));
    internal static bool LaunchFileLoaded => Settings.Value is not null;

    internal static string[] GetEffectiveCommandLineArgs() {
        string[]? args = Settings.Value?.AppArguments;
        // Sidecar arguments, when present and non-empty, replace the real command line completely;
        // Skip(1) drops the executable path from the real arguments.
        return args is { Length: > 0 } ? args : Environment.GetCommandLineArgs().Skip(1).ToArray();
    }

    private sealed class SettingsDocument {
        public int CdpPort { get; init; }
        public string? UserDataRoot { get; init; }
        public string? LlmProfileRoot { get; init; }
        public string? UpdateStateRoot { get; init; }
        public bool EnableDevTools { get; init; }
        public string[]? AppArguments { get; init; }
    }
}
