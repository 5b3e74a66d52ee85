/*
 * File result with a file name, an error text or the file bytes.
 */
namespace PririDex.Common.Requests;

public class FileResponse
{
    public string? FileName { get; set; }
    public string? Error { get; set; }
    public byte[]? File { get; set; }
}
