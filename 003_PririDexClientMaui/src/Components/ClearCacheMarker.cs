/*
 * Persists a cleanup request as a small JSON file in the configuration directory, recording the
 * requesting process's PID and start time and an optional WebView2 user-data folder. Write
 * serializes the marker and confirms the result by reading the file back. TryReadAndDelete returns
 * the parsed marker and removes the file whether or not parsing worked. Every operation logs and
 * swallows its exceptions, except the null-argument check in Write.
 */
#nullable enable
using System;
using System.IO;
using System.Text.Json;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.Identity;

namespace PririDex.ClientMaui.Components;

public sealed class ClearCacheMarker
{
    private const string MarkerFileName = "clearcache.marker.json";

    /// <summary>
    /// Names are written in camelCase and matched case-insensitively when read.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A value of zero or less means no PID was recorded, and the bootstrapper then skips waiting.
    /// </summary>
    public int OldPid { get; set; }
    public DateTime OldProcessStartTime { get; set; }
    public string? WebViewUserDataFolder { get; set; }

    public static string MarkerPath => Path.Combine(ConfigurationHelper.ConfigurationPath, MarkerFileName);

    public static bool Write(ClearCacheMarker marker)
    {
        ArgumentNullException.ThrowIfNull(marker);

        try
        {
            string json = JsonSerializer.Serialize(marker, SerializerOptions);
            File.WriteAllText(MarkerPath, json);
            // The write is confirmed by an exact ordinal comparison of the file's contents; a
            // mismatch or any exception returns false.
            return string.Equals(File.ReadAllText(MarkerPath), json, StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(ClearCacheMarker), "[ClearCache] Failed to write cache-clearing marker", ex);
            return false;
        }
    }

    public static ClearCacheMarker? TryRead()
    {
        try
        {
            if (!File.Exists(MarkerPath))
            {
                return null;
            }

            string json = File.ReadAllText(MarkerPath);
            // A malformed file throws and is caught, and a JSON null literal deserializes to null;
            // both cases return null.
            return JsonSerializer.Deserialize<ClearCacheMarker>(json, SerializerOptions);
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(ClearCacheMarker), "[ClearCache] Failed to read cache-clearing marker", ex);
            return null;
        }
    }

    public static ClearCacheMarker? TryReadAndDelete()
    {
        try
        {
            return TryRead();
        }
        finally
        {
            // The finally block deletes the marker whatever the read returned.
            Delete();
        }
    }

    /// <summary>
    /// Failures are logged and never thrown, so callers cannot tell whether the file is gone.
    /// </summary>
    public static void Delete()
    {
        try
        {
            if (File.Exists(MarkerPath))
            {
                File.Delete(MarkerPath);
            }
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(ClearCacheMarker), "[ClearCache] Failed to delete cache-clearing marker", ex);
        }
    }
}
