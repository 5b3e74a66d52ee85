/*
 * Holds one cached grid view: its name, DtsInfo, view settings response, an optional data result
 * and an optional cache timestamp.
 */
using PririDex.Common.Grid;

namespace PririDex.Infrastructure.Data
{
   public class StoredViewCacheEntry
   {
      public string ViewName { get; set; }

      public DtsInfo DtsInfo { get; set; }

      public LoadGridViewSettingsResponse ViewSettingsResponse { get; set; }

      public Data? DataResult { get; set; }

      public DateTimeOffset? CachedAtUtc { get; set; }
   }
}
