/*
 * Serves document endpoints over ASP.NET Core: token-checked access probes, downloads addressed by
 * class/object id or by a base64-encoded vault path, uploads that overwrite an existing vault
 * file, and uploads dropped into a per-job folder. Most actions call Document helpers that report
 * through ref outputs (error text, bytes, file name), and a non-blank error string ends the
 * request. A static handoff cache links two actions. GetOriginalDocumentObjectByObjectId with
 * option "1" stores a server path under the key token_classId_objectId.
 * GetOriginalDocumentByObjectId with the same values then streams that file from disk instead of
 * fetching bytes again.
 */
using static System.Convert;

namespace PririDex.Server.WebApi.Controllers
{
    using System.Text;
    using log4net;
    using Microsoft.AspNetCore.Cors;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.SignalR;
    using PririDex.Common.Requests;
    using PririDex.Server.WebApi.Communication;
    using PririDex.Server.WebApi.Hubs;

    [ApiController]
    [Route("[controller]")]
    public class DocumentController : ControllerBase
    {
        private readonly IConfiguration configuration;
        /// <summary>
        /// Passed unchanged into every Document call, which receives it along with the logger and
        /// configuration.
        /// </summary>
        private readonly IHubContext<IXVONIXClientHub> _hubContext;
        private readonly ILog _logger;
        private Services.StaticSeltavanResourcesService _seltavanResources;
        /// <summary>
        /// These messages are returned as BadRequest bodies by the vault-path and drag-drop
        /// actions; the third is the fixed ErrorMessage of UploadDragDropDocuments.
        /// </summary>
        internal const string InvalidVaultPathMessage = "Ungültiger Dokumentpfad.";
        internal const string InvalidDragDropNameMessage = "Ungültiger Dateiname.";
        internal const string ServerPathDropRemovedMessage = "Server-side path drops are not supported. Upload the file instead.";

        /// <summary>
        /// The route segment carries a UTF-8 path as base64, e.g. "YQ==" decodes to "a". Only
        /// FormatException from malformed base64 is turned into false with an empty path. Bytes
        /// that are not valid UTF-8 still decode, with replacement characters.
        /// </summary>
        internal static bool TryDecodeVaultPath(string encoded, out string vaultPath)
        {
            try
            {
                vaultPath = Encoding.UTF8.GetString(FromBase64String(encoded));
                return true;
            }
            catch (FormatException)
            {
                vaultPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Builds the root appPath/Exec/Work/DragDrop, resolves jobId under that root, then
        /// resolves fileName under the resolved job directory. A null from either step yields
        /// false. Both outputs are set to empty first, so every return path assigns them.
        /// </summary>
        internal static bool TryResolveDragDropFile(
            string appPath, string jobId, string fileName,
            out string jobDirectory, out string filePath)
        {
            jobDirectory = string.Empty;
            filePath = string.Empty;
            var dragDropRoot = Path.Combine(appPath, "Exec", "Work", "DragDrop");
            var resolvedDir = Services.HelpFunctions.ResolveWithinBase(dragDropRoot, jobId);
            // Resolution short-circuits: the file name is not resolved when the job directory
            // already failed.
            var resolvedFile = resolvedDir == null
                ? null
                : Services.HelpFunctions.ResolveWithinBase(resolvedDir, fileName);
            if (resolvedDir == null || resolvedFile == null)
            {
                return false;
            }
            jobDirectory = resolvedDir;
            filePath = resolvedFile;
            return true;
        }

        public DocumentController(IConfiguration config, IHubContext<IXVONIXClientHub> ixvonixClientHub,
                                  Services.StaticSeltavanResourcesService seltavanResources)
        {
            configuration = config;
            _hubContext = ixvonixClientHub;
            this._logger = LogManager.GetLogger("DocumentController");
            this._seltavanResources = seltavanResources;
        }

        /// <summary>
        /// The response starts as status "400" with ServerPathDropRemovedMessage. Even a valid
        /// token only returns that same body, so this action never accepts a drop; DragDropDocument
        /// takes the file as an upload.
        /// </summary>
        [HttpPost("UploadDragDropDocuments", Name = "UploadDragDropDocuments")]
        public IActionResult UploadDragDropDocuments(Common.Requests.HasAccessToDocumentsRequest req)
        {
            var returnValue = new SeltavanApiResponse<HasAccessToDocumentsResponse>
            {
                StatusCode = "400",
                Response = null!,
                ErrorMessage = ServerPathDropRemovedMessage
            };

            try
            {
                var errorMsg = string.Empty;

                // A blank token is answered with HTTP 200 and "Invalid Token." in the body, not
                // with BadRequest.
                if (string.IsNullOrWhiteSpace(req.Token))
                {
                    returnValue.ErrorMessage = "Invalid Token.";
                    return Ok(returnValue);
                }

                // CheckToken reports failure by filling errorMsg; any non-blank text becomes a
                // BadRequest carrying that text.
                Communication.ClientCom.CheckToken(configuration, req.Token, ref errorMsg);

                if (!string.IsNullOrWhiteSpace(errorMsg))
                {
                    return BadRequest(errorMsg);
                }

                return Ok(returnValue);
            }
            catch (Exception ex)
            {
                // Exceptions, including any thrown while checking the token, are reported as HTTP
                // 200 with an authentication-failure message and a null Response.
                var errorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                returnValue.ErrorMessage = errorMessage;
                returnValue.Response = null!;

                return Ok(returnValue);
            }
        }

        /// <summary>
        /// Only the token is checked. On success StatusCode becomes "200", while Response keeps the
        /// HasAccess = false it was created with.
        /// </summary>
        [HttpPost("HasAccessToDocuments", Name = "HasAccessToDocuments")]
        public IActionResult HasAccessToDocuments(Common.Requests.HasAccessToDocumentsRequest req)
        {
            var returnValue = new SeltavanApiResponse<HasAccessToDocumentsResponse>
            {
                StatusCode = "400",
                Response = new HasAccessToDocumentsResponse
                {
                    HasAccess = false
                }
            };

            try
            {
                var errorMsg = string.Empty;

                if (string.IsNullOrWhiteSpace(req.Token))
                {
                    returnValue.ErrorMessage = "Invalid Token.";
                    returnValue.Response = null!;
                    return Ok(returnValue);
                }

                Communication.ClientCom.CheckToken(configuration, req.Token, ref errorMsg);

                if (!string.IsNullOrWhiteSpace(errorMsg))
                {
                    return BadRequest(errorMsg);
                }

                returnValue.StatusCode = "200";

                return Ok(returnValue);
            }
            catch (Exception ex)
            {
                var errorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                returnValue.ErrorMessage = errorMessage;
                returnValue.Response = null!;

                return Ok(returnValue);
            }
        }

        /// <summary>
        /// The cache is static, so an entry put during one request is visible to later requests,
        /// even though controllers are created per request. It is built with the system time
        /// provider.
        /// </summary>
        private static readonly Services.OriginalDocumentHandoffCache HandoffCache =
            new(System.TimeProvider.System);

        /// <summary>
        /// With option "1", FileName is always set, and non-empty bytes are stored in the cache as
        /// a UTF-8 string under fileKey; no error is set even when the bytes are empty. Any other
        /// option only reports FileName, or "No File Content." when the bytes are empty. The bytes
        /// themselves never go into the response.
        /// </summary>
        internal static FileResponse BuildOriginalDocumentResponse(
            Services.OriginalDocumentHandoffCache cache, string fileKey,
            string option, string fileName, byte[] enginePath)
        {
            var returnValue = new FileResponse();

            if (option == "1")
            {
                returnValue.FileName = fileName;

                if (enginePath.Length > 0)
                {
                    // The bytes are kept as a path string, not as file content, because
                    // GetOriginalDocumentByObjectId later opens that path with a FileStream.
                    cache.Put(fileKey, Encoding.UTF8.GetString(enginePath), fileName);
                }

                return returnValue;
            }

            if (enginePath.Length > 0)
            {
                returnValue.FileName = fileName;
            }
            else
            {
                returnValue.Error = "No File Content.";
            }

            return returnValue;
        }

        /// <summary>
        /// Asks Document for the original with both flags true, then passes the result to
        /// BuildOriginalDocumentResponse. An error is returned as HTTP 200 with Error set.
        /// </summary>
        [HttpGet]
        [Route("GetOriginalDocumentObjectByObjectId/{classId}/{objectId}")]
        public IActionResult GetOriginalDocumentObjectByObjectId(string classId, string objectId, string token, string option)
        {
            var returnValue = new FileResponse();
            var errorMsg = string.Empty;
            var data = Array.Empty<byte>();
            var fileName = string.Empty;

            Document.GetDocumentByObjectId(this._logger, configuration, _hubContext, classId, objectId, token,
                true, true, ref errorMsg, ref data, ref fileName);

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                returnValue.Error = errorMsg;
                return Ok(returnValue);
            }

            // Key example: token "t", classId "5", objectId "9" gives "t_5_9". It must be built
            // exactly as in GetOriginalDocumentByObjectId, or the later lookup misses.
            var fileKey = token + "_" + classId + "_" + objectId;
            return Ok(BuildOriginalDocumentResponse(HandoffCache, fileKey, option, fileName, data));
        }

        /// <summary>
        /// objectId is parsed with int.Parse, so a non-numeric value throws FormatException, which
        /// this action does not catch. Only the resulting file name, or an error, is returned.
        /// </summary>
        [HttpGet]
        [Route("CreateDocumentByObjectId/{classId}/{objectId}")]
        public IActionResult CreateDocumentByObjectId(string classId, string objectId, string token, string option)
        {
            var returnValue = new FileResponse();
            var errorMessage = string.Empty;
            var fileName = string.Empty;

            Document.CreateDocument(this._logger,
                configuration, _hubContext,
                token, classId, int.Parse(objectId),
                option, ref errorMessage, ref fileName);

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                returnValue.Error = errorMessage;

                return Ok(returnValue);
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                returnValue.FileName = fileName;
            }
            else
            {
                returnValue.Error = "No File Content.";
            }

            return Ok(returnValue);
        }

        /// <summary>
        /// Looks in the handoff cache first. On a miss, Document is called with flags true, false
        /// and its bytes are streamed from memory.
        /// </summary>
        [HttpGet]
        [Route("GetOriginalDocumentByObjectId/{classId}/{objectId}")]
        public IActionResult GetOriginalDocumentByObjectId(string classId, string objectId, string token)
        {
            var errorMsg = string.Empty;
            var data = Array.Empty<byte>();
            var fileName = string.Empty;
            var fileKey = token + "_" + classId + "_" + objectId;

            // On a cache hit Document is skipped, so errorMsg stays empty and the next check
            // passes.
            if (!HandoffCache.TryTake(fileKey, out var handoff))
            {
                Document.GetDocumentByObjectId(_logger, configuration, _hubContext, classId, objectId, token,
                    true, false, ref errorMsg, ref data, ref fileName);
            }

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                return BadRequest(errorMsg);
            }

            if (handoff is not null)
            {
                // The cached path is checked again because the file may be gone since it was
                // stored; that case yields 404.
                if (!System.IO.File.Exists(handoff.Path))
                {
                    return NotFound();
                }

                // The FileStream is handed to the file result, which disposes it after writing the
                // response.
                return File(new FileStream(handoff.Path, FileMode.Open, FileAccess.Read),
                            "application/octet-stream", handoff.FileName);
            }

            if (data != null && data.Length > 0)
            {
                return File(new MemoryStream(data), "application/octet-stream", fileName);
            }

            // No cache hit and no bytes gives an empty HTTP 200, not an error.
            return Ok();
        }

        /// <summary>
        /// Order: token check, non-empty upload, path decode, then Document (true, true) to obtain
        /// the server path. The target must already exist: it is cleared of attributes, deleted,
        /// and rewritten with the upload.
        /// </summary>
        [HttpPost]
        [Route("UploadDocumentByVaultPath/{vaultPath}")]
        [Consumes("multipart/form-data")]
        public IActionResult UploadDocumentByVaultPath([FromRoute] string vaultPath, [FromQuery] string token,
            [FromForm] UploadDocumentByVaultPathRequest request)
        {
            var file = request.File;
            var errorMessage = string.Empty;
            Communication.ClientCom.CheckToken(configuration, token, ref errorMessage);

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return BadRequest(errorMessage);
            }

            if (file == null || file.Length == 0)
            {
                return BadRequest("Uploaded file is empty.");
            }

            if (!TryDecodeVaultPath(vaultPath, out var decodedVaultPath))
            {
                return BadRequest(InvalidVaultPathMessage);
            }

            vaultPath = decodedVaultPath;
            var data = Array.Empty<byte>();
            var serverPath = string.Empty;

            Document.GetDocumentByVault(this._logger, configuration, _hubContext, vaultPath, token, true, true,
                ref errorMessage, ref data, ref serverPath);

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return BadRequest(errorMessage);
            }

            // serverPath is filled through the last ref argument of GetDocumentByVault.
            var serverFile = new FileInfo(serverPath);
            if (serverFile.Exists)
            {
                try
                {
                    // Resetting attributes to Normal clears read-only so Delete can proceed.
                    // Exceptions here are swallowed, and the write below uses FileMode.Create,
                    // which truncates an existing file.
                    System.IO.File.SetAttributes(serverFile.FullName, FileAttributes.Normal);
                    serverFile.Delete();
                }
                catch
                {
                }
            }
            else
            {
                // A missing target file is rejected and the path is echoed in the message.
                return BadRequest("No File: " + serverPath);
            }

            try
            {
                using (var uploadStream = file.OpenReadStream())
                using (var fileStream = new FileStream(serverFile.FullName, FileMode.Create, FileAccess.Write))
                {
                    uploadStream.CopyTo(fileStream);
                }
            }
            catch (Exception ex)
            {
                // Failures while copying the upload are returned as BadRequest with the exception
                // message.
                return BadRequest(ex.Message);
            }

            return Ok();
        }

        /// <summary>
        /// Served under the "DocumentViewer" CORS policy. The token is not checked here but passed
        /// to Document. Only origFile == "1" requests the original; the second flag is always
        /// false.
        /// </summary>
        [HttpGet]
        [Route("GetDocumentByVaultPath/{vaultPath}")]
        [EnableCors("DocumentViewer")]
        public IActionResult GetDocumentByVaultPath(string vaultPath, string token, string origFile)
        {
            var errorMsg = string.Empty;
            var data = Array.Empty<byte>();
            var fileName = string.Empty;
            if (!TryDecodeVaultPath(vaultPath, out var decodedVaultPath))
            {
                return BadRequest(InvalidVaultPathMessage);
            }
            vaultPath = decodedVaultPath;

            var returnOriginalFile = false;

            if (!string.IsNullOrEmpty(origFile) && origFile == "1")
            {
                returnOriginalFile = true;
            }

            Document.GetDocumentByVault(this._logger, configuration, _hubContext, vaultPath, token,
                returnOriginalFile, false,
                ref errorMsg, ref data, ref fileName);

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                return BadRequest(errorMsg);
            }

            if (data.Length > 0)
            {
                return File(new MemoryStream(data), "application/octet-stream", fileName);
            }

            return Ok();
        }

        /// <summary>
        /// Same as the vault-path download, but addressed by class and object id with both Document
        /// flags false.
        /// </summary>
        [HttpGet]
        [Route("GetDocumentByObjectId/{classId}/{objectId}")]
        [EnableCors("DocumentViewer")]
        public IActionResult GetDocumentByObjectId(string classId, string objectId, string token)
        {
            var errorMsg = string.Empty;
            var data = Array.Empty<byte>();
            var fileName = string.Empty;
            Document.GetDocumentByObjectId(this._logger, configuration, _hubContext, classId, objectId, token, false,
                false,
                ref errorMsg, ref data, ref fileName);

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                return BadRequest(errorMsg);
            }

            if (data.Length > 0)
            {
                return File(new MemoryStream(data), "application/octet-stream", fileName);
            }

            return Ok();
        }

        /// <summary>
        /// RequestSizeLimit(long.MaxValue) lifts the request-body size limit for this action. After
        /// the token check, the upload is read fully into memory before Ok is returned.
        /// </summary>
        [HttpPost]
        [Route("UploadDocumentByObjectId/{classId}/{objectId}")]
        [RequestSizeLimit(long.MaxValue)]
        public IActionResult UploadDocumentByObjectId(string classId, string objectId, string token, IFormFile file)
        {
            string errorMsg = string.Empty;
            Communication.ClientCom.CheckToken(configuration, token, ref errorMsg);

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                return BadRequest(errorMsg);
            }

            using (var uploadStream = file.OpenReadStream())
            using (var fileStream = new MemoryStream())
            {
                uploadStream.CopyTo(fileStream);

                return Ok();
            }
        }

        /// <summary>
        /// Stores an uploaded file under the job's drag-drop directory after a token check. Any
        /// existing file with the same name is replaced.
        /// </summary>
        [HttpPost]
        [Route("DragDropDocument")]
        [RequestSizeLimit(long.MaxValue)]
        public IActionResult DragDropDocument(string jobId, string token, IFormFile file)
        {
            string errorMsg = string.Empty;
            Communication.ClientCom.CheckToken(configuration, token, ref errorMsg);

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                return BadRequest(errorMsg);
            }

            // A missing AppPath setting becomes an empty string, which makes the drag-drop root
            // the relative path Exec/Work/DragDrop.
            var appPath = configuration.GetValue<string>("SeltavanConfiguration:AppPath") ?? string.Empty;
            // The client-supplied file name and jobId must both resolve under the drag-drop root;
            // otherwise the request is rejected with InvalidDragDropNameMessage.
            if (!TryResolveDragDropFile(appPath, jobId, file.FileName,
                                       out var docFolderName, out var docFilePath))
            {
                return BadRequest(InvalidDragDropNameMessage);
            }

            var docFolder = new DirectoryInfo(docFolderName);
            if (!docFolder.Exists)
            {
                // DirectoryInfo.Create also creates any missing parent directories.
                docFolder.Create();
            }

            var docFile = new FileInfo(docFilePath);
            if (docFile.Exists)
            {
                docFile.Delete();
            }

            // The whole upload is buffered in memory, then written out in one WriteTo call to a
            // file opened with FileMode.Create.
            using (var uploadStream = file.OpenReadStream())
            using (var fileStream = new MemoryStream())
            {
                uploadStream.CopyTo(fileStream);
                using (FileStream streamWriter = new FileStream(docFile.FullName, FileMode.Create))
                {
                    fileStream.WriteTo(streamWriter);
                }
                return Ok();
            }
        }
    }
}
