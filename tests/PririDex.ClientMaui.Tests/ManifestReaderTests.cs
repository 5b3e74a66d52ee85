/*
 * Checks that ManifestReader.ReadSettings turns manifest JSON into a Manifest, and that it rejects
 * a JSON null. Top-level name and theme color are read, plus the single seltavanSettings entry,
 * whose "1" and "0" string flags come out as true and false.
 */
using PririDex.ClientMaui.Components;

namespace PririDex.ClientMaui.Tests;

public class ManifestReaderTests
{
    [Fact]
    public void ReadsTheManifestKeysTheClientWritesIntoItsSettings()
    {
        Manifest manifest = ManifestReader.ReadSettings("""
            {"name":"PririDex","theme_color":"#112233","background_color":"#ffffff",
             "seltavanSettings":[{"apiUrl":"https://host/WebApi/","signalRHub":"https://host/WebApi/samtechub",
                                  "useLogging":"1","qrCodeLogin":"0","main-tab-fore-color":"#000000"}]}
            """);

        Assert.Equal("PririDex", manifest.Name);
        Assert.Equal("#112233", manifest.ThemeColor);
        SeltavanSetting setting = Assert.Single(manifest.SeltavanSettings!);
        Assert.Equal("https://host/WebApi/", setting.ApiUrl);
        Assert.True(setting.UseLogging);
        Assert.False(setting.QrCodeLogin);
        Assert.Equal("#000000", setting.MainTabForeColor);
    }

    [Fact]
    public void NullManifestIsRejected()
    {
        // The literal JSON null yields no object, and the reader must throw
        // InvalidOperationException rather than hand back a null manifest.
        Assert.Throws<InvalidOperationException>(() => ManifestReader.ReadSettings("null"));
    }
}
