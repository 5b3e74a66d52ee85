/*
 * Exports a list of objects into a folder the user picks in the browser. SelectFolder stores the
 * list and asks the imported JavaScript module to open the folder picker, passing a .NET object
 * reference. The module answers through DirectorySelected or DirectorySelectionError.
 * DirectorySelected stores the folder and sets a flag, and the next OnAfterRenderAsync runs
 * DownloadFiles on the stored list. Each object's file is fetched over HTTP and written into the
 * folder by the module's "createFile". Every failure becomes a "name: reason" line that is logged,
 * sent to Sentry and listed in a closing message box.
 */
using Microsoft.AspNetCore.Components;

using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Dialog;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Common.Requests;
using System.Net.Http.Json;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sentry;
using PririDex.Common.Logging;
using System.Net;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls
{
    public class FileSelection : ComponentBase, IAsyncDisposable
    {
        #region Inject
        [Inject]
        private IAccountManagement StateProvider
        {
            get;
            set;
        }

        [Inject]
        private IImageCacheService ImageCacheService
        {
            get;
            set;
        }

        [Inject]
        private IHelperService HelperService
        {
            get;
            set;
        }

        [Inject]
        private ICameraService CameraService
        {
            get;
            set;
        }

        [Inject]
        private SplashScreenHandler Splash
        {
            get;
            set;
        }
        [Inject]
        private MemoryLogger Logger
        {
            get;
            set;
        }
        [Inject]
        private ThemeFactory ThemesFactory
        {
            get;
            set;
        }

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling
        {
            get;
            set;
        }

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling
        {
            get;
            set;
        }

        [Inject]
        private ClipboardService ClipboardService
        {
            get;
            set;
        }

        [Inject]
        private BasicObjectManager Bom
        {
            get;
            set;
        }
       
        [Inject]
        private ISeltavanClientClient SeltavanClient
        {
            get;
            set;
        }
        [Inject]
        private IJSRuntime Js
        {
            get;
            set;
        }
        #endregion

        private string selectedFolder;
        private bool _downloadFiles;
        private List<BasicObject> _filesToDownload;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The button is hidden and calls the global function triggerSelectFolder; the
            // component shows nothing visible.
            __builder.AddMarkupContent(0, "<button id=\"selectFolderButton\" onclick=\"triggerSelectFolder()\" style=\"display: none;\">Select Folder</button>");
        }

        private DotNetObjectReference<FileSelection> _fileSelectionRef;
        private IJSObjectReference _moduleTaskFolder;

        /// <summary>
        /// If the module import fails, _moduleTaskFolder stays null. SelectFolder then does
        /// nothing, and DownloadFile would report every file as failed.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    _fileSelectionRef = DotNetObjectReference.Create(this);
                    var lst_module = await Js.InvokeAsync<IJSObjectReference>("import", 
                        "./_content/PririDex.SharedComponents/folderSelection.js");
                    _moduleTaskFolder = lst_module;
                }
                catch (Exception exception)
                {
                    Log4NetLogger.Debug(typeof(FileSelection), $"{nameof(OnAfterRenderAsync)} failed", exception);
                }
            }
            if (_downloadFiles)
            {
                // Cleared before the awaited export, so a render triggered during the export does
                // not start it a second time.
                _downloadFiles = false;

                if (_filesToDownload != null)
                {
                    await DownloadFiles(_filesToDownload);
                    // The list is dropped after the export, so the same objects are not exported
                    // again without a new SelectFolder call.
                    _filesToDownload = null;
                }
            }
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Downloads the objects one after another. A null result counts as placed, and any other
        /// result is kept as a failure line. For example, five objects with two failures give
        /// placed = 3 and two lines, and the message type becomes Warning.
        /// </summary>
        private async Task DownloadFiles(List<BasicObject> lst)
        {
            int placed = 0;
            var failures = new List<string>();
            for (int i = 0; i < lst.Count; i++)
            {
                var failure = await DownloadFile(lst[i]);
                if (failure == null)
                    placed++;
                else
                    failures.Add(failure);
            }

            // Telemetry errors are swallowed so that the summary message box is still shown.
            try
            {
                SentrySdk.Logger.LogInfo(log =>
                {
                    log.SetAttribute("selected", lst.Count);
                    log.SetAttribute("placed", placed);
                    log.SetAttribute("failed", failures.Count);
                }, "folder_export.completed");
            }
            catch
            {
            }

            // The summary appears only when the handler is an SmMessageBox; otherwise the outcome
            // is visible only in the logs.
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox handler)
            {
                var text = $"Es wurde(n) {placed} Dateie(n) abgelegt.";
                var type = MessageType.Message;

                if (failures.Count > 0)
                {
                    text += $"\n\nNicht abgelegt:\n{string.Join("\n", failures)}";
                    type = MessageType.Warning;
                }

                await handler.ShowMessageBoxAsync(text, type);
            }
        }

        /// <summary>
        /// Makes two requests. The first, with option=1, returns a JSON FileResponse that is
        /// checked for status, null and Error and supplies the file name. The second returns the
        /// file content itself. It returns null on success; on failure it returns the line built by
        /// Fail.
        /// </summary>
        private async Task<string> DownloadFile(BasicObject basicObject)
        {
            // The label starts as "ClassId/ObjectId", for example "12/345". Once the server
            // provides a file name, the label is replaced by it, so later failures name the file.
            var label = $"{basicObject.ClassId}/{basicObject.ObjectId}";

            if (_moduleTaskFolder == null)
            {
                return Fail(basicObject, label, "Die Ordnerauswahl ist nicht geladen.");
            }
            
            try
            {
                // A null BaseAddress interpolates as an empty prefix, leaving a relative path in
                // the URL.
                var baseUrl = StateProvider.GetHttpClient().BaseAddress?.ToString();
                var url = $"{baseUrl}Document/GetOriginalDocumentObjectByObjectId/{basicObject.ClassId}/{basicObject.ObjectId}" +
                    $"?token={StateProvider.GetTokenId()}&option=1";

                var response = await StateProvider.GetHttpClient().GetAsync(url);

                if (!response.IsSuccessStatusCode)
                {
                    return Fail(basicObject, label, $"Der Server antwortete mit {(int)response.StatusCode}.");
                }

                var fileResponse = await response.Content.ReadFromJsonAsync<FileResponse>();

                if (fileResponse == null)
                {
                    return Fail(basicObject, label, "Keine Antwort vom Server.");
                }
                if (!string.IsNullOrWhiteSpace(fileResponse.Error))
                {
                    return Fail(basicObject, label, fileResponse.Error);
                }
                // When the server gives no file name, a random GUID with ".txt" is used, so the
                // file can still be written.
                var fileName = string.IsNullOrWhiteSpace(fileResponse.FileName) ? 
                    $"{Guid.NewGuid()}.txt" : fileResponse.FileName;
                label = fileName;

                url = $"{baseUrl}Document/GetOriginalDocumentByObjectId/{basicObject.ClassId}/{basicObject.ObjectId}" +
                    $"?token={StateProvider.GetTokenId()}";

                // This separate client has no BaseAddress and uses the absolute URL built above.
                // Its infinite timeout lets large files finish, and SentryHttpMessageHandler
                // records the request.
                using (var client = new HttpClient(new SentryHttpMessageHandler()) { Timeout = Timeout.InfiniteTimeSpan })
                {
                    // ResponseHeadersRead returns once the headers arrive, so the status is
                    // checked before the body is read.
                    using var fileResponses = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

                    if (!fileResponses.IsSuccessStatusCode)
                    {
                        // The response body is read as detail text only for status 400. For
                        // example, a 400 with body "x\n" yields reason "(400): x", while a 500
                        // yields "(500)." with no detail.
                        var detail = fileResponses.StatusCode == HttpStatusCode.BadRequest ? (await fileResponses.Content.ReadAsStringAsync()) : string.Empty;

                        var reason = $"Download fehlgeschlagen ({(int)fileResponses.StatusCode})";
                        reason += string.IsNullOrWhiteSpace(detail) ? "." : $": {detail.Trim()}";

                        return Fail(basicObject, fileName, reason);
                    }

                    var content = await fileResponses.Content.ReadAsByteArrayAsync();

                    // An empty body is treated as a failure, and no file is created for it.
                    if (content.Length == 0)
                    {
                        return Fail(basicObject, fileName, "Der Server lieferte keinen Dateiinhalt.");
                    }
                    // The bytes are passed as a Base64 string together with the folder value that
                    // DirectorySelected received.
                    await _moduleTaskFolder.InvokeVoidAsync("createFile", selectedFolder, fileName,
                        Convert.ToBase64String(content));
                    
                    return null;
                }
            }
            catch (JSException exception)
            {
                return Fail(basicObject, label, FirstLine(exception.Message));
            }
            catch (Exception exception)
            {
                return Fail(basicObject, label, exception.Message);
            }
        }

        /// <summary>
        /// Writes the failure to the log and to Sentry. It returns the "name: reason" text that
        /// DownloadFiles lists in its summary.
        /// </summary>
        private static string Fail(BasicObject basicObject, string name, string reason)
        {
            Log4NetLogger.Warn(typeof(FileSelection), $"Export to folder failed for {name}: {reason}");
            try
            {
                SentrySdk.Logger.LogWarning(log =>
                {
                    log.SetAttribute("class_id", basicObject.ClassId);
                    log.SetAttribute("object_id", basicObject.ObjectId);
                    log.SetAttribute("file_name", name);
                    log.SetAttribute("reason", reason);
                }, "folder_export.file_failed");
            }
            catch
            {
            }

            return $"{name}: {reason}";
        }

        private static string FirstLine(string text)
        {
            // For example, "a\r\nb" ends at index 1 and gives "a"; text with no line break is
            // returned whole.
            var end = text.IndexOfAny(new[] { '\r', '\n' });

            return end < 0 ? text : text[..end];
        }

        /// <summary>
        /// When the module is not loaded, the call does nothing and the list is not stored.
        /// </summary>
        public async Task SelectFolder(List<BasicObject> lst)
        {
            if (_moduleTaskFolder != null)
            {
                _filesToDownload = lst;
                try
                {
                    await _moduleTaskFolder.InvokeVoidAsync("clickSelectFolder", _fileSelectionRef);
                }
                catch (Exception exception)
                {
                    Log4NetLogger.Debug(typeof(FileSelection), $"{nameof(SelectFolder)} failed", exception);
                }
            }
        }
        
        /// <summary>
        /// Called from JavaScript. StateHasChanged triggers a render, and the export then runs in
        /// OnAfterRenderAsync.
        /// </summary>
        [JSInvokable]
        public void DirectorySelected(string folderInfo)
        {
            selectedFolder = folderInfo;
            _downloadFiles = true;
            StateHasChanged();
        }

        [JSInvokable]
        public async Task DirectorySelectionError(string error)
        {
            // The pending list is dropped so that a later folder selection does not export these
            // objects.
            _filesToDownload = null;
            Log4NetLogger.Warn(typeof(FileSelection), $"Folder selection failed: {error}");
            try
            {
                SentrySdk.Logger.LogWarning(log =>
                {
                    log.SetAttribute("reason", error);
                }, "folder_export.folder_rejected");
            }
            catch
            {
            }

            if (StateProvider.GetMessageBoxHandler() is SmMessageBox handler)
            {
                await handler.ShowMessageBoxAsync($"Der Ordner kann nicht verwendet werden: {error}", Common.Dialog.MessageType.Warning);
            }
        }

        /// <summary>
        /// Disposes the JavaScript module first, then the object reference, so no more callbacks
        /// reach this component afterwards.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_moduleTaskFolder != null)
            {
                await _moduleTaskFolder.DisposeAsync();
                _moduleTaskFolder = null;
            }

            _fileSelectionRef?.Dispose();
            _fileSelectionRef = null;
        }
    }
}
