/*
 * Provides static hashing and ZIP helpers. It computes the SHA-256 of a string's UTF-8 bytes or of
 * a file's contents as uppercase hex. It zips a folder tree while skipping chosen extensions, and
 * it extracts an archive into a folder, overwriting existing files. The class is abstract and
 * every member is static, so the helpers are called on the type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PririDex.Common.Helpers
{
    public abstract class HelpFunctions
    {
        public static string CalculateSha256Hash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha256.ComputeHash(bytes);
                // Convert.ToHexString yields 64 uppercase hex digits for the 32-byte hash, with no
                // separators.
                return Convert.ToHexString(hash);
            }
        }

        public static string CalculateFileSha256(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path must not be empty.", nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found.", filePath);

            using var stream = File.OpenRead(filePath);
            using var sha256 = SHA256.Create();

            // Hashes the stream in blocks, so the whole file is never loaded into memory.
            var hashBytes = sha256.ComputeHash(stream);
            return Convert.ToHexString(hashBytes);
        }

        public static void ZipFolderExcludeExtensions(string sourceFolder, string zipFilePath, params string[] excludedExtensions)
        {
            // Checked before the old archive is deleted, so a missing source folder leaves an
            // existing ZIP in place.
            if (!Directory.Exists(sourceFolder))
                throw new DirectoryNotFoundException("Folder not found: " + sourceFolder);

            // Normalize extensions to lower-case + include leading dot
            HashSet<string> exclude = excludedExtensions
                .Select(ext => ext.StartsWith(".") ? ext.ToLower() : "." + ext.ToLower())
                .ToHashSet();

            // Ensure directory exists
            var zipDirectory = Path.GetDirectoryName(zipFilePath);
            // A bare file name has an empty directory part, so in that case nothing is created.
            if (!string.IsNullOrEmpty(zipDirectory))
                Directory.CreateDirectory(zipDirectory);

            // Delete ZIP if already exists
            if (File.Exists(zipFilePath))
                File.Delete(zipFilePath);

            // Create mode fails if the file already exists, which is why any old archive is
            // deleted first.
            using var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create);

            // Recursively add all files except the excluded ones
            foreach (string filePath in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
            {
                // Example: "Report.PDF" gives ".pdf", which matches an exclusion given as "pdf" or
                // as ".PDF" after normalization.
                string ext = Path.GetExtension(filePath).ToLower();

                if (exclude.Contains(ext))
                    continue;

                // Entry names keep the folder structure below sourceFolder.
                string relativePath = Path.GetRelativePath(sourceFolder, filePath);
                archive.CreateEntryFromFile(filePath, relativePath, CompressionLevel.Optimal);
            }
        }

        public static void ExtractZipToFolder(string zipFilePath, string targetFolder)
        {
            if (string.IsNullOrWhiteSpace(zipFilePath))
                throw new ArgumentException("ZIP file path cannot be empty.", nameof(zipFilePath));

            if (!File.Exists(zipFilePath))
                throw new FileNotFoundException("ZIP file not found.", zipFilePath);

            // Ensure target folder exists
            Directory.CreateDirectory(targetFolder);

            // Extract everything, overwriting existing files
            ZipFile.ExtractToDirectory(zipFilePath, targetFolder, overwriteFiles: true);
        }
    }
}
