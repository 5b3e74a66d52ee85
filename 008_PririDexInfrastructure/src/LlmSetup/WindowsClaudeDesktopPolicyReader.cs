using Microsoft.Win32;
using System.Security;

namespace PririDex.Infrastructure.LlmSetup;

/// <summary>
/// Reads Claude Desktop's local Developer Mode MCP policy from Windows Registry.
/// </summary>
public sealed class WindowsClaudeDesktopPolicyReader : IClaudeDesktopPolicyReader
{
	private const string PolicyKeyPath = @"SOFTWARE\Policies\Claude";
	private const string LocalMcpPolicyValue = "isLocalDevMcpEnabled";

	/// <summary>
	/// Reads the effective local policy with bounded registry operations.
	/// </summary>
	/// <param name="cancellationToken">A token that cancels before registry interrogation starts.</param>
	/// <returns>The policy state; permission or I/O failures return <see cref="ClaudeDesktopLocalMcpPolicyState.Unknown" />.</returns>
	public Task<ClaudeDesktopLocalMcpPolicyState> GetStateAsync(CancellationToken cancellationToken = default)
	{
		// Cancellation is checked only once, before any registry read.
		cancellationToken.ThrowIfCancellationRequested();
		if (!OperatingSystem.IsWindows())
		{
			return Task.FromResult(ClaudeDesktopLocalMcpPolicyState.Unknown);
		}

		try
		{
			// A usable machine-wide value always wins. The per-user value is read only when the
			// machine value is missing or unusable.
			int? machineValue = ReadPolicy(RegistryHive.LocalMachine);
			if (machineValue is not null)
			{
				return Task.FromResult(MapPolicy(machineValue.Value));
			}

			int? userValue = ReadPolicy(RegistryHive.CurrentUser);
			// With no usable value in either hive, the result is Enabled, not Unknown.
			return Task.FromResult(userValue is null ? ClaudeDesktopLocalMcpPolicyState.Enabled : MapPolicy(userValue.Value));
		}
		catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
		{
			return Task.FromResult(ClaudeDesktopLocalMcpPolicyState.Unknown);
		}
	}

	// Values that are missing, not integers or outside the int range are treated as unset.
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static int? ReadPolicy(RegistryHive hive)
	{
		using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
		using RegistryKey? policy = root.OpenSubKey(PolicyKeyPath, writable: false);
		object? value = policy?.GetValue(LocalMcpPolicyValue);
		// A DWORD reads as int and a QWORD as long. Strings such as "0" count as unset.
		return value switch
		{
			int integer => integer,
			long integer when integer is >= int.MinValue and <= int.MaxValue => (int)integer,
			_ => null
		};
	}

	/// <summary>
	/// Only 0 disables. Any other integer, such as 2 or -1, counts as enabled.
	/// </summary>
	private static ClaudeDesktopLocalMcpPolicyState MapPolicy(int value) =>
		value == 0 ? ClaudeDesktopLocalMcpPolicyState.Disabled : ClaudeDesktopLocalMcpPolicyState.Enabled;
}
