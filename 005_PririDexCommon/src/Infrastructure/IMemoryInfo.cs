namespace PririDex.Common.Infrastructure;

/// <summary>Interface for device memory information.</summary>
public interface IMemoryInfo
{
    /// <summary>Returns the actual working memory set of the app process in bytes.</summary>
    int GetAppMemoryUsage();

    /// <summary>Returns the approximate available memory in bytes.</summary>
    int GetAvailableMemory();

    /// <summary>Returns the approximated total device RAM in bytes.</summary>
    int GetTotalMemory();

    /// <summary>Indicates whether the device is under low memory pressure.</summary>
    bool HasLowMemory();
}
