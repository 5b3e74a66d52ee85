/*
 * Resolves WebView2 overrides for UI-test runs from command-line switches and environment
 * variables, and applies them at two points. BeginPreparingEnvironment starts creating a
 * CoreWebView2Environment ahead of time and exposes that task through PreparedEnvironmentTask.
 * Apply writes the same overrides into the BlazorWebView initializing arguments. Both call
 * ResolveOverrides independently, so they agree only if the arguments and variables do not change
 * in between. With no switch or variable set, nothing is prepared and Apply leaves the arguments
 * untouched.
 */
using Microsoft.AspNetCore.Components.WebView;
using PririDex.Common.Logging;
using Exception = System.Exception;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// Applies the UI-test WebView2 overrides (user data folder, browser arguments) and logs
/// the resolved settings.
/// </summary>
internal static class WebView2EnvironmentConfiguration
{
    /// <summary>
    /// Gets the task of the pre-created WebView2 environment, or <c>null</c> when no
    /// UI-test overrides are present.
    /// </summary>
    internal static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment?>? PreparedEnvironmentTask { get; private set; }

    /// <summary>
    /// Starts creating the WebView2 environment with the UI-test overrides
    /// (<see cref="UiTestLaunchSettings"/> / override arguments); does nothing when none are set.
    /// </summary>
    internal static void BeginPreparingEnvironment()
    {
        var (userDataFolder, browserArguments) = ResolveOverrides();
        // A custom environment is needed only for a folder or non-blank arguments. Otherwise
        // PreparedEnvironmentTask keeps its current value.
        if (userDataFolder is null && string.IsNullOrWhiteSpace(browserArguments))
        {
            return;
        }

        PreparedEnvironmentTask = CreateEnvironmentAsync(userDataFolder, browserArguments);
    }

    private static async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment?> CreateEnvironmentAsync(
        string? userDataFolder,
        string? additionalBrowserArguments)
    {
        try
        {
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions();
            if (!string.IsNullOrWhiteSpace(additionalBrowserArguments))
            {
                options.AdditionalBrowserArguments = additionalBrowserArguments;
            }

            // The null first argument leaves the browser executable folder to WebView2's default
            // lookup. ConfigureAwait(false) lets the logging below run off the calling context.
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment
                .CreateAsync(null, userDataFolder, options)
                .ConfigureAwait(false);

            Log4NetLogger.Info(
                typeof(WebView2EnvironmentConfiguration),
                "[UiTest] Pre-created WebView2 environment: " +
                $"UserDataFolder='{userDataFolder}', " +
                $"AdditionalBrowserArguments='{additionalBrowserArguments}'");
            return environment;
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(
                typeof(WebView2EnvironmentConfiguration),
                "[UiTest] Pre-creating the WebView2 environment failed - falling back to the control's default initialization",
                ex);
            // Returning null instead of throwing makes a failed preparation look the same as no
            // preparation to whoever awaits the task.
            return null;
        }
    }

    private static (string? UserDataFolder, string? BrowserArguments) ResolveOverrides()
    {
        // The command-line switch takes precedence over the environment variable. An empty switch
        // value still wins and is turned into null below, leaving no folder even when the variable
        // is set.
        string? userDataRoot = GetCommandLineValue("/UITESTWEBVIEWROOT=")
            ?? Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");

        // Environment variables are expanded before the path is made absolute, so %LOCALAPPDATA%\x
        // becomes a full path under that folder.
        userDataRoot = string.IsNullOrWhiteSpace(userDataRoot)
            ? null
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(userDataRoot));

        string? browserArguments = Environment.GetEnvironmentVariable(
            "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");

        // Only ports 1 to 65535 are used; a missing, non-numeric or out-of-range switch adds
        // nothing.
        if (int.TryParse(GetCommandLineValue("/UITESTCDPPORT="), out int cdpPort)
            && cdpPort > 0
            && cdpPort <= ushort.MaxValue)
        {
            string cdpArgument = $"--remote-debugging-port={cdpPort}";
            // The port argument is added only once. With WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS set
            // to '--foo' and /UITESTCDPPORT=9222, the result is '--foo
            // --remote-debugging-port=9222'. A variable that already contains that argument, in
            // any letter case, is kept as it is.
            if (browserArguments?.Contains(cdpArgument, StringComparison.OrdinalIgnoreCase) != true)
            {
                browserArguments = string.IsNullOrWhiteSpace(browserArguments)
                    ? cdpArgument
                    : browserArguments + " " + cdpArgument;
            }
        }

        return (userDataRoot, browserArguments);
    }

    internal static void Apply(BlazorWebViewInitializingEventArgs args)
    {
        var (userDataRoot, browserArguments) = ResolveOverrides();

        // Per-instance user data folder (/UITESTWEBVIEWROOT or WEBVIEW2_USER_DATA_FOLDER).
        if (userDataRoot is not null)
        {
            args.UserDataFolder = userDataRoot;
        }

        // WebView2 browser arguments (e.g. --remote-debugging-port) before the WebView is created.
        if (!string.IsNullOrWhiteSpace(browserArguments))
        {
            // The resolved arguments are appended to any arguments already on the options rather
            // than replacing them.
            args.EnvironmentOptions ??= new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions();
            var existing = args.EnvironmentOptions.AdditionalBrowserArguments ?? string.Empty;
            args.EnvironmentOptions.AdditionalBrowserArguments =
                string.IsNullOrWhiteSpace(existing) ? browserArguments : existing + " " + browserArguments;
        }

        LogResolvedConfiguration(args);
    }

    /// <summary>
    /// Writes a diagnostic log line on UI-test runs that shows which WebView2 settings the
    /// instance resolved.
    /// </summary>
    private static void LogResolvedConfiguration(BlazorWebViewInitializingEventArgs args)
    {
        try
        {
            string? webViewRoot = GetCommandLineValue("/UITESTWEBVIEWROOT=");
            string? cdpPort = GetCommandLineValue("/UITESTCDPPORT=");
            // Any of these switches or variables being present, even with an empty value, marks
            // the run as a UI-test session worth logging.
            bool isUiTestSession = UiTestLaunchSettings.LaunchFileLoaded
                || webViewRoot is not null
                || cdpPort is not null
                || Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER") is not null
                || Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") is not null;

            if (!isUiTestSession)
            {
                return;
            }

            Log4NetLogger.Info(typeof(WebView2EnvironmentConfiguration),
                $"[UiTest] WebView2 bridge resolved: UserDataFolder='{args.UserDataFolder}' " +
                $"(launchFile={UiTestLaunchSettings.LaunchFileLoaded}, launchFileRoot='{UiTestLaunchSettings.UserDataRoot}', switch='{webViewRoot}', " +
                $"envVar='{Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")}'), " +
                $"cdpPortSwitch='{cdpPort}', launchFileCdpPort={UiTestLaunchSettings.CdpPort}, " +
                $"AdditionalBrowserArguments='{args.EnvironmentOptions?.AdditionalBrowserArguments}', " +
                $"envArgs='{Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")}', " +
                $"ProcessPath='{Environment.ProcessPath}'");
        }
        catch
        {
            // Diagnostics only — a logging error must not abort the WebView2 initialization.
        }
    }

    private static string? GetCommandLineValue(string prefix)
    {
        // Returns the first match. For the argument /UITESTCDPPORT="9222", the part after the
        // prefix is stripped of quotes and spaces, giving 9222.
        foreach (string rawArgument in UiTestLaunchSettings.GetEffectiveCommandLineArgs())
        {
            string argument = rawArgument.Trim();
            // The prefix check ignores case, so /uitestcdpport= also matches.
            if (!argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return argument[prefix.Length..].Trim('"').Trim();
        }

        return null;
    }
}
