/*
 * Carries a file's name, extension, size and content bytes, tagged with a job id.
 */
namespace PririDex.Common.Objects.Seltavan;

public class SeltavanFile
{
    public string? JobId { get; set; }
    public string? FileName { get; set; }
    public string? Extension { get; set; }
    public long? Size { get; set; }
    public byte[]? Content { get; set; }
}
