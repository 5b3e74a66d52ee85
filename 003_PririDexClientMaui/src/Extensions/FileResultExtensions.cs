/*
 * Reads a FileResult's whole content into a byte array by copying its read stream into a memory
 * buffer, disposing both streams afterwards.
 */
using Microsoft.Maui.Storage;

namespace PririDex.ClientMaui.Extensions;

public static class FileResultExtensions
{
    /// <summary>Reads the whole picked or captured file into memory.</summary>
    public static async Task<byte[]> ReadAllBytesAsync(this FileResult file)
    {
        ArgumentNullException.ThrowIfNull(file);
        await using Stream stream = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
