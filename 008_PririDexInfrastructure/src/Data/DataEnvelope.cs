using Telerik.DataSource;

namespace PririDex.Infrastructure.Data
{
   /// <summary>
   /// One page of grid data as the server sends it: the rows as UTF-8 JSON, or the groups with
   /// their per-group sums, plus the total and any aggregates.
   /// </summary>
   public class DataEnvelope
   {
      /// <summary>
      /// The page's rows, serialized as JSON text in UTF-8; null when grouped or nothing was read.
      /// </summary>
      public byte[]? CurrentPageData { get; set; }

      /// <summary>
      /// Rows matching the request before paging; null when no count was taken.
      /// </summary>
      public int? TotalItemCount { get; set; }

      public List<AggregateFunctionsGroup>? GroupedData { get; set; }

      /// <summary>
      /// Sums per group, paired by index with <see cref="GroupedData"/>; an entry is null for a
      /// group without sums.
      /// </summary>
      public List<List<FetchDataSumColumn>>? GroupSums { get; set; }

      public List<AggregateResult>? AggregateData { get; set; }
   }
}
