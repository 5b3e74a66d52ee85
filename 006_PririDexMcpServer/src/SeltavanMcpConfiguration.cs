/*
 * Builds the adapter's settings from exactly one of two sources: command-line options that name a
 * server URL and a credential-store target, or the server URL and API key environment variables.
 * Load parses the arguments first and rejects any mix of the two sources. It then either reads the
 * key from the credential store or takes it from the environment, and the diagnose flag works with
 * either source. Every rejected input surfaces as a SeltavanMcpStartupException, and the resulting
 * object exposes read-only values plus a ToString that leaves the key out.
 */
using System;
using System.Collections.Generic;
using PririDex.McpIntegration;

namespace PririDex.McpServer;

/// <summary>
/// Immutable adapter configuration. The Windows credential store is the preferred source; environment variables are advanced compatibility overrides.
/// Values are copied before validation and never replaced after construction.
/// </summary>
internal sealed class SeltavanMcpConfiguration
{
    internal const string ServerUrlOption = "--server-url";
    internal const string CredentialTargetOption = "--credential-target";
    internal const string DiagnoseOption = "--diagnose";
    internal const string ServerUrlVariable = "SELTAVAN_SERVER_URL";
    internal const string ApiKeyVariable = "SELTAVAN_LLM_API_KEY";

    private SeltavanMcpConfiguration(Uri serverUrl, string apiKey, string? credentialTarget, bool diagnosticMode, TimeSpan startupTimeout)
    {
        ServerUrl = serverUrl;
        ApiKey = apiKey;
        CredentialTarget = credentialTarget;
        DiagnosticMode = diagnosticMode;
        StartupTimeout = startupTimeout;
    }

    internal Uri ServerUrl { get; }

    /// <summary>
    /// Secret value. Do not log or include this property in diagnostics.
    /// </summary>
    internal string ApiKey { get; }

    internal string? CredentialTarget { get; }
    internal bool DiagnosticMode { get; }
    internal TimeSpan StartupTimeout { get; }

    /// <summary>
    /// Convenience overload with no command-line arguments, so it always takes the environment
    /// path; the Windows store is constructed but never consulted on that path.
    /// </summary>
    internal static SeltavanMcpConfiguration Load(Func<string, string?> getEnvironmentVariable) =>
        Load(Array.Empty<string>(), getEnvironmentVariable, new WindowsLlmCredentialStore());

    internal static SeltavanMcpConfiguration Load(
        IReadOnlyList<string> arguments,
        Func<string, string?> getEnvironmentVariable,
        ILlmCredentialStore credentialStore)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        ArgumentNullException.ThrowIfNull(credentialStore);
        // Parsing runs before any environment lookup, so a malformed, unknown or repeated option
        // fails first even when the environment would be complete.
        var options = ParseOptions(arguments);
        options.TryGetValue(ServerUrlOption, out string? optionServerUrl);
        options.TryGetValue(CredentialTargetOption, out string? optionTarget);
        bool diagnose = options.ContainsKey(DiagnoseOption);

        string? environmentUrl = getEnvironmentVariable(ServerUrlVariable);
        string? environmentKey = getEnvironmentVariable(ApiKeyVariable);

        // Option values are checked only against null because ParseOptions already rejects blank
        // values, while environment values count only when non-blank; a whitespace-only
        // SELTAVAN_LLM_API_KEY next to the options is ignored rather than reported as a conflict.
        // The --diagnose flag is not a source.
        bool commandSourcePresent = optionServerUrl is not null || optionTarget is not null;
        bool environmentPresent = !string.IsNullOrWhiteSpace(environmentUrl) || !string.IsNullOrWhiteSpace(environmentKey);
        if (commandSourcePresent && environmentPresent)
        {
            throw new SeltavanMcpStartupException(
                "--server-url/--credential-target cannot be combined with SELTAVAN_SERVER_URL/SELTAVAN_LLM_API_KEY. " +
                "Remove one complete configuration source.");
        }

        if (commandSourcePresent)
        {
            // The two options are required together, so --server-url alone leaves the target null
            // and fails here.
            if (string.IsNullOrWhiteSpace(optionServerUrl) || string.IsNullOrWhiteSpace(optionTarget))
            {
                throw new SeltavanMcpStartupException("--server-url and --credential-target must be supplied together.");
            }

            // The URL is normalized outside the try block, so an invalid URL reports its own
            // message and the credential store is never read.
            Uri serverUrl = NormalizeServerUrl(optionServerUrl, ServerUrlOption);
            try
            {
                LlmCredentialTarget.ValidateValue(optionTarget);
                string? storedKey = credentialStore.Read(optionTarget);
                if (string.IsNullOrWhiteSpace(storedKey))
                {
                    throw new SeltavanMcpStartupException(
                        "The target named by --credential-target is missing or empty. Deploy the LLM key again.");
                }

                // The store path records the target name, which ToString later shows as the
                // source; both paths use the same ten-second startup timeout.
                return new SeltavanMcpConfiguration(serverUrl, storedKey, optionTarget, diagnose, TimeSpan.FromSeconds(10));
            }
            catch (SeltavanMcpStartupException)
            {
                // The missing-key error thrown just above is rethrown unchanged so the broader
                // handler below does not rewrap it as a read failure.
                throw;
            }
            catch (Exception exception) when (
                exception is ArgumentException or System.PlatformNotSupportedException or
                    System.ComponentModel.Win32Exception)
            {
                // Failures of these three exception types become a startup error that keeps the
                // original as its inner exception; any other exception type propagates unchanged.
                throw new SeltavanMcpStartupException(
                    "The target named by --credential-target could not be read. Deploy the LLM key again.",
                    exception);
            }
        }

        // Reached only when neither option was given; the URL is checked before the key, so when
        // both are missing only the URL error is reported.
        if (string.IsNullOrWhiteSpace(environmentUrl))
        {
            throw new SeltavanMcpStartupException(
                "SELTAVAN_SERVER_URL is required for advanced environment configuration.");
        }

        if (string.IsNullOrWhiteSpace(environmentKey))
        {
            throw new SeltavanMcpStartupException(
                "SELTAVAN_LLM_API_KEY is required for advanced environment configuration.");
        }

        return new SeltavanMcpConfiguration(
            NormalizeServerUrl(environmentUrl, ServerUrlVariable), environmentKey, null, diagnose, TimeSpan.FromSeconds(10));
    }

    public override string ToString()
    {
        // The source shown is the store target name or the word environment, and the key value is
        // never formatted.
        string source = CredentialTarget is null ? "environment" : CredentialTarget;
        return $"{nameof(SeltavanMcpConfiguration)} {{ ServerUrl = {ServerUrl}, Source = {source}, DiagnosticMode = {DiagnosticMode}, ApiKey = [redacted] }}";
    }

    /// <summary>
    /// Accepts --diagnose as a bare flag and the two valued options as either name=value or name
    /// followed by value, matched ordinally; --server-url=U --credential-target T --diagnose yields
    /// three entries, with the flag stored as True.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseOptions(IReadOnlyList<string> arguments)
    {
        Dictionary<string, string> parsed = new(StringComparer.Ordinal);
        for (int index = 0; index < arguments.Count; index++)
        {
            string argument = arguments[index];
            if (string.Equals(argument, DiagnoseOption, StringComparison.Ordinal))
            {
                if (!parsed.TryAdd(DiagnoseOption, bool.TrueString))
                {
                    throw new SeltavanMcpStartupException($"Option '{DiagnoseOption}' was supplied more than once.");
                }

                continue;
            }

            string optionName;
            string value;
            int equalsIndex = argument.IndexOf('=');
            // Only an equals sign after the first character splits the argument, so one starting
            // with = is taken whole as a name and rejected; --diagnose=x splits to the name
            // --diagnose, which ValidateOptionName does not accept.
            if (equalsIndex > 0)
            {
                optionName = argument[..equalsIndex];
                ValidateOptionName(optionName);
                value = argument[(equalsIndex + 1)..];
            }
            else
            {
                optionName = argument;
                ValidateOptionName(optionName);
                if (index + 1 >= arguments.Count)
                {
                    throw new SeltavanMcpStartupException($"Option '{optionName}' requires a value.");
                }

                // The next argument is taken as the value whatever it looks like, so --server-url
                // --diagnose makes --diagnose the URL text.
                value = arguments[++index];
            }

            // Empty or whitespace values are rejected in both forms, e.g. --server-url= or
            // --credential-target followed by a blank argument.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new SeltavanMcpStartupException($"Option '{optionName}' requires a value.");
            }

            // Repeating a valued option is an error rather than last-one-wins.
            if (!parsed.TryAdd(optionName, value))
            {
                throw new SeltavanMcpStartupException($"Option '{optionName}' was supplied more than once.");
            }
        }

        return parsed;
    }

    private static void ValidateOptionName(string option)
    {
        // Ordinal comparison, so only the exact lowercase names pass; --diagnose is handled before
        // this check and never reaches it.
        if (option != ServerUrlOption && option != CredentialTargetOption)
        {
            throw new SeltavanMcpStartupException(
                "Unknown Seltavan MCP option. Supported options are --server-url, --credential-target, and --diagnose.");
        }
    }

    /// <summary>
    /// Converts an ArgumentException from origin normalization into a startup error naming
    /// whichever option or environment variable supplied the value.
    /// </summary>
    private static Uri NormalizeServerUrl(string serverUrl, string sourceName)
    {
        try
        {
            return LlmCredentialTarget.NormalizeServerOrigin(serverUrl);
        }
        catch (ArgumentException exception)
        {
            throw new SeltavanMcpStartupException(
                sourceName + " must be an absolute http/https URL without credentials, query, or fragment.", exception);
        }
    }
}
