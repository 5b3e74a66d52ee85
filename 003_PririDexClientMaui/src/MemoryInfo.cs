using PririDex.Common.Infrastructure;

namespace PririDex.ClientMaui
{
    /// <summary>
    /// Memory figures of this process and machine from the .NET runtime, in kilobytes as the
    /// Sentry tags (memory.app_kb, ...) read them.
    /// </summary>
    public sealed class MemoryInfo : IMemoryInfo
    {
        public int GetAppMemoryUsage()
        {
            return ToKilobytes(Environment.WorkingSet);
        }

        public int GetAvailableMemory()
        {
            GCMemoryInfo info = GC.GetGCMemoryInfo();
            return ToKilobytes(Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes));
        }

        public int GetTotalMemory()
        {
            return ToKilobytes(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
        }

        /// <summary>True once the machine's memory load reaches the runtime's high-load threshold.</summary>
        public bool HasLowMemory()
        {
            GCMemoryInfo info = GC.GetGCMemoryInfo();
            return info.HighMemoryLoadThresholdBytes > 0 && info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes;
        }

        private static int ToKilobytes(long bytes)
        {
            return (int)Math.Min(int.MaxValue, bytes / 1024);
        }
    }
}
