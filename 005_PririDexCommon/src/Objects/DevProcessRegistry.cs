/*
 * Keeps a per-user Windows registry list of running processes, one subkey per process ID, so other
 * processes can find them. Register writes the current process's details and arranges removal at
 * process exit. Enumerate returns live entries and deletes stale ones as a side effect. On other
 * systems every call does nothing, and registry errors are swallowed.
 */
using System.Runtime.Versioning;

namespace PririDex.Common.Objects;

public sealed class DevProcessEntry {
  public int Pid { get; init; }
  public string ProcessName { get; init; } = string.Empty;
  public string ExePath { get; init; } = string.Empty;
  public string Workfolder { get; init; } = string.Empty;
  public DateTime StartTimeUtc { get; init; }
  public string DeepLinkPipe { get; init; } = string.Empty;
}

public static class DevProcessRegistry {
  public const string DefaultKeyPath = @"Software\calveMex Business Solutions\PririDex\DevProcesses";

  public static void Register(string? workfolder, string? dataSource = null, string? database = null,
      string? urls = null, string keyPath = DefaultKeyPath, string? deepLinkPipe = null) {
    if (!OperatingSystem.IsWindows()) {
      return;
    }
    try {
      // Stale entries are pruned before the current entry is written, so a leftover subkey with a
      // reused process ID is cleared first.
      InstallProcessExitHookOnce();
      PruneStaleEntries(keyPath);
      var process = System.Diagnostics.Process.GetCurrentProcess();
      // CreateSubKey opens an existing subkey too, so registering again overwrites the values for
      // this process ID.
      using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($"{keyPath}\\{process.Id}");
      key!.SetValue("ProcessName", process.ProcessName);
      key.SetValue("ExePath", Environment.ProcessPath ?? string.Empty);
      key.SetValue("Workfolder", workfolder ?? string.Empty);
      // The start time is stored as a round-trip UTC string so IsStale can compare it with the
      // live process's start time.
      key.SetValue("StartTimeUtc", process.StartTime.ToUniversalTime()
          .ToString("O", System.Globalization.CultureInfo.InvariantCulture));
      key.SetValue("DataSource", dataSource ?? string.Empty);
      key.SetValue("Database", database ?? string.Empty);
      key.SetValue("Urls", urls ?? string.Empty);
      key.SetValue("DeepLinkPipe", deepLinkPipe ?? string.Empty);
      key.SetValue("RegisteredUtc", DateTime.UtcNow
          .ToString("O", System.Globalization.CultureInfo.InvariantCulture));
    } catch {
      // Best effort
    }
  }

  public static IReadOnlyList<DevProcessEntry> Enumerate(string keyPath = DefaultKeyPath) {
    if (!OperatingSystem.IsWindows()) {
      return Array.Empty<DevProcessEntry>();
    }
    try {
      return EnumerateWindows(keyPath);
    } catch {
      return Array.Empty<DevProcessEntry>();
    }
  }

  public static void Unregister(string keyPath = DefaultKeyPath) {
    if (!OperatingSystem.IsWindows()) {
      return;
    }
    try {
      // Deletes the subkey named by the current process ID, as Register created it; a missing
      // subkey is not an error.
      Microsoft.Win32.Registry.CurrentUser.DeleteSubKey($"{keyPath}\\{Environment.ProcessId}", throwOnMissingSubKey: false);
    } catch {
      // Best effort
    }
  }

  private static bool _processExitHookInstalled;
  private static readonly object HookLock = new();

  private static void InstallProcessExitHookOnce() {
    // The flag is checked again inside the lock so concurrent Register calls attach the exit
    // handler only once.
    if (_processExitHookInstalled) {
      return;
    }
    lock (HookLock) {
      if (_processExitHookInstalled) {
        return;
      }
      AppDomain.CurrentDomain.ProcessExit += (_, _) => Unregister();
      _processExitHookInstalled = true;
    }
  }

  [SupportedOSPlatform("windows")]
  private static void PruneStaleEntries(string keyPath) {
    // Only the side effect is wanted: enumeration deletes stale subkeys, and the returned list is
    // discarded.
    EnumerateWindows(keyPath);
  }

  [SupportedOSPlatform("windows")]
  private static List<DevProcessEntry> EnumerateWindows(string keyPath) {
    var entries = new List<DevProcessEntry>();
    // Opened writable because stale subkeys are deleted while they are being enumerated.
    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
    if (key is null) {
      return entries;
    }

    foreach (var pidName in key.GetSubKeyNames()) {
      try {
        // Subkey names are process IDs; non-numeric names are skipped and left in place.
        if (!int.TryParse(pidName, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var pid)) {
          continue;
        }

        DevProcessEntry? entry = null;
        bool stale;
        // The subkey handle is closed at the end of this block, before its key can be deleted
        // below.
        using (var subKey = key.OpenSubKey(pidName)) {
          if (subKey is null) {
            continue;
          }
          stale = IsStale(pid, subKey);
          if (!stale && DateTime.TryParse(
                  subKey.GetValue("StartTimeUtc") as string,
                  System.Globalization.CultureInfo.InvariantCulture,
                  System.Globalization.DateTimeStyles.RoundtripKind, out var startUtc)) {
            entry = new DevProcessEntry {
              Pid = pid,
              ProcessName = subKey.GetValue("ProcessName") as string ?? string.Empty,
              ExePath = subKey.GetValue("ExePath") as string ?? string.Empty,
              Workfolder = subKey.GetValue("Workfolder") as string ?? string.Empty,
              StartTimeUtc = startUtc.ToUniversalTime(),
              DeepLinkPipe = subKey.GetValue("DeepLinkPipe") as string ?? string.Empty
            };
          } else if (!stale) {
            // An entry without a parseable start time is treated as stale and deleted.
            stale = true;
          }
        }

        if (stale) {
          key.DeleteSubKey(pidName, throwOnMissingSubKey: false);
        } else if (entry is not null) {
          entries.Add(entry);
        }
      } catch {
        // Best effort
      }
    }

    return entries;
  }

  /// <summary>
  /// Allows small differences between the recorded and actual start time without treating the
  /// process ID as reused.
  /// </summary>
  private static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(2);

  [SupportedOSPlatform("windows")]
  private static bool IsStale(int pid, Microsoft.Win32.RegistryKey entry) {
    System.Diagnostics.Process? process;
    try {
      process = System.Diagnostics.Process.GetProcessById(pid);
    } catch {
      return true;
    }
    using (process) {
      if (!string.Equals(entry.GetValue("ProcessName") as string ?? string.Empty,
              process.ProcessName, StringComparison.OrdinalIgnoreCase)) {
        return true;
      }
      if (!DateTime.TryParse(entry.GetValue("StartTimeUtc") as string,
              System.Globalization.CultureInfo.InvariantCulture,
              System.Globalization.DateTimeStyles.RoundtripKind, out var recordedUtc)) {
        return true;
      }
      var actualUtc = process.StartTime.ToUniversalTime();
      // For example, a recorded 10:00:00 and an actual 10:00:03 differ by 3 seconds, more than 2,
      // so the ID is taken to belong to a newer process.
      return (actualUtc - recordedUtc.ToUniversalTime()).Duration() > StartTimeTolerance;
    }
  }
}
