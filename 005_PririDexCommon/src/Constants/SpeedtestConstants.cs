namespace PririDex.Common.Constants;

/// <summary>Constants shared by the speedtest endpoints and the dialog that runs them.</summary>
public static class SpeedtestConstants
{
    /// <summary>Request header carrying the session token.</summary>
    public const string TokenHeader = "X-Seltavan-Token";

    /// <summary>Streaming chunk size in both directions.</summary>
    public const int ChunkBytes = 64 * 1024;

    /// <summary>Warmup size, discarded from the download total.</summary>
    public const int WarmupBytes = 64 * 1024;

    /// <summary>First download probe used to estimate the throughput.</summary>
    public const int DownloadProbeBytes = 2 * 1024 * 1024;

    /// <summary>First upload probe used to estimate the throughput.</summary>
    public const int UploadProbeBytes = 1 * 1024 * 1024;

    /// <summary>Smallest accepted payload, even on a very slow link.</summary>
    public const int MinPayloadBytes = 1 * 1024;

    /// <summary>Hard ceilings guarding the speedtest endpoints against abuse.</summary>
    public const int MaxDownloadBytes = 256 * 1024 * 1024;
    /// <summary>
    /// Upload is capped far lower than download, at 25 MiB against 256 MiB.
    /// </summary>
    public const int MaxUploadBytes = 25 * 1024 * 1024;

    /// <summary>Target stream duration that the auto-sizing aims for (seconds).</summary>
    public const double TargetSeconds = 4.0;
}
