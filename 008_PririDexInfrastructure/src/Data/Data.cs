namespace PririDex.Infrastructure.Data
{
   /// <summary>
   /// What a grid data fetch gives the client: the server's data envelope, its error message and
   /// its footer sums.
   /// </summary>
   public class Data
   {
      public DataEnvelope? DataEnvelope { get; set; }

      /// <summary>
      /// The server's error text; null or blank when the fetch succeeded.
      /// </summary>
      public string? ErrorMessage { get; set; }

      public List<FetchDataSumColumn>? SumColumns { get; set; }
   }
}
