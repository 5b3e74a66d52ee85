namespace PririDex.Common.Objects;

/// <summary>
///   Translates the dev-loop <c>/WORKFOLDER</c> value into a full filesystem path. Environment
///   variables are expanded; rooted values are returned as full paths. <see cref="Resolve(string)"/>
///   anchors relative values at the checkout root discovered by walking up from
///   <c>AppContext.BaseDirectory</c> to the nearest directory containing <c>PririDex.slnx</c>, and
///   falls back to the current directory when no such root exists.
/// </summary>
public static class DevWorkfolder {
   private const string CheckoutMarker = "PririDex.slnx";

   public static string Resolve(string value) => Resolve(value, AppContext.BaseDirectory);

   public static string Resolve(string value, string baseDirectory) {
      // Expansion runs first so a variable holding an absolute path is treated as rooted.
      var expanded = Environment.ExpandEnvironmentVariables(value);
      if (Path.IsPathRooted(expanded)) {
         return Path.GetFullPath(expanded);
      }
      var checkoutRoot = FindCheckoutRoot(baseDirectory);
      // With no checkout marker found, a relative value resolves against the current directory.
      return checkoutRoot is null
          ? Path.GetFullPath(expanded)
          : Path.GetFullPath(Path.Combine(checkoutRoot, expanded));
   }

   /// <summary>
   ///   Walks up from <paramref name="startDirectory"/> to the nearest directory containing
   ///   <c>PririDex.slnx</c>, returning its absolute path, or <c>null</c> when none exists.
   ///   Never throws: an inaccessible ancestor simply stops the walk.
   /// </summary>
   private static string FindCheckoutRoot(string startDirectory) {
      try {
         for (var directory = new DirectoryInfo(startDirectory); directory is not null; directory = directory.Parent) {
            if (File.Exists(Path.Combine(directory.FullName, CheckoutMarker))) {
               return directory.FullName;
            }
         }
      } catch { }
      return null;
   }
}
