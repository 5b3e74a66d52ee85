using PririDex.Common.Infrastructure;

namespace PririDex.ClientMaui.Services;

/// <summary>
/// Single-writer lease guarding the %LocalAppData%\PririDex directory during an autoupdate.
/// 
/// Two concurrently running older copies of the client must never simultaneously prepare an update and
/// swap files in the shared directory. The updater acquires an exclusive lease on <c>update.lock</c>
/// and holds it while it works. A second copy that loses the race simply cannot acquire the
/// lease and the caller leaves the update alone for whichever process holds it.
///
/// The lease is an OS file lock: it is released automatically when the holding process exits, including
/// on crash or kill, so the directory cannot deadlock.
/// </summary>
internal sealed class UpdateDirectoryLease : IDisposable {
    private const string LeaseFileName = "update.lock";

    private readonly string _appDataDirectory;
    private FileStream? _leaseStream;

    private UpdateDirectoryLease(string appDataDirectory, FileStream leaseStream) {
        _appDataDirectory = appDataDirectory;
        _leaseStream = leaseStream;
    }

    /// <summary>
    /// Attempts to take the exclusive update lease for the shared PririDex directory. Returns null
    /// when another running process already holds the lease, signalling that this caller must not
    /// apply or relaunch.
    /// </summary>
    public static UpdateDirectoryLease? TryAcquire(string appDataDirectory) {
        // Creating the directory first keeps the open below from failing with a missing directory
        // instead of a lock conflict.
        Directory.CreateDirectory(appDataDirectory);
        string leasePath = Path.Combine(appDataDirectory, LeaseFileName);
        try {
            // FileShare.None is the lock itself; any other open of update.lock fails with a
            // sharing violation while this stream lives.
            FileStream stream = new(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, options: FileOptions.Asynchronous);
            return new UpdateDirectoryLease(appDataDirectory, stream);
        } catch (IOException exception) when (IsSharingOrLockViolation(exception)) {
            return null;
        }
    }

    /// <summary>
    /// True when the marker's installer is not held open by another process. Installer paths outside
    /// the updates directory, missing installers and markers without an installer path count as available.
    /// Returns false when the installer cannot be opened exclusively.
    /// </summary>
    public bool IsInstallerAvailable(UpdateMarker marker) {
        if (string.IsNullOrWhiteSpace(marker?.InstallerPath)) {
            return true;
        }

        string installerDirectory = Path.GetFullPath(Path.Combine(_appDataDirectory, "updates"));
        string installerPath = Path.GetFullPath(marker.InstallerPath);
        string prefix = installerDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? installerDirectory
            : installerDirectory + Path.DirectorySeparatorChar;
        // Only installers inside the updates directory are probed; the trailing separator stops
        // "updates2" from matching "updates".
        if (!installerPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        try {
            using FileStream _ = new(installerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, options: FileOptions.Asynchronous);
            return true;
        } catch (FileNotFoundException) {
            return true;
        } catch (DirectoryNotFoundException) {
            return true;
        } catch (UnauthorizedAccessException) {
            return false;
        } catch (IOException exception) when (IsSharingOrLockViolation(exception)) {
            return false;
        }
    }

    public void Dispose() {
        // The field is cleared before disposing, so repeated Dispose calls release the lock once
        // and do nothing after.
        FileStream? stream = _leaseStream;
        _leaseStream = null;
        stream?.Dispose();
    }

    private static bool IsSharingOrLockViolation(IOException exception) {
        // The low 16 bits of the HRESULT carry the Win32 error code.
        int win32Code = exception.HResult & 0xFFFF;
        return win32Code is 32 /* ERROR_SHARING_VIOLATION */ or 33 /* ERROR_LOCK_VIOLATION */
            || (OperatingSystem.IsLinux() && exception.HResult == 11 /* EWOULDBLOCK: the lock is held elsewhere */);
    }
}
