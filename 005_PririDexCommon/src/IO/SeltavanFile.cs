/*
 * Data holder for one file entry: its name, a temporary name and its path.
 */
namespace PririDex.Common.IO;

public class SeltavanFile : SeltavanIoItem
{
    public string FileName { get; set; }

    public string TempFileName { get; set; }

    public string FilePath { get; set; }
}
