using System.Text;
using System.Text.Json;
using PririDex.Common.Logging;
using Exception = System.Exception;

namespace PririDex.ClientMaui.Services;

/// <summary>
/// Durable record that an autoupdate was downloaded and applied for a target version.
/// Once the target version is running, the marker can be deleted.
/// </summary>
public sealed class UpdateMarker {
    private const int ReplacementReadWindowMilliseconds = 1000;
    private const int ReplacementWriteWindowMilliseconds = 2000;
    /// <summary>
    /// 0x80070020 and 0x80070021 wrap Win32 errors 32 and 33, the same sharing and lock violations
    /// the lease checks.
    /// </summary>
    private const int SharingViolationHResult = unchecked((int)0x80070020);
    private const int LockViolationHResult = unchecked((int)0x80070021);
    private const int UnableToRemoveReplacedHResult = unchecked((int)0x80070497);

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// No byte-order mark is written, so other readers see plain UTF-8 JSON.
    /// </summary>
    private static readonly UTF8Encoding MarkerEncoding = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>Version string of the update that was just downloaded/applied.</summary>
    public string? TargetVersion { get; set; }

    /// <summary>Version string the running client had before the update.</summary>
    public string? PreviousVersion { get; set; }

    /// <summary>Full path of the installer that was staged for (and applied by) the update.</summary>
    public string? InstallerPath { get; set; }

    /// <summary>Download source used to retry the update.</summary>
    public string? DownloadUrl { get; set; }

    public DateTime StartedUtc { get; set; }

    /// <summary>Installer launches already consumed for this target.</summary>
    public int Attempts { get; set; }

    /// <summary>Installer-reported identity for the latest launch.</summary>
    public string? AttemptId { get; set; }

    /// <summary>
    /// Replace is not globally atomic on Windows. After the marker has been moved into place, a
    /// competing process holding the source for ReadFile can make DeleteFile transiently fail with
    /// ERROR_SHARING_VIOLATION even though the target file has been durably published. Retry only this
    /// documented post-publication conflict during a short bounded window; other I/O errors still
    /// fail promptly.
    /// </summary>
    private static bool IsTransientReplaceConflict(Exception exception) {
        return exception is UnauthorizedAccessException or IOException {
            HResult: SharingViolationHResult or LockViolationHResult or UnableToRemoveReplacedHResult
        };
    }

    public static string MarkerPath(string appDataDirectory) {
        return Path.Combine(appDataDirectory, "update.pending.json");
    }

    public static bool Write(string appDataDirectory, UpdateMarker marker) {
        ArgumentNullException.ThrowIfNull(marker);

        string? temporaryFilePath = null;
        try {
            string markerPath = MarkerPath(appDataDirectory);
            // A unique temporary name means concurrent writers never collide; CreateNew fails
            // rather than reusing a file.
            temporaryFilePath = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string json = JsonSerializer.Serialize(marker, SerializerOptions);
            using (FileStream stream = new(
                temporaryFilePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.WriteThrough))
            using (StreamWriter writer = new(stream, MarkerEncoding, bufferSize: 4096, leaveOpen: true)) {
                writer.Write(json);
                writer.Flush();
                // The data is flushed to disk before publishing, so the final name never points at
                // a partly written marker.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(markerPath)) {
                // Replace conflicts are retried every 5 ms for at most 2 s; after the deadline the
                // exception falls to the outer catch and the method returns false.
                long deadline = Environment.TickCount64 + ReplacementWriteWindowMilliseconds;
                while (true) {
                    try {
                        File.Replace(temporaryFilePath, markerPath, destinationBackupFileName: null);
                        break;
                    } catch (Exception exception)
                        when (IsTransientReplaceConflict(exception) && Environment.TickCount64 < deadline) {
                        Thread.Sleep(5);
                    }
                }
            } else {
                // If another writer creates the marker between the Exists check and this Move,
                // Move throws and this write reports false.
                File.Move(temporaryFilePath, markerPath);
            }
            // Cleared so the finally block does not delete the file that is now published.
            temporaryFilePath = null;
            return true;
        } catch (Exception exception) {
            Log4NetLogger.Debug(typeof(UpdateMarker), "[AutoUpdate] Failed to write update marker", exception);
            return false;
        } finally {
            if (temporaryFilePath is not null) {
                try {
                    File.Delete(temporaryFilePath);
                } catch {
                }
            }
        }
    }

    public static UpdateMarker? TryRead(string appDataDirectory) {
        try {
            string markerPath = MarkerPath(appDataDirectory);
            // Reads retry for at most 1 s while a concurrent replace has the name briefly missing
            // or locked.
            long deadline = Environment.TickCount64 + ReplacementReadWindowMilliseconds;
            while (true) {
                try {
                    using FileStream stream = new(
                        markerPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete,
                        bufferSize: 4096,
                        options: FileOptions.SequentialScan);
                    using StreamReader reader = new(stream, MarkerEncoding, detectEncodingFromByteOrderMarks: true);
                    return JsonSerializer.Deserialize<UpdateMarker>(reader.ReadToEnd(), SerializerOptions);
                } catch (FileNotFoundException) when (Environment.TickCount64 < deadline) {
                    // The final name can be briefly absent while a concurrent writer replaces the marker;
                    // retry within a bounded window.
                    Thread.Sleep(1);
                } catch (Exception exception)
                    when (IsTransientReplaceConflict(exception) && Environment.TickCount64 < deadline) {
                    // A concurrent replace can briefly lock the file; retry within the same bounded window.
                    Thread.Sleep(5);
                } catch (FileNotFoundException) {
                    // Still missing after the deadline means no marker, not an error.
                    return null;
                }
            }
        } catch (Exception exception) {
            Log4NetLogger.Debug(typeof(UpdateMarker), "[AutoUpdate] Failed to read update marker", exception);
            return null;
        }
    }

    public static void Delete(string appDataDirectory) {
        try {
            string markerPath = MarkerPath(appDataDirectory);
            if (File.Exists(markerPath)) {
                File.Delete(markerPath);
            }
        } catch (Exception exception) {
            Log4NetLogger.Debug(typeof(UpdateMarker), "[AutoUpdate] Failed to delete update marker", exception);
        }
    }

    /// <summary>
    /// Returns the target version and download URL when the target is a four-part version and the
    /// URL is an absolute http or https address, so the download can be retried.
    /// </summary>
    public bool TryGetRetryDownload(out string targetVersion, out string downloadUrl) {
        targetVersion = string.Empty;
        downloadUrl = string.Empty;
        if (!Version.TryParse(TargetVersion, out Version? version) || version.Revision < 0) {
            return false;
        }
        if (!Uri.TryCreate(DownloadUrl, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) {
            return false;
        }
        targetVersion = TargetVersion!;
        downloadUrl = DownloadUrl!;
        return true;
    }

    /// <summary>
    /// Returns true when the running version matches the marker's target version.
    /// </summary>
    public bool ReachedTarget(string runningVersion) {
        return !string.IsNullOrWhiteSpace(TargetVersion)
            && !string.IsNullOrWhiteSpace(runningVersion)
            && string.Equals(TargetVersion, runningVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both the attempt id and the version must match and be non-blank, so a status from an earlier
    /// launch of the same version is not taken as this attempt's.
    /// </summary>
    public bool MatchesStatus(string statusAttemptId, string statusVersion) {
        return !string.IsNullOrWhiteSpace(AttemptId)
            && !string.IsNullOrWhiteSpace(statusAttemptId)
            && !string.IsNullOrWhiteSpace(TargetVersion)
            && !string.IsNullOrWhiteSpace(statusVersion)
            && string.Equals(AttemptId, statusAttemptId, StringComparison.Ordinal)
            && string.Equals(TargetVersion, statusVersion, StringComparison.Ordinal);
    }
}
