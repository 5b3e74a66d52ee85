/*
 * Serves the cached client installer at a fixed download URL for GET and HEAD. HEAD only asks
 * InstallerCacheService for an already existing path, while GET awaits the asynchronous lookup;
 * either way a missing installer yields a 503 HTML page in German. The installer's version is read
 * through InstallerArtifactVersion and, when the caller names a target version, must match it or
 * the download is refused with 409. Successful responses get a file name built from the version
 * and request host, a no-cache header, the version header when known and range support.
 */
using Microsoft.AspNetCore.Mvc;
using PririDex.Infrastructure.Updates;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("download")]
    public sealed class DownloadController : ControllerBase
    {
        /// <summary>
        /// Query parameter naming the version the caller expects; when it is absent no version
        /// check is made.
        /// </summary>
        public const string TargetVersionQueryName = "version";
        /// <summary>
        /// Response header carrying the installer version, set only when it could be read.
        /// </summary>
        public const string ArtifactVersionHeaderName = "X-Seltavan-Installer-Version";

        private readonly InstallerCacheService _installerCache;
        private readonly ILogger<DownloadController> _logger;

        public DownloadController(
            InstallerCacheService installerCache,
            ILogger<DownloadController> logger)
        {
            _installerCache = installerCache;
            _logger = logger;
        }

        [HttpGet("PririDex.ClientMaui.exe")]
        [HttpHead("PririDex.ClientMaui.exe")]
        public async Task<IActionResult> GetInstallerAsync(CancellationToken cancellationToken)
        {
            var path = HttpMethods.IsHead(Request.Method)
                ? _installerCache.GetExistingInstallerPath()
                : await _installerCache.GetInstallerPathAsync(cancellationToken);
            if (path == null)
            {
                Response.StatusCode = StatusCodes.Status503ServiceUnavailable;

                return Content(
                    "<!doctype html>\r\n<html lang=\"de\"><head><meta charset=\"utf-8\"><title>Download nicht verfuegbar</title></head>\r\n<body><p>Der Download ist derzeit nicht verfügbar. Bitte wenden Sie sich an Ihren Administrator.</p></body></html>",
                    "text/html",
                    System.Text.Encoding.UTF8);
            }

            // Other handles may read, write or delete the file while this download streams it;
            // bufferSize 1 turns off FileStream's own buffering.
            var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 1,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            var artifactVersion = InstallerArtifactVersion.TryRead(stream);

            var targetVersion = (string?)Request.Query[TargetVersionQueryName];
            // Trace: target "2.0" with an unreadable artifact (null) parses but never equals null,
            // so it is refused, as is any unparsable target. The stream is disposed here because
            // no FileResult takes ownership of it.
            if (targetVersion is not null
                && (!InstallerArtifactVersion.TryParse(targetVersion, out var requested)
                    || !requested.Equals(artifactVersion)))
            {
                await stream.DisposeAsync();
                _logger.LogWarning(
                    "Refused an automatic MAUI installer download for target {TargetVersion}; the cached artifact is {ArtifactVersion}.",
                    targetVersion,
                    artifactVersion?.ToString() ?? "unreadable");

                Response.StatusCode = StatusCodes.Status409Conflict;
                return Content(
                    "Die angeforderte Version ist auf dem Server derzeit nicht verfügbar.",
                    "text/plain",
                    System.Text.Encoding.UTF8);
            }

            var fileName = CreateDownloadFileName(artifactVersion, Request);

            var contentDisposition =
                new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            contentDisposition.SetHttpFileName(fileName);
            Response.GetTypedHeaders().ContentDisposition = contentDisposition;

            Response.GetTypedHeaders().CacheControl =
                new Microsoft.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true
                };

            if (artifactVersion is not null)
            {
                Response.Headers[ArtifactVersionHeaderName] = artifactVersion.ToString();
            }

            // enableRangeProcessing lets clients request byte ranges, for example to resume an
            // interrupted download.
            return File(
                stream,
                "application/octet-stream",
                enableRangeProcessing: true);
        }

        /// <summary>
        /// Example: version 1.2.3 and filename host h give "PririDex.ClientMaui_1.2.3_{h}.exe"; the
        /// tripled braces emit literal braces around the host, and a null version drops its
        /// segment, giving "PririDex.ClientMaui_{h}.exe".
        /// </summary>
        internal static string CreateDownloadFileName(
            Version? artifactVersion,
            HttpRequest request)
        {
            var versionPart = artifactVersion is null
                ? string.Empty
                : $"{artifactVersion}_";

            return $"PririDex.ClientMaui_{versionPart}{{{PublicRequestInfo.GetFilenameHost(request)}}}.exe";
        }
    }
}
