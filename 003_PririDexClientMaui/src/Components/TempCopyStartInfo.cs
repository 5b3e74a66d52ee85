using System.Diagnostics;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// The pure <see cref="ProcessStartInfo"/> construction for the update
/// handoff's Temp-Copy launch. It builds and returns a value and launches
/// nothing.
/// </summary>
internal static class TempCopyStartInfo
{
    /// <summary>
    /// Builds the Temp-Copy launch: the executable is started through the
    /// shell with the update and handoff arguments, and its working directory
    /// is the Temp Copy's own folder.
    /// </summary>
    internal static ProcessStartInfo Create(string tempCopyExe, string handoffName)
    {
        // Shell execution launches the file as if opened by the user; the working directory is the
        // executable's folder so relative paths resolve beside the copy.
        return new ProcessStartInfo
        {
            FileName = tempCopyExe,
            Arguments = "/UPDATE /HANDOFF=" + handoffName,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(tempCopyExe) ?? string.Empty,
        };
    }
}
