/*
 * Puts a Stopwatch's elapsed milliseconds into log4net's logical thread context property "timing",
 * so log output can include it; -1 means no timing. LogDebug sets the value, writes the message
 * only if debug is enabled, and resets it to -1 in a finally block so the timing doesn't carry
 * into later log lines.
 */
using log4net;
using System.Diagnostics;

namespace PririDex.Infrastructure.Data
{
   public class HelpFunctions
   {
      public static void AddStopWatchToLogAndStop( Stopwatch sw )
      {
         AddStopWatchToLog( sw, true );
      }

      public static void AddStopWatchToLog( Stopwatch sw, bool stop = false )
      {
         try
         {
            if ( stop )
               sw.Stop();

            long elapsedMilliseconds = sw.ElapsedMilliseconds;
            LogicalThreadContext.Properties["timing"] = (int)elapsedMilliseconds;
         }
         catch
         {
            // Any failure, such as a null stopwatch, writes the same -1 sentinel.
            LogicalThreadContext.Properties["timing"] = -1;
         }
      }

      public static void RemoveStopWatchFromLog()
      {
         LogicalThreadContext.Properties["timing"] = -1;
      }

      public static void LogDebug( ILog log, object message, Stopwatch sw, bool stop = false, Exception ex = null )
      {
         AddStopWatchToLog( sw, stop );
         try
         {
            if ( log.IsDebugEnabled )
               log.Debug( message, ex );
         }
         finally
         {
            RemoveStopWatchFromLog();
         }
      }
   }
}
