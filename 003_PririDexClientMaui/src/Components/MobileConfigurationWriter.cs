using System.Text;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// Writes the appsettings.json of the mobile clients into the app data directory. The file is
/// written beside its target first and then moved over it, so a crash never leaves a half-written
/// configuration behind.
/// </summary>
public static class MobileConfigurationWriter
{
    public static async Task WriteAsync(string configFilePath, string json)
    {
        string? directory = Path.GetDirectoryName(configFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string temporaryPath = configFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, json, new UTF8Encoding(false));
            File.Move(temporaryPath, configFilePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
