/*
 * Groups the cached images of one lookup class under its id.
 */
namespace PririDex.Common.Objects.ProfileCard;

public class LookupCacheItem
{
    public int? LookupClassId { get; set; }
    public List<ImageCacheItem>? ImageCacheItems { get; set; }
}
