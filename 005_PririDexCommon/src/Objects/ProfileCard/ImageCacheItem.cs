/*
 * Holds the names, object id and key of one cached image.
 */
namespace PririDex.Common.Objects.ProfileCard;

public class ImageCacheItem
{
    public string? IconName { get; set; }
    public string? SvgName { get; set; }
    public int? ObjectId { get; set; }
    public string? Key { get; set; }
}
