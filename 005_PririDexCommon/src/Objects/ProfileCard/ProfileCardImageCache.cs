/*
 * Image and lookup lists cached with a profile card; GetVersion counts each non-null list.
 */
namespace PririDex.Common.Objects.ProfileCard
{
    public class ProfileCardImageCache
    {
        public List<ImageCacheItem>? Images { get; set; }
        public List<LookupCacheItem>? Lookups { get; set; }
    }
}
