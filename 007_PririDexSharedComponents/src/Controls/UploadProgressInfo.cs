/*
 * Holds an integer progress value and the name of the file being uploaded.
 */
namespace PririDex.SharedComponents.Controls;

public class UploadProgressInfo
{
    public int Progress { get; set; }

    public string FileName { get; set; } = string.Empty;
}
