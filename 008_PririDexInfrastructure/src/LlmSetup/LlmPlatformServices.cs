/*
 * Supplies Windows platform services for LLM setup: a per-user installation GUID kept on disk,
 * fixed desktop-integration support flags, the entry assembly version, resolved profile folders,
 * and the status of the MCP adapter executable that ships beside the application. The environment
 * object is the shared source of paths. The installation ID provider builds its file path from
 * LocalApplicationDataDirectory, and the executable locator builds its path from
 * InstallationDirectory. So an isolated profile root moves the ID file but not the adapter lookup.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PririDex.Infrastructure.LlmSetup
{

/// <summary>
/// Provides services for Windows LLM installation ID operations.
/// </summary>
public sealed class WindowsLlmClientInstallationIdProvider(
    ILlmDesktopEnvironment environment,
    ILlmAtomicFileService atomicFileService) :
    ILlmClientInstallationIdProvider
{
    private const string InstallationIdFileName = "installation-id";

    private readonly ILlmDesktopEnvironment _environment = environment ?? throw new ArgumentNullException(nameof(environment));

    private readonly ILlmAtomicFileService _atomicFileService =
        atomicFileService ?? throw new ArgumentNullException(nameof(atomicFileService));

    /// <summary>
    /// Serializes the read-then-create sequence so that two concurrent callers on this instance
    /// cannot each generate and write a different GUID. The gate belongs to the instance, so
    /// separate provider instances are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _creationGate = new(1, 1);


/// <summary>
/// Gets an async installation ID.
/// </summary>
public async Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken = default)
    {
        await this._creationGate.WaitAsync(cancellationToken);
        try
        {
            string path = GetInstallationIdPath();
            // ReadAsync turns a missing file, unparsable text and the all-zero GUID into
            // Guid.Empty, so any of these cases leads to a new ID being created and written.
            Guid existing = await ReadAsync(path, cancellationToken);
            if (existing != Guid.Empty)
                return existing;

            Guid created = Guid.NewGuid();
            // The "D" format writes the hyphenated 36-character form, which ReadAsync and
            // IsValidContent both parse with the same format, so the stored value round-trips on
            // later calls.
            LlmAtomicFileResult result = await _atomicFileService.ReplaceTextAsync(
                path,
                created.ToString("D"),
                IsValidContent,
                cancellationToken);
            // A failed write throws instead of returning the unsaved GUID, which would otherwise
            // differ from the one produced by the next call.
            if (!result.Success)
                throw new InvalidOperationException(
                    "The client installation identifier could not be persisted.");

            return created;
        }
        finally
        {
            // Released in finally so that a cancelled or failed read or write does not leave the
            // gate held and block every later call.
            this._creationGate.Release();
        }
    }

    private string GetInstallationIdPath()
    {
        string root = Path.Combine(
            this._environment.LocalApplicationDataDirectory,
            "PririDex",
            "LlmApi");
        return Path.GetFullPath(Path.Combine(root, InstallationIdFileName));
    }

    private static async Task<Guid> ReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return Guid.Empty;

        string content = await File.ReadAllTextAsync(path, cancellationToken);
        // Trims surrounding whitespace, such as a trailing newline, before the strict format
        // parse; the empty GUID is rejected like unparsable text.
        return Guid.TryParseExact(content.Trim(), "D", out Guid parsed) && parsed != Guid.Empty
            ? parsed
            : Guid.Empty;
    }

    private static bool IsValidContent(string content) =>
        Guid.TryParseExact(content.Trim(), "D", out Guid parsed)
        && parsed != Guid.Empty;
}


/// <summary>
/// Provides services for Windows LLM desktop integration management.
/// </summary>
public sealed class WindowsLlmDesktopIntegrationSupport : ILlmDesktopIntegrationSupport
{

/// <summary>
/// Gets the is supported.
/// </summary>
public bool IsSupported => true;

}


/// <summary>
/// Provides services for Unsupported LLM desktop integration management.
/// </summary>
public sealed class UnsupportedLlmDesktopIntegrationSupport : ILlmDesktopIntegrationSupport
{

/// <summary>
/// Gets the is supported.
/// </summary>
public bool IsSupported => false;

}


/// <summary>
/// Provides services for Entry assembly LLM client version management.
/// </summary>
public sealed class EntryAssemblyLlmClientVersionProvider : ILlmClientVersionProvider
{

/// <summary>
/// Gets the current version.
/// </summary>
public string CurrentVersion
    {
        get
        {
            Assembly? assembly = Assembly.GetEntryAssembly();
            // Returns an empty string when no entry assembly is available or it has no version;
            // otherwise returns the four-part form such as 1.2.0.0.
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}


/// <summary>
/// Provides services for Windows LLM desktop environment management.
/// </summary>
public sealed class WindowsLlmDesktopEnvironment : ILlmDesktopEnvironment
{
    /// <summary>
    /// Resolves every folder once at construction and throws on non-Windows platforms; an optional
    /// root redirects the profile folders under a fixed subfolder.
    /// </summary>
    public WindowsLlmDesktopEnvironment(string? isolatedProfileRoot = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "LLM desktop integration is supported only on Windows.");

        // The installation directory always comes from the process base directory, even when the
        // profile is isolated.
        this.InstallationDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        // A null, empty or whitespace root falls back to the real user folders.
        if (string.IsNullOrWhiteSpace(isolatedProfileRoot))
        {
            this.IsProfileIsolated = false;
            this.RoamingApplicationDataDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            this.LocalApplicationDataDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            this.UserProfileDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile);
        }
        else
        {
            this.IsProfileIsolated = true;
            // For a root of D:\t, the profile is D:\t\LlmSetupProfile, with Roaming and Local
            // beneath it. A relative root is resolved against the current directory.
            string root = Path.GetFullPath(isolatedProfileRoot);
            this.UserProfileDirectory = Path.Combine(root, "LlmSetupProfile");
            this.RoamingApplicationDataDirectory = Path.Combine(this.UserProfileDirectory, "Roaming");
            this.LocalApplicationDataDirectory = Path.Combine(this.UserProfileDirectory, "Local");
        }
        this.MachineName = Environment.MachineName;
    }

    public bool IsProfileIsolated { get; }
    public string InstallationDirectory { get; }
    public string RoamingApplicationDataDirectory { get; }
    public string LocalApplicationDataDirectory { get; }
    public string UserProfileDirectory { get; }
    public string MachineName { get; }
}


/// <summary>
/// Provides services for Windows LLM MCP executable locator management.
/// </summary>
public sealed class WindowsLlmMcpExecutableLocator(ILlmDesktopEnvironment environment) :
     ILlmMcpExecutableLocator
{
    private const string McpDirectoryName = "McpServer";
    private const string McpExecutableName = "PririDex.McpServer.exe";

    private readonly ILlmDesktopEnvironment _environment = environment ?? throw new ArgumentNullException(nameof(environment));


/// <summary>
/// Gets a async status.
/// </summary>
public Task<LlmMcpExecutableStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here; the rest runs synchronously and returns an already
        // completed task.
        cancellationToken.ThrowIfCancellationRequested();
        string path;
        try
        {
            // GetFullPath can throw on a malformed combined path; any exception here becomes an
            // Error status with no path.
            path = Path.GetFullPath(Path.Combine(
                this._environment.InstallationDirectory,
                McpDirectoryName,
                McpExecutableName));
        }
        catch (Exception)
        {
            return Task.FromResult(new LlmMcpExecutableStatus(
                LlmMcpExecutableState.Error,
                null,
                null,
                "The installed Seltavan MCP adapter path is invalid."));
        }

        // A missing file still reports the computed path, so the message can be matched to the
        // location that was checked.
        if (!File.Exists(path))
        {
            return Task.FromResult(new LlmMcpExecutableStatus(
                LlmMcpExecutableState.Missing,
                path,
                null,
                "The installed Seltavan MCP adapter is missing. Repair the CalmeLor setup."));
        }

        try
        {
            // FileVersion comes from the file's version resource; a null or blank value is stored
            // as null in the status.
            string? version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            return Task.FromResult(new LlmMcpExecutableStatus(
                LlmMcpExecutableState.Ready,
                path,
                string.IsNullOrWhiteSpace(version) ? null : version,
                "The installed Seltavan MCP adapter is ready."));
        }
        catch (Exception)
        {
            // When the file exists but cannot be read, the path is kept in the status and the
            // version is left null.
            return Task.FromResult(new LlmMcpExecutableStatus(
                LlmMcpExecutableState.Error,
                path,
                null,
                "The installed Seltavan MCP adapter could not be inspected."));
        }
    }
}

}
