namespace PririDex.Server.WebApi.Services;

using Microsoft.Extensions.Configuration;
using PririDex.Common.Database;
using System.Data;

public class HelpFunctions
{
    /// <summary>
    /// Separators stay allowed so a name may point into a subfolder; every other invalid file-name
    /// character is rejected.
    /// </summary>
    private static readonly char[] InvalidRelativeNameChars = Path.GetInvalidFileNameChars()
    .Where(c => c != '\\' && c != '/')
        .ToArray();

    /// <summary>
    /// Cached once per process; later calls return these without rereading configuration or the
    /// database.
    /// </summary>
    private static string _iconPath = string.Empty;
    private static string _iconTempPath = string.Empty;

    /// <summary>
    /// Computes the lowercase hex SHA-256 of the input string.
    /// </summary>
    /// <param name="input">The string to hash.</param>
    /// <returns>The lowercase hex digest, or an empty string for a null input.</returns>
    public static string CalculateSha256Hash(string input)
    {
        return Common.Helpers.HelpFunctions.CalculateSha256Hash(input);
    }

    /// <summary>
    /// Find an Icon by Name
    /// </summary>
    /// <param name="path">The icon base directory.</param>
    /// <param name="name">The icon file name.</param>
    /// <returns>The full path of the icon, or an empty string when not found.</returns>
    public static string FindIcon(string path, string name)
    {
        // The name is validated once against the base here; the recursion below rechecks each
        // candidate path.
        if (ResolveWithinBase(path, name) == null)
        {
            return string.Empty;
        }

        return FindIcon(path, path, name);
    }

    private static string FindIcon(string baseDir, string path, string name)
    {
        if (!Path.Exists(path))
        {
            return string.Empty;
        }

        var fullPath = Path.Combine(path, name);

        // Each candidate must stay under the original base and pass through no link, not merely
        // under the current subfolder.
        if (IsWithinBase(baseDir, fullPath) && !HasLinkBelow(Path.GetFullPath(baseDir), Path.GetFullPath(fullPath)) && File.Exists(fullPath))
        {
            return fullPath;
        }

        DirectoryInfo di = new(path);

        var directories = di.GetDirectories();

        for (var i = 0; i < directories.Length; i++)
        {
            // Linked subfolders are skipped so the search does not follow links out of the base or
            // loop.
            if (directories[i].Attributes.HasFlag(FileAttributes.ReparsePoint) && directories[i].LinkTarget != null)
            {
                continue;
            }

            var icon = FindIcon(baseDir, directories[i].FullName, name);
            if (!string.IsNullOrEmpty(icon))
            {
                return icon;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Lexical confinement check: true when candidatePath, once normalized, falls strictly under baseDir (never equal to it, never via a traversal).
    /// </summary>
    /// <param name="baseDir">The directory that must contain the candidate.</param>
    /// <param name="candidatePath">The path to test.</param>
    /// <returns>True when the candidate resolves strictly under the base directory.</returns>
    public static bool IsWithinBase(string baseDir, string candidatePath)
    {
        // An empty argument, or a path that GetFullPath cannot normalise, counts as outside.
        if (string.IsNullOrEmpty(baseDir) || string.IsNullOrEmpty(candidatePath))
        {
            return false;
        }

        string fullBase, fullCandidate;
        try
        {
            fullBase = Path.GetFullPath(baseDir);
            fullCandidate = Path.GetFullPath(candidatePath);
        }
        catch
        {
            return false;
        }

        // The trailing separator stops a sibling like "C:\IconsOld" from matching base "C:\Icons";
        // the base itself becomes "C:\Icons\" and is not matched by "C:\Icons".
        if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
        {
            fullBase += Path.DirectorySeparatorChar;
        }

        return fullCandidate.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Confines name under baseDir and rejects it when any element below baseDir is a reparse point, returning null when rejected.
    /// </summary>
    /// <param name="baseDir">The directory that must contain the resolved file.</param>
    /// <param name="name">The relative or rooted file name to resolve.</param>
    /// <returns>The fully qualified payload path, or null when rejected.</returns>
    public static string? ResolveWithinBase(string baseDir, string name)
    {
        // Rooted names would make Path.Combine drop the base, so they are rejected up front.
        if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.IndexOfAny(InvalidRelativeNameChars) >= 0)
        {
            return null;
        }

        string combined;
        try
        {
            combined = Path.Combine(baseDir, name);
        }
        catch
        {
            return null;
        }

        if (!IsWithinBase(baseDir, combined))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(combined);
        var fullBase = Path.GetFullPath(baseDir);

        if (HasLinkBelow(fullBase, fullPath))
        {
            return null;
        }

        return fullPath;
    }

    private static bool HasLinkBelow(string fullBase, string fullPath)
    {
        // The walk goes from the path up to the base, checking every element in between but not
        // the base itself.
        var stop = fullBase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        try
        {
            var current = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            while (current != null && !string.Equals(current, stop, StringComparison.OrdinalIgnoreCase))
            {
                FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
                // Attributes of -1 mean the element does not exist, which is not treated as a
                // link.
                if (info.Attributes != (FileAttributes)(-1)
                    && info.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    && info.LinkTarget != null)
                {
                    return true;
                }

                // GetDirectoryName returns null at the root, ending the walk if the base is never
                // reached.
                current = Path.GetDirectoryName(current);
            }

            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An element that cannot be inspected is treated as a link, so the path is rejected.
            return true;
        }
    }

    /// <summary>
    /// Get The IconPath from Parameter
    /// </summary>
    /// <param name="config">The application configuration.</param>
    /// <param name="iconPath">Receives the icon directory.</param>
    /// <param name="pngPath">Receives the PNG icon directory.</param>
    /// <returns>An exception when the icon directory does not exist, otherwise null.</returns>
    public static Exception? GetIconPath(IConfiguration config, ref string iconPath, ref string pngPath)
    {
        Exception? except = null;
        // Once either cached path is set, the configuration and parameter table are not read
        // again.
        if (!string.IsNullOrEmpty(_iconPath) || !string.IsNullOrEmpty(_iconTempPath))
        {
            iconPath = _iconPath;
            pngPath = _iconTempPath;

            return except;
        }

        var path = Path.Combine(config.GetValue<string>("SeltavanConfiguration:AppPath") ?? @".\", "Exec", "Icons");
        var pngpath = Path.Combine(config.GetValue<string>("SeltavanConfiguration:AppPath") ?? @".\", "Exec", "Icons_Png");
        // A parameter-table IconPath is used only when that directory exists; otherwise the
        // AppPath default stays.
        var parPath = GetParameterValue(config, "IXVONIXClient", "Application", "IconPath");
        if (!string.IsNullOrEmpty(parPath) && Directory.Exists(parPath))
        {
            path = parPath;
        }

        // A missing icon directory is returned as an exception, not thrown, and the path is still
        // cached.
        if (!Directory.Exists(path))
        {
            except = new Exception("Icon Verzeichnis nicht gefunden: " + path);
        }

        // The PNG directory is created on demand; a failure to create it is ignored.
        try
        {
            if (!Directory.Exists(pngpath))
            {
                Directory.CreateDirectory(pngpath);
            }
        }
        catch
        {
        }

        _iconPath = path;
        _iconTempPath = pngpath;

        iconPath = path;
        pngPath = pngpath;

        return except;
    }

    /// <summary>
    /// Get the Splash template path
    /// </summary>
    /// <param name="config">The application configuration.</param>
    /// <returns>The path of the splash template.</returns>
    public static string GetSplashTemplatePath(IConfiguration config)
    {
        var templateFile = Path.Combine(config["SeltavanConfiguration:AppPath"] ?? @".\", "Exec", "Templates", "Splash", "Splash.html");

        try
        {
            var parPath = GetParameterValue(config, "IXVONIXClient", "WEB", "SplashTemplateName");
            // "(LEER)" in any case means no template is set; a configured name is resolved against
            // the IconPath parameter and must end in .html and exist.
            if (!string.IsNullOrEmpty(parPath) && parPath.Trim().ToUpper() != "(LEER)")
            {
                parPath = Path.Combine(GetParameterValue(config, "IXVONIXClient", "Application", "IconPath"), parPath);
                if (parPath.Trim().ToUpper().EndsWith(".HTML") && File.Exists(parPath))
                {
                    templateFile = parPath;
                }
            }
        }
        catch
        {
        }

        return templateFile;
    }

    /// <summary>
    /// Get the Wait template path
    /// </summary>
    /// <param name="config">The application configuration.</param>
    /// <returns>The path of the wait template.</returns>
    public static string GetWaitTemplatePath(IConfiguration config)
    {
        return Path.Combine(config["SeltavanConfiguration:AppPath"] ?? @".\", "Exec", "Templates", "Wait", "Wait.html");
    }

    /// <summary>
    /// Get a Value from Parameter S_Parameter
    /// </summary>
    /// <param name="config">The application configuration.</param>
    /// <param name="application">The parameter application.</param>
    /// <param name="section">The parameter section.</param>
    /// <param name="key">The parameter key.</param>
    /// <returns>The parameter value, or an empty string when not found.</returns>
    public static string GetParameterValue(IConfiguration config, string application, string section, string key)
    {
        var retString = string.Empty;

        try
        {
            // Parameters are bound, not concatenated; the class is looked up by the name
            // S_Parameter.
            var cmd = "SELECT \"CLASS_ID\", \"OBJECT_ID\", \"GO_APPLICATION\", \"GO_SECTION\", \"GO_KEY\", \"GO_VALUE\" FROM \"TN_SYSTEM_SETTINGS\" WHERE \"CLASS_ID\" =  (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'S_Parameter') AND \"GO_APPLICATION\" = @1 AND \"GO_SECTION\" = @2 AND \"GO_KEY\" = @3";
            List<IDataParameter> parameter =
            [
                Communication.ConnectionManager.CreateParameter("@1", DbType.String, application.Length, ParameterDirection.Input, "GO_APPLICATION", application),
                Communication.ConnectionManager.CreateParameter("@2", DbType.String, section.Length, ParameterDirection.Input, "GO_SECTION", section),
                Communication.ConnectionManager.CreateParameter("@3", DbType.String, key.Length, ParameterDirection.Input, "GO_KEY", key),
            ];

            var result = Communication.ConnectionManager.ReadDictionary(config.GetValue<string>("SeltavanConfiguration:ConnectionString"), cmd, parameter);
            // Only the first matching row is read; a missing or null GO_VALUE gives an empty
            // string.
            if (result.Data != null && result.Data.Count > 0 && result.Data[0].ContainsKey("GO_VALUE") && result.Data[0]["GO_VALUE"] != null)
            {
                retString = result.Data[0]["GO_VALUE"].ToString();
            }
        }
        catch
        {
        }

        return retString!;
    }
}
