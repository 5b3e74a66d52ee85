using System;
using System.IO;

namespace PririDex.ClientMaui.Components
{
    /// <summary>
    /// Reads-and-deletes the <c>basepath.txt</c> file next to the executable.
    /// The contents are the absolute path to the unpacked current install.
    /// </summary>
    internal static class InstallBasePathFile
    {
        internal const string FileName = "basepath.txt";

        /// <summary>
        /// Reads <c>basepath.txt</c> next to the running executable, deletes it,
        /// and returns its trimmed content. Returns null when the file is missing,
        /// empty or unreadable; never throws.
        /// </summary>
        internal static string? Consume()
        {
            string path;
            string content;

            try
            {
                // The folder comes from ProcessPath, which can be null; in that case dir is empty
                // and the method returns null.
                var dir = Path.GetDirectoryName(Environment.ProcessPath);
                if (string.IsNullOrWhiteSpace(dir)) return null;

                path = Path.Combine(dir, FileName);
                if (!File.Exists(path)) return null;

                content = File.ReadAllText(path).Trim();
            }
            catch
            {
                return null;
            }

            // Delete failures are ignored, so a file that cannot be deleted is read again on the
            // next start.
            try { File.Delete(path); } catch { }

            // A file that holds only whitespace is still deleted and yields null.
            return content.Length > 0 ? content : null;
        }
    }
}
