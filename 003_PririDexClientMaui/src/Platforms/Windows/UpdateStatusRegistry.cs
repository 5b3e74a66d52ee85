using Microsoft.Win32;

namespace PririDex.ClientMaui.Platforms.Windows;

/// <summary>The installer's last reported status for an update attempt.</summary>
internal sealed record UpdateInstallerStatus(string? AttemptId, string? Version, string? Step, string? Error, string? Timestamp);

/// <summary>
/// What the installer records in the current user's registry under the product key: the install
/// folder and the status of the latest update attempt. Off Windows there is no registry, and both
/// reads report "not available" (null).
/// </summary>
internal static class UpdateStatusRegistry
{
    private const string ProductKeyPath = @"Software\calveMex Business Solutions\PririDex";
    private const string StatusKeyPath = ProductKeyPath + @"\UpdateStatus";

    /// <summary>The client's install folder, or null when none is recorded or readable.</summary>
    internal static string? TryReadInstallDir()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(ProductKeyPath);
            return key?.GetValue("InstallDir") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The installer status of the latest attempt, or null when none is recorded or readable.</summary>
    internal static UpdateInstallerStatus? TryRead()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(StatusKeyPath);
            if (key is null)
            {
                return null;
            }

            return new UpdateInstallerStatus(
                key.GetValue("AttemptId") as string,
                key.GetValue("Version") as string,
                key.GetValue("Step") as string,
                key.GetValue("Error") as string,
                key.GetValue("Timestamp") as string);
        }
        catch
        {
            return null;
        }
    }
}
