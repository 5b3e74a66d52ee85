/*
 * Reports whether a delete succeeded, with an optional message.
 */
namespace PririDex.Common.Objects.Seltavan;

public class DeleteObjectResult
{
    public bool Success { get; set; }
    public string? DeleteMessage { get; set; }
}
