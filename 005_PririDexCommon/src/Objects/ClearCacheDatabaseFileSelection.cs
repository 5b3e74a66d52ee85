/*
 * Maps file paths to SQLite database files whose names start with "SQLiteDB", so cleanup can
 * target whole databases. A database counts whether it appears as its .db file or only as a
 * sidecar, and each list comes back deduplicated case-insensitively.
 */
namespace PririDex.Common.Objects;

public static class ClearCacheDatabaseFileSelection {
   /// <summary>
   /// Both arrays must stay aligned: the second holds the first's suffixes prefixed with ".db",
   /// used to strip a sidecar name back to its base.
   /// </summary>
   private static readonly string[] SidecarSuffixes = ["-wal", "-shm", "-journal"];
   private static readonly string[] CandidateSidecarSuffixes = [".db-wal", ".db-shm", ".db-journal"];

   public static IReadOnlyList<string> SelectTargets(IEnumerable<string> paths) {
      ArgumentNullException.ThrowIfNull(paths);

      var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var path in paths) {
         if (TryGetBaseDatabasePath(path, out var basePath)) {
            targets.Add(basePath);
            // For example, "C:\d\SQLiteDB1.db-shm" yields "C:\d\SQLiteDB1.db" plus its "-wal",
            // "-shm" and "-journal" siblings, four targets in all.
            foreach (var suffix in SidecarSuffixes) {
               targets.Add(basePath + suffix);
            }
         }
      }

      return [.. targets];
   }

   public static IReadOnlyList<string> SelectBaseDatabasePaths(IEnumerable<string> paths) {
      ArgumentNullException.ThrowIfNull(paths);

      var basePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var path in paths) {
         if (TryGetBaseDatabasePath(path, out var basePath)) {
            basePaths.Add(basePath);
         }
      }

      return [.. basePaths];
   }

   private static bool TryGetBaseDatabasePath(string path, out string basePath) {
      // A null element in the input sequence throws here, aborting the whole selection.
      ArgumentNullException.ThrowIfNull(path);

      var fileName = Path.GetFileName(path);
      if (!fileName.StartsWith("SQLiteDB", StringComparison.OrdinalIgnoreCase)) {
         basePath = string.Empty;
         return false;
      }
      if (fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) {
         basePath = path;
         return true;
      }

      foreach (var suffix in CandidateSidecarSuffixes) {
         if (fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
            // Cuts the matched suffix off the full path and appends ".db", so "SQLiteDBx.db-wal"
            // becomes "SQLiteDBx.db".
            basePath = path[..^suffix.Length] + ".db";
            return true;
         }
      }

      basePath = string.Empty;
      return false;
   }
}
