/*
 * Checks client start-up: building the MAUI app yields a configuration that already carries the
 * server settings, and the image cache, when given an icon archive as a "FILE:"-prefixed path,
 * unpacks its icons into its local folder. The archive test swaps the MAUI file system through the
 * non-public static SetCurrent so that the cache is built against a temporary app-data folder, and
 * resets it right after construction. The temporary root, with the archive and everything unpacked
 * into it, is deleted when the test ends.
 */
using System.IO.Compression;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using PririDex.ClientMaui.Components;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.ClientMaui.Tests;

public sealed class ClientStartTests
{
    [Fact]
    public void StartBuildsTheClientWithItsEmbeddedServerSettings()
    {
        var app = MauiProgram.CreateMauiApp();

        var configuration = app.Services.GetRequiredService<IConfiguration>();
        Assert.Equal("http://localhost:5230/WebApi/", configuration["SeltavanConfiguration:ApiAdress"]);
        Assert.Equal("http://localhost:5230/WebApi/samtechub", configuration["SeltavanConfiguration:SignalRHub"]);
    }

    // The start hands the icon archive over as "FILE:<path>"; the icons in that archive land in the image cache.
    [Fact]
    public async Task StartExtractsTheIconArchiveItIsGiven()
    {
        string root = Directory.CreateTempSubdirectory("pririDex-maui-icons-").FullName;
        try
        {
            // FileSystem has no public setter, so reflection reaches the non-public static
            // SetCurrent; the null-forgiving operator means a missing method fails here with a
            // null reference.
            var setCurrent = typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!;
            setCurrent.Invoke(null, [new AppData(Path.Combine(root, "appdata"))]);
            ImageCacheService cache;
            try
            {
                // The cache is constructed while the substitute file system is current, so the
                // directories it takes come from AppData under the temporary root.
                cache = new ImageCacheService(new SocketsHttpHandler());
            }
            finally
            {
                // SetCurrent is called with null whether or not construction succeeded, so the
                // substitute is not left current for other tests.
                setCurrent.Invoke(null, [null]);
            }

            string archive = Path.Combine(root, "icons.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                // A single entry holding a few bytes of text is enough, because the test only
                // checks that a file of that name appears, not that it is a valid image.
                using var entry = new StreamWriter(zip.CreateEntry("flag_16.png").Open());
                entry.Write("png");
            }

            await cache.CacheImages(new HttpClient(), new LookupClassManager(), "FILE:" + archive);

            Assert.True(File.Exists(Path.Combine(cache.GetLocalPath(), "flag_16.png")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Substitute file system whose app-data and cache directories are the same folder; it reports
    /// every package file as absent, and opening one throws.
    /// </summary>
    private sealed class AppData(string directory) : IFileSystem
    {
        public string AppDataDirectory => directory;
        public string CacheDirectory => directory;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }
}
