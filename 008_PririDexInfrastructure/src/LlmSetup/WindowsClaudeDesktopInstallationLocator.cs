using Microsoft.Win32;
using System.Security;

namespace PririDex.Infrastructure.LlmSetup;

/// <summary>
/// Locates the installed Claude Desktop application on Windows.
/// </summary>
public sealed class WindowsClaudeDesktopInstallationLocator : IClaudeDesktopInstallationLocator
{
	private const string ClientIdValue = "claude-desktop";
	private const string DisplayNameValue = "Claude Desktop";
	private const string PackageRepositoryKeyPath = @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
	private const string PackageIdentitySuffix = "__pzs8sxrjxfjjc";

	private readonly ILlmDesktopEnvironment _environment;
	private readonly ILlmApplicationDiscovery _applicationDiscovery;
	/// <summary>
	/// Stands in for the registry package read. The two-argument constructor passes
	/// ReadPackagedExecutablePaths.
	/// </summary>
	private readonly Func<IReadOnlyList<string>> _packagedExecutablePathReader;

	/// <summary>
	/// Initializes a new instance of the <see cref="WindowsClaudeDesktopInstallationLocator" /> class.
	/// </summary>
	/// <param name="environment">The effective Windows profile environment.</param>
	/// <param name="applicationDiscovery">The bounded application path resolver.</param>
	public WindowsClaudeDesktopInstallationLocator(
		ILlmDesktopEnvironment environment,
		ILlmApplicationDiscovery applicationDiscovery)
		: this(environment, applicationDiscovery, ReadPackagedExecutablePaths)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="WindowsClaudeDesktopInstallationLocator" /> class.
	/// </summary>
	/// <param name="environment">The effective Windows profile environment.</param>
	/// <param name="applicationDiscovery">The bounded application path resolver.</param>
	/// <param name="packagedExecutablePathReader">A read-only reader for exact registered Claude package identities.</param>
	public WindowsClaudeDesktopInstallationLocator(
		ILlmDesktopEnvironment environment,
		ILlmApplicationDiscovery applicationDiscovery,
		Func<IReadOnlyList<string>> packagedExecutablePathReader)
	{
		ArgumentNullException.ThrowIfNull(environment);
		ArgumentNullException.ThrowIfNull(applicationDiscovery);
		ArgumentNullException.ThrowIfNull(packagedExecutablePathReader);
		_environment = environment;
		_applicationDiscovery = applicationDiscovery;
		_packagedExecutablePathReader = packagedExecutablePathReader;
	}

	/// <summary>
	/// Searches registered and canonical Claude Desktop paths without starting the application.
	/// </summary>
	/// <param name="cancellationToken">A token that cancels bounded path interrogation.</param>
	/// <returns>The discovery result.</returns>
	public Task<LlmDiscoveredApplication> FindAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		List<string> candidates = [];
		// Registry candidates are read only on Windows and outside isolated profiles. The fixed
		// per-user paths below are added in every case.
		if (OperatingSystem.IsWindows() && !_environment.IsProfileIsolated)
		{
			AddRegisteredAppPaths(candidates);
			candidates.AddRange(_packagedExecutablePathReader());
		}

		candidates.Add(Path.Combine(_environment.LocalApplicationDataDirectory, "AnthropicClaude", "claude.exe"));
		candidates.Add(Path.Combine(_environment.LocalApplicationDataDirectory, "Programs", "Claude", "Claude.exe"));
		candidates.Add(Path.Combine(_environment.LocalApplicationDataDirectory, "Programs", DisplayNameValue, "Claude.exe"));

		// Duplicates are removed case-insensitively, keeping the first occurrence. The order
		// stays: App Paths, then packages, then the fixed paths.
		LlmApplicationDiscoveryRequest request = new(
			ClientIdValue,
			DisplayNameValue,
			candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
		return _applicationDiscovery.FindAsync(request, cancellationToken);
	}

	// Package identity is the registry subkey name. It avoids guessing the
	// display-name family while still reading only an exact Claude package.
	private static IReadOnlyList<string> ReadPackagedExecutablePaths()
	{
		if (!OperatingSystem.IsWindows())
		{
			return [];
		}

		List<string> paths = [];
		// Both views can list the same package, so the same path can be added twice. FindAsync
		// removes the duplicates.
		foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
		{
			// A failure in one view is caught and the other view is still read. Paths already
			// added are kept.
			try
			{
				using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
				using RegistryKey? packages = root.OpenSubKey(PackageRepositoryKeyPath, writable: false);
				if (packages is null)
				{
					continue;
				}

				foreach (string name in packages.GetSubKeyNames())
				{
					// Only subkeys that start with "Claude_" and end with the package identity
					// suffix are opened. Both checks ignore case.
					if (!name.StartsWith("Claude_", StringComparison.OrdinalIgnoreCase)
						|| !name.EndsWith(PackageIdentitySuffix, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					using RegistryKey? package = packages.OpenSubKey(name, writable: false);
					// A missing or non-string PackageRootFolder value is skipped.
					string? packageRoot = package?.GetValue("PackageRootFolder") as string;
					if (packageRoot is not null && TryNormalizeRegisteredPath(packageRoot, out string normalizedRoot))
					{
						paths.Add(Path.Combine(normalizedRoot, "app", "Claude.exe"));
					}
				}
			}
			catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
			{
				// Claude remains first-class through its normal per-user install and store paths.
			}
		}

		return paths;
	}

	// App Paths can be registered under the current user or the local machine.
	// Both fixed hives are read in both registry views.
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static void AddRegisteredAppPaths(List<string> candidates)
	{
		// The four hive and view combinations are each read in their own try. One denied read does
		// not stop the others.
		RegistryHive[] hives = { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
		foreach (RegistryHive hive in hives)
		{
			foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
			{
				try
				{
					using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
					using RegistryKey? appPath = root.OpenSubKey(
						@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\claude.exe",
						writable: false);
					// GetValue(null) reads the key's default value, which holds the executable
					// path.
					string? registeredPath = appPath?.GetValue(null) as string;
					if (registeredPath is not null && TryNormalizeRegisteredPath(registeredPath, out string normalized))
					{
						candidates.Add(normalized);
					}
				}
				catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
				{
					// Registry discovery is an optimization over canonical paths.
				}
			}
		}
	}

	private static bool TryNormalizeRegisteredPath(string registeredPath, out string normalized)
	{
		normalized = string.Empty;
		// Whitespace is trimmed first, then quotes. For example, '  "C:\Apps\claude.exe" ' becomes
		// C:\Apps\claude.exe.
		string candidate = registeredPath.Trim().Trim('"');
		// Relative and drive-relative forms such as "C:claude.exe" or "\claude.exe" are rejected,
		// so nothing is resolved against the current directory.
		if (!Path.IsPathFullyQualified(candidate))
		{
			return false;
		}

		try
		{
			// Collapses "." and ".." segments, so equivalent spellings compare equal in the
			// duplicate removal.
			normalized = Path.GetFullPath(candidate);
			return true;
		}
		catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
		{
			return false;
		}
	}
}
