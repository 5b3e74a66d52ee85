/*
 * Reads and rewrites Codex's config.toml as plain lines, without a TOML parser, to add, check or
 * drop one MCP server table. GetStatusAsync decides the state in a fixed order: installation, then
 * managed policy, then whether the table exists, then whether its lines equal what CreateTable
 * writes for the request. RegisterAsync and UnregisterAsync both run ChangeAsync. It asks
 * GetStatusAsync first and returns early when nothing has to change; otherwise it backs the file
 * up, splices the table out, appends it again when registering, and replaces the file through the
 * atomic file service with a check.
 */
using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Registers the Seltavan MCP adapter in Codex: a table [mcp_servers.seltavan] in config.toml of
/// the Codex home with the adapter as command and the server URL and credential target as args.
/// The rest of the file stays as it is; the file is backed up before each change. Codex reads the
/// file when it starts, so a change asks for a restart until Codex is opened from here.
/// </summary>
public sealed class CodexHostLlmRegistrationAdapter(
    ICodexHostInstallationLocator installationLocator,
    ICodexHomeResolver homeResolver,
    ICodexManagedPolicyReader policyReader,
    ICodexConfigurationBackupService backupService,
    ILlmAtomicFileService atomicFileService,
    ILlmProcessRunner processRunner) : ILlmClientRegistrationAdapter
{
    /// <summary>
    /// FindTable recognises the table only as a header line that reads "[mcp_servers.seltavan]"
    /// once surrounding whitespace is trimmed.
    /// </summary>
    internal const string ServerTable = "mcp_servers.seltavan";
    private readonly ICodexHostInstallationLocator _installationLocator = installationLocator ?? throw new ArgumentNullException(nameof(installationLocator));
    private readonly ICodexHomeResolver _homeResolver = homeResolver ?? throw new ArgumentNullException(nameof(homeResolver));
    private readonly ICodexManagedPolicyReader _policyReader = policyReader ?? throw new ArgumentNullException(nameof(policyReader));
    private readonly ICodexConfigurationBackupService _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));
    private readonly ILlmAtomicFileService _atomicFileService = atomicFileService ?? throw new ArgumentNullException(nameof(atomicFileService));
    private readonly ILlmProcessRunner _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
    /// <summary>
    /// Set by every successful write in ChangeAsync and cleared only by a successful LaunchAsync.
    /// It lives only in this instance, so a new adapter reports Registered rather than
    /// RestartRequired for the same file.
    /// </summary>
    private bool _restartPending;

    public string ClientId => "codex";

    public string DisplayName => "Codex";

    /// <summary>
    /// Resolved on every access, so the backup, the read and the write in one ChangeAsync each
    /// resolve the Codex home again.
    /// </summary>
    private string ConfigurationPath => Path.Combine(_homeResolver.Resolve(), "config.toml");

    public async Task<LlmClientRegistrationStatus> GetStatusAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        CodexHostInstallations installations = await _installationLocator.FindAsync(cancellationToken);
        // Checked before policy and file contents, so a missing Codex outranks every other state;
        // it is the only status built here with canLaunch false.
        if (installations.Installations.Count == 0)
        {
            return Status(LlmClientRegistrationState.NotInstalled, false, "Codex is not installed.");
        }

        // Policy is read before the file, so BlockedByPolicy is reported even when the table is
        // already present.
        if (await _policyReader.GetStateAsync(request, cancellationToken) == CodexManagedPolicyState.Blocked)
        {
            return Status(LlmClientRegistrationState.BlockedByPolicy, true, "A managed Codex configuration does not allow the Seltavan MCP server.");
        }

        // A missing config.toml gives no lines, which leads to NotRegistered below.
        List<string> lines = await ReadLinesAsync(cancellationToken);
        (int start, int end) = FindTable(lines);
        if (start < 0)
        {
            return Status(LlmClientRegistrationState.NotRegistered, true, "Seltavan is not registered in Codex.");
        }

        // The range runs from the header to the next header, so blank lines before that header are
        // dropped and the other lines trimmed. The table CreateTable wrote, followed by a blank
        // line, still matches. An extra key such as "enabled = true", a comment line or a changed
        // argument gives RepairRequired.
        IEnumerable<string> present = lines.Skip(start).Take(end - start).Select(line => line.Trim()).Where(line => line.Length > 0);
        if (!present.SequenceEqual(CreateTable(request)))
        {
            return Status(LlmClientRegistrationState.RepairRequired, true, "The Seltavan entry points to another adapter, server or key.");
        }

        // Only a matching table reaches here; RestartRequired is reported only while this instance
        // has written the file and no launch from here has followed.
        return _restartPending
            ? Status(LlmClientRegistrationState.RestartRequired, true, "Restart Codex to load the registration.", restartRequired: true)
            : Status(LlmClientRegistrationState.Registered, true, "Seltavan is registered in Codex.");
    }

    public Task<LlmClientRegistrationResult> RegisterAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
        => ChangeAsync(request, register: true, cancellationToken);

    public Task<LlmClientRegistrationResult> UnregisterAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
        => ChangeAsync(request, register: false, cancellationToken);

    public async Task<LlmClientLaunchResult> LaunchAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
    {
        CodexHostInstallations installations = await _installationLocator.FindAsync(cancellationToken);
        // Only the first located installation is started; when none is found or the start fails,
        // the pending restart stays set.
        string? executable = installations.Installations.FirstOrDefault()?.ExecutablePath;
        if (executable is null || !await _processRunner.StartDetachedAsync(executable, cancellationToken))
        {
            return new LlmClientLaunchResult(false, "Codex could not be started.");
        }

        // Codex reads the file on start, so a launch from here clears the pending restart.
        _restartPending = false;
        return new LlmClientLaunchResult(true, "Codex was started.");
    }

    private async Task<LlmClientRegistrationResult> ChangeAsync(LlmClientRegistrationRequest request, bool register, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Status comes first, so the NotInstalled, blocked and already-matching cases return
        // without a backup and without touching the file.
        LlmClientRegistrationStatus status = await GetStatusAsync(request, cancellationToken);
        if (status.State is LlmClientRegistrationState.NotInstalled or LlmClientRegistrationState.BlockedByPolicy)
        {
            return new LlmClientRegistrationResult(false, status.State, false, status.Message);
        }

        // For a register, Registered and RestartRequired count as done, while NotRegistered and
        // RepairRequired go on to a rewrite. For an unregister, only NotRegistered is skipped, so
        // a mismatching table is removed as well.
        bool unchanged = register ? status.State is LlmClientRegistrationState.Registered or LlmClientRegistrationState.RestartRequired
            : status.State == LlmClientRegistrationState.NotRegistered;
        if (unchanged)
        {
            return new LlmClientRegistrationResult(true, status.State, status.RestartRequired, status.Message);
        }

        // The backup is taken before the lines are read again; if it fails, the method returns
        // Error and config.toml is not written.
        LlmAtomicFileResult backup = await _backupService.CreateAsync(ConfigurationPath, cancellationToken);
        if (!backup.Success)
        {
            return new LlmClientRegistrationResult(false, LlmClientRegistrationState.Error, false, backup.Message);
        }

        // The lines are read again here rather than reused from GetStatusAsync. The whole old
        // range is removed whether it matched or not, including comment or blank lines that sit
        // between the table and the next header.
        List<string> lines = await ReadLinesAsync(cancellationToken);
        (int start, int end) = FindTable(lines);
        if (start >= 0)
        {
            lines.RemoveRange(start, end - start);
        }

        if (register)
        {
            // The blank separator is added only when the last remaining line has content. For
            // example, "a", "", followed by the old table, shrinks to "a", "" after removal, so no
            // second blank line is added.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
            {
                lines.Add(string.Empty);
            }

            lines.AddRange(CreateTable(request));
        }

        // The text is joined with the platform newline and ends with one. The predicate splits the
        // content again, tolerating CRLF, and compares (Start >= 0) with register: it is true when
        // the table is present after a register or absent after an unregister.
        LlmAtomicFileResult written = await _atomicFileService.ReplaceTextAsync(ConfigurationPath,
            string.Join(Environment.NewLine, lines) + Environment.NewLine,
            content => FindTable(content.Split('\n').Select(line => line.TrimEnd('\r')).ToList()).Start >= 0 == register,
            cancellationToken);
        if (!written.Success)
        {
            return new LlmClientRegistrationResult(false, LlmClientRegistrationState.Error, false, written.Message);
        }

        // Both directions set the flag and report restartRequired true, because a running Codex
        // keeps the configuration it loaded at start.
        _restartPending = true;
        return new LlmClientRegistrationResult(true,
            register ? LlmClientRegistrationState.RestartRequired : LlmClientRegistrationState.NotRegistered, true,
            register ? "Seltavan was registered in Codex." : "The Seltavan registration was removed from Codex.");
    }

    /// <summary>
    /// File.ReadAllLinesAsync splits on CR, LF and CRLF, so the lines carry no line endings.
    /// </summary>
    private async Task<List<string>> ReadLinesAsync(CancellationToken cancellationToken)
        => File.Exists(ConfigurationPath) ? [.. await File.ReadAllLinesAsync(ConfigurationPath, cancellationToken)] : [];

    /// <summary>The lines of the Seltavan table: its header up to the next table header (or the end).</summary>
    private static (int Start, int End) FindTable(List<string> lines)
    {
        // Only the first line that equals the header after trimming is used.
        int start = lines.FindIndex(line => line.Trim() == "[" + ServerTable + "]");
        if (start < 0)
        {
            return (-1, -1);
        }

        // Any later line that starts with '[' after leading whitespace ends the range; with none,
        // it runs to the end. For example, a header at index 4 and the next '[' at index 7 give
        // (4, 7), which is three lines.
        int end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith('['));
        return (start, end < 0 ? lines.Count : end);
    }

    private static string[] CreateTable(LlmClientRegistrationRequest request) =>
    [
        "[" + ServerTable + "]",
        "command = " + TomlString(request.McpExecutablePath),
        "args = [" + string.Join(", ", new[] { "--server-url", request.ServerUrl.AbsoluteUri, "--credential-target", request.CredentialTarget }.Select(TomlString)) + "]",
    ];

    /// <summary>A TOML basic string: backslash and quote escaped.</summary>
    private static string TomlString(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Every status is stamped with this adapter's ClientId and DisplayName, so the coordinator can
    /// match it back to the adapter.
    /// </summary>
    private LlmClientRegistrationStatus Status(LlmClientRegistrationState state, bool canLaunch, string message, bool restartRequired = false)
        => new(ClientId, DisplayName, state, restartRequired, canLaunch, message);
}
