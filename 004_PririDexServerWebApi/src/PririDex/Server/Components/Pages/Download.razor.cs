/*
 * Renders the root download page, deciding whether an installer can be offered and which URL and
 * file name to link. On initialization it asks the installer cache for an existing file, records
 * availability from that and reads the artifact version from it; the download controller uses that
 * version to build the file name. Without an HTTP context, fixed relative values are used instead.
 */
namespace PririDex.Server.Components.Pages;

using System;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using PririDex.Infrastructure.Updates;
using PririDex.Server.WebApi.Controllers;
using PririDex.Server.WebApi.Services;

[Route("/")]
public partial class Download : ComponentBase
{
    [Inject]
    private IConfiguration Configuration { get; set; } = null!;

    [Inject]
    private InstallerCacheService InstallerCache { get; set; } = null!;

    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }

    private bool IsInstallerAvailable { get; set; }

    private bool IsInstallerConfigured =>
        !string.IsNullOrWhiteSpace(this.Configuration["SeltavanConfiguration:MauiInstaller"]);

    /// <summary>
    /// Prepending the request's path base keeps the link valid when the app is hosted under a
    /// sub-path.
    /// </summary>
    private string DownloadUrl =>
        this.HttpContext?.Request.PathBase.Add("/download/PririDex.ClientMaui.exe").Value
            ?? "/download/PririDex.ClientMaui.exe";

    private Version? ArtifactVersion { get; set; }

    private string DownloadFileName
    {
        get
        {
            if (this.HttpContext is not null)
            {
                return DownloadController.CreateDownloadFileName(this.ArtifactVersion, this.HttpContext.Request);
            }
            return "PririDex.ClientMaui.exe";
        }
    }

    protected override void OnInitialized()
    {
        string? installerPath = this.InstallerCache.GetExistingInstallerPath();
        this.IsInstallerAvailable = installerPath is not null;
        if (installerPath is null)
        {
            return;
        }

        // Broad sharing lets the read proceed while others write or delete the file; I/O or access
        // errors leave ArtifactVersion null.
        try
        {
            using FileStream stream = new(
                installerPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            this.ArtifactVersion = InstallerArtifactVersion.TryRead(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
