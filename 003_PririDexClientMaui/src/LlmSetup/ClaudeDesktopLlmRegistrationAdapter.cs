/*
 * GetStatusAsync checks, in order, installation, the local-MCP policy, whether the configuration
 * can be read, whether the entry is present and whether it equals the entry built from the
 * request; the first check that fails decides the state. Registering and unregistering both go
 * through ChangeAsync, which repeats that check, skips writing when the file already has the
 * wanted result, and otherwise edits only mcpServers before replacing the file through the atomic
 * file service. The pending restart lives only in this instance: a successful write sets it and a
 * successful launch clears it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Registers the Seltavan MCP adapter in Claude Desktop: an entry "seltavan" under "mcpServers" in
/// claude_desktop_config.json (roaming profile, Claude folder) that starts the adapter with the
/// server URL and the credential target. Other entries and settings of the file are kept. Claude
/// Desktop reads the file at start, so a change asks for a restart until the client is opened from
/// here.
/// </summary>
public sealed class ClaudeDesktopLlmRegistrationAdapter(
    IClaudeDesktopInstallationLocator installationLocator,
    IClaudeDesktopPolicyReader policyReader,
    ILlmDesktopEnvironment environment,
    ILlmAtomicFileService atomicFileService,
    ILlmProcessRunner processRunner) : ILlmClientRegistrationAdapter
{
    private const string ServerEntryName = "seltavan";
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly IClaudeDesktopInstallationLocator _installationLocator = installationLocator ?? throw new ArgumentNullException(nameof(installationLocator));
    private readonly IClaudeDesktopPolicyReader _policyReader = policyReader ?? throw new ArgumentNullException(nameof(policyReader));
    private readonly ILlmDesktopEnvironment _environment = environment ?? throw new ArgumentNullException(nameof(environment));
    private readonly ILlmAtomicFileService _atomicFileService = atomicFileService ?? throw new ArgumentNullException(nameof(atomicFileService));
    private readonly ILlmProcessRunner _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
    /// <summary>
    /// Not persisted, so a new instance reports Registered for an entry that matches.
    /// </summary>
    private bool _restartPending;

    public string ClientId => "claude-desktop";

    public string DisplayName => "Claude Desktop";

    /// <summary>
    /// Rebuilt from the environment on every access as {roaming}/Claude/claude_desktop_config.json.
    /// </summary>
    private string ConfigurationPath => Path.Combine(_environment.RoamingApplicationDataDirectory, "Claude", "claude_desktop_config.json");

    public async Task<LlmClientRegistrationStatus> GetStatusAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        LlmDiscoveredApplication application = await _installationLocator.FindAsync(cancellationToken);
        // An empty executable path from the locator counts as not installed.
        if (string.IsNullOrEmpty(application.ExecutablePath))
        {
            return Status(LlmClientRegistrationState.NotInstalled, false, "Claude Desktop is not installed.");
        }

        // The policy is checked before the file, so a blocked client is reported even when its
        // configuration is broken.
        if (await _policyReader.GetStateAsync(cancellationToken) == ClaudeDesktopLocalMcpPolicyState.Disabled)
        {
            return Status(LlmClientRegistrationState.BlockedByPolicy, true, "A policy turns off local MCP servers in Claude Desktop.");
        }

        JsonObject? configuration = await ReadConfigurationAsync(cancellationToken);
        if (configuration is null)
        {
            return Status(LlmClientRegistrationState.Error, true, "The Claude Desktop configuration cannot be read.");
        }

        // A missing mcpServers object and a missing entry both end here, because the
        // null-conditional indexers yield null.
        if (configuration["mcpServers"]?[ServerEntryName] is not JsonNode entry)
        {
            return Status(LlmClientRegistrationState.NotRegistered, true, "Seltavan is not registered in Claude Desktop.");
        }

        // DeepEquals compares the command and the four args in order, so a changed adapter path,
        // server URL or credential target, or any extra property in the entry, counts as needing
        // repair.
        if (!JsonNode.DeepEquals(entry, CreateEntry(request)))
        {
            return Status(LlmClientRegistrationState.RepairRequired, true, "The Seltavan entry points to another adapter, server or key.");
        }

        // A matching entry reads as RestartRequired only while this instance has written it and
        // has not yet launched the client.
        return _restartPending
            ? Status(LlmClientRegistrationState.RestartRequired, true, "Restart Claude Desktop to load the registration.", restartRequired: true)
            : Status(LlmClientRegistrationState.Registered, true, "Seltavan is registered in Claude Desktop.");
    }

    public Task<LlmClientRegistrationResult> RegisterAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
        => ChangeAsync(request, register: true, cancellationToken);

    public Task<LlmClientRegistrationResult> UnregisterAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
        => ChangeAsync(request, register: false, cancellationToken);

    public async Task<LlmClientLaunchResult> LaunchAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
    {
        LlmDiscoveredApplication application = await _installationLocator.FindAsync(cancellationToken);
        if (!await _processRunner.StartDetachedAsync(application.ExecutablePath, cancellationToken))
        {
            return new LlmClientLaunchResult(false, "Claude Desktop could not be started.");
        }

        // The newly started client reads the current file, so no restart is pending anymore.
        _restartPending = false;
        return new LlmClientLaunchResult(true, "Claude Desktop was started.");
    }

    private async Task<LlmClientRegistrationResult> ChangeAsync(LlmClientRegistrationRequest request, bool register, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        LlmClientRegistrationStatus status = await GetStatusAsync(request, cancellationToken);
        // In these states nothing can be written: the client is missing, a policy blocks it, or
        // the file is not a JSON object.
        if (status.State is LlmClientRegistrationState.NotInstalled or LlmClientRegistrationState.BlockedByPolicy or LlmClientRegistrationState.Error)
        {
            return new LlmClientRegistrationResult(false, status.State, false, status.Message);
        }

        // Example: registering writes when the state is NotRegistered or RepairRequired;
        // unregistering writes when it is Registered, RestartRequired or RepairRequired.
        bool unchanged = register ? status.State is LlmClientRegistrationState.Registered or LlmClientRegistrationState.RestartRequired
            : status.State == LlmClientRegistrationState.NotRegistered;
        if (unchanged)
        {
            return new LlmClientRegistrationResult(true, status.State, status.RestartRequired, status.Message);
        }

        // Unreadable files were turned away above as Error, so this read yields an object; reading
        // again uses the file as it is now.
        JsonObject configuration = (await ReadConfigurationAsync(cancellationToken))!;
        // A missing mcpServers value, or one that is not an object, is replaced by an empty
        // object.
        JsonObject servers = configuration["mcpServers"] as JsonObject ?? [];
        configuration["mcpServers"] = servers;
        if (register)
        {
            servers[ServerEntryName] = CreateEntry(request);
        }
        else
        {
            servers.Remove(ServerEntryName);
        }

        // The whole document is written back indented, so other servers and settings carried in
        // the parsed object are kept; IsJsonObject is handed to the file service along with the
        // text.
        LlmAtomicFileResult written = await _atomicFileService.ReplaceTextAsync(
            ConfigurationPath, configuration.ToJsonString(WriteOptions), IsJsonObject, cancellationToken);
        if (!written.Success)
        {
            return new LlmClientRegistrationResult(false, LlmClientRegistrationState.Error, false, written.Message);
        }

        // Both directions set the restart flag because a running client still holds the old entry;
        // unregistering reports NotRegistered with restartRequired set.
        _restartPending = true;
        return new LlmClientRegistrationResult(true,
            register ? LlmClientRegistrationState.RestartRequired : LlmClientRegistrationState.NotRegistered, true,
            register ? "Seltavan was registered in Claude Desktop." : "The Seltavan registration was removed from Claude Desktop.");
    }

    /// <summary>The configuration as a JSON object; an absent file is an empty one, an unreadable one null.</summary>
    private async Task<JsonObject?> ReadConfigurationAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(ConfigurationPath))
        {
            // An absent file counts as an empty configuration, so the first registration creates
            // it.
            return [];
        }

        try
        {
            // Valid JSON that is not an object, such as an array, also yields null through the
            // as-cast.
            return JsonNode.Parse(await File.ReadAllTextAsync(ConfigurationPath, cancellationToken)) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Claude Desktop runs command with args, which pass the server URL and the credential target
    /// as two option pairs.
    /// </summary>
    private static JsonObject CreateEntry(LlmClientRegistrationRequest request) => new()
    {
        ["command"] = request.McpExecutablePath,
        ["args"] = new JsonArray("--server-url", request.ServerUrl.AbsoluteUri, "--credential-target", request.CredentialTarget),
    };

    private static bool IsJsonObject(string content)
    {
        try
        {
            return JsonNode.Parse(content) is JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// canLaunch is false only for NotInstalled.
    /// </summary>
    private LlmClientRegistrationStatus Status(LlmClientRegistrationState state, bool canLaunch, string message, bool restartRequired = false)
        => new(ClientId, DisplayName, state, restartRequired, canLaunch, message);
}
