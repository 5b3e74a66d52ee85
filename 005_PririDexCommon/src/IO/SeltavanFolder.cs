/*
 * Data holder for a folder tree: each folder carries its name, its path, its child folders and its
 * files, nesting to any depth.
 */
namespace PririDex.Common.IO;

public class SeltavanFolder : SeltavanIoItem
{
    public string FolderName { get; set; }

    public string FolderPath { get; set; }

    public List<SeltavanFolder> SubFolders { get; set; }

    public List<SeltavanFile> Files { get; set; }
}
