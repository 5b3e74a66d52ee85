/*
 * Reads a text file bundled in the app package and returns its contents.
 */
using PririDex.Infrastructure.Service;

namespace PririDex.ClientMaui.Services;

public class MauiHelperService : IHelperService
{
    public async Task<string?> LoadJsonAsync(string relativePath)
    {
        string? json = null;
        // Any failure, such as a missing package file, yields null instead of an exception.
        try
        {
            using Stream stream = await FileSystem.OpenAppPackageFileAsync(relativePath);
            using StreamReader reader = new(stream);
            json = await reader.ReadToEndAsync();
        }
        catch
        {
            // ignore
        }
        return json;
    }
}
