namespace PririDex.Common.Infrastructure;

/// <summary>Abstraction for tracking network connectivity status.</summary>
public interface IConnectionStatus
{
    /// <summary>Gets or sets whether the device is online.</summary>
    bool IsOnline { get; set; }

    /// <summary>Asynchronously updates the current status.</summary>
    Task UpdateStatusAsync();
}
