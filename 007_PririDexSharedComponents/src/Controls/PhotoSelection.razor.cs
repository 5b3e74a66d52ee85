/*
 * Lets a connected client ask this browser session for photos or files, then returns what the user
 * picked. OnInitializedAsync registers ShowPhotoSelection as the "ShowPhotoSelection" callback.
 * That callback stores the deserialized request, and OnAfterRenderAsync consumes it on a later
 * render: it either resolves the request through ConfigurationHelper's local upload request or
 * starts SelectPhotoAsync (camera capture or a script-driven picker). Picked files arrive in
 * HandleChange or OnSelectHandler, or come straight from the camera, and all end in
 * SendResultToServer. That method claims the pending _windowId, writes each file to a temp folder,
 * uploads the files in parallel through ProgressTracker and UploadTask while _progress feeds the
 * modal's progress bars, and sends a ShowPhotoSelectionResult to the requesting client.
 */
namespace PririDex.SharedComponents.Controls;

using Application;

using Common.Dialog;
using Common.DisplaySettings;
using Common.Infrastructure;
using Common.Logging;
using Common.Models.Identity;
using Common.Objects.Seltavan;
using Common.Requests;
using Common.Serialization;
using DisplaySettings;
using Grid;
using Infrastructure.Data;
using Loading;
using PririDex.Common;
using ProfileCard.Settings;
using PririDex.Common.Identity;
using Sentry;
using Services;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Common.Icons;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Editor;
using Telerik.SvgIcons;
using System.Web;
using Exception = System.Exception;

/// <summary>
/// A Razor component that lets the user select or capture photos and files on request of the connected client
/// and uploads them to the server.
/// </summary>
public partial class PhotoSelection : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// File select record
    /// </summary>
    private TelerikFileSelect? _fileSelect;

    /// <summary>
    /// Files read by HandleChange or OnSelectHandler; cleared at the start of each selection and by
    /// ClearWindowAsync. The same list instance goes to SendResultToServer, which may null each
    /// entry's Content and set its JobId after writing it to a temp file.
    /// </summary>
    private List<SeltavanFile> _fileContents = new();

    /// <summary>
    /// Pending request written by ShowPhotoSelection inside Task.Run and consumed, then set back to
    /// null, by OnAfterRenderAsync; a non-null value means a request still waits to be processed.
    /// </summary>
    private ShowPhotoSelectionMessage? _photoSelectionMessage;

    /// <summary>
    /// Id of the outstanding request; passed by ref to PhotoSelectionRequests.TryClaim and Release,
    /// so its value can change across those calls. SendResultToServer and CancelSelectionAsync
    /// treat null or blank as "no request to answer".
    /// </summary>
    private string? _windowId;

    /// <summary>
    /// Copied from every request; the value "1" selects the local upload-request path in
    /// OnAfterRenderAsync instead of interactive selection.
    /// </summary>
    private string? _persistentContent;
    /// <summary>
    /// Passed on as the ContentType of the FileDownload handed to
    /// ConfigurationHelper.InvokeUploadRequest.
    /// </summary>
    private string? _persistentData;
    private string? _FileName;

    /// <summary>
    /// Set once files are being read so IsCancelHidden hides the cancel button during upload;
    /// ClearWindowAsync and ReleaseUndeliveredRequest set it back to false.
    /// </summary>
    private bool _hideCancelButton;

    /// <summary>
    /// Handed to the script in SelectPhotoAsync so the script can call OnPhotoSelectionCancelled;
    /// created on first render and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<PhotoSelection>? _fileSelectionRef;

    /// <summary>
    /// Imported script module; stays null when the import fails, and then the non-camera branch of
    /// SelectPhotoAsync does nothing.
    /// </summary>
    private IJSObjectReference? _moduleTaskFolder;

    /// <summary>
    /// Renders two pickers inside a hidden div, routing their selections to OnSelectHandler and
    /// HandleChange, plus a modal window whose content is built only while IsVisible is true. The
    /// sequence numbers identify each frame for diffing, so they must stay constant per element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Both rules hide the pickers, so they show no UI of their own.
        __builder.AddAttribute(1, "style", "display: none; visibility: collapse;");
        __builder.OpenComponent<TelerikFileSelect>(2);
        __builder.AddComponentParameter(3, "Class", (object)"main-fotoselection");
        // AllowedExtensions and MaxFileSize are read on every render, so values copied from a
        // request in OnAfterRenderAsync reach the picker only on the next render.
        __builder.AddComponentParameter(4, "AllowedExtensions", (object)RuntimeHelpers.TypeCheck<List<string>>(AllowedExtensions));
        __builder.AddComponentParameter(5, "MaxFileSize", (object)RuntimeHelpers.TypeCheck<long?>((long?)MaxFileSize));
        __builder.AddComponentParameter(6, "OnSelect", (object)RuntimeHelpers.TypeCheck<EventCallback<FileSelectEventArgs>>(EventCallback.Factory.Create<FileSelectEventArgs>(this, OnSelectHandler)));

        // An empty button template, so the select renders no button of its own.
        __builder.AddAttribute(7, "SelectFilesButtonTemplate", (RenderFragment)((__builder2) =>
        {
        }));
 
        // Captured for the null check in SelectPhotoAsync and for clearing the selected files in
        // ClearWindowAsync.
        __builder.AddComponentReferenceCapture(8, (__value) =>
        {
            _fileSelect = (TelerikFileSelect)__value;
        });
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\r\n\r\n    ");
        __builder.OpenElement(10, "span");
        __builder.AddAttribute(11, "class", "main-fotoselection2");
        __builder.OpenComponent<InputFile>(12);
        __builder.AddComponentParameter(13, "id", (object)"main-fotoselection-upload");
        __builder.AddComponentParameter(14, "OnChange", (object)RuntimeHelpers.TypeCheck<EventCallback<InputFileChangeEventArgs>>(EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleChange)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n\r\n");
        __builder.OpenComponent<TelerikWindow>(16);
        __builder.AddComponentParameter(17, "Class", (object)"smgridviewsettings-window");
        __builder.AddComponentParameter(18, "Modal", (object)RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(19, "PersistContent", (object)RuntimeHelpers.TypeCheck<bool>(false));
        __builder.AddComponentParameter(20, "Visible", (object)RuntimeHelpers.TypeCheck<bool>(IsVisible));
        // Two-way binding: when the window closes itself, IsVisible is updated here, and
        // CancelSelectionAsync then sees the modal as hidden.
        __builder.AddComponentParameter(21, "VisibleChanged", (object)RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => IsVisible = __value, IsVisible))));
        __builder.AddAttribute(22, "WindowContent", (RenderFragment)((__builder2) =>
        {
            if (IsVisible)
            {
                __builder2.OpenElement(23, "div");
                __builder2.AddAttribute(24, "style", "width: 100%; height: calc(100% - 60px); align-items: center; align-content: center;");
                
                //Eigener Status
                if(_progress.Count > 0)
                {
                    // Keys are the itemIdx values assigned in SendResultToServer, 0 to n-1, so
                    // this loop finds each bar by index; for example, three uploads give keys 0, 1
                    // and 2 and three bars. TryGetValue skips a key that ProgressTracker has just
                    // removed before re-adding it.
                    for (int i = 0; i < _progress.Count; i++)
                    {
                        UploadProgressInfo? progressInfo;
                        if (_progress.TryGetValue(i, out progressInfo))
                        {
                            __builder2.OpenComponent<UploadProgress>(25);
                            __builder2.AddComponentParameter(26, "ProgressText", (object)RuntimeHelpers.TypeCheck<string>(progressInfo!.FileName));
                            __builder2.AddComponentParameter(27, "Value", (object)RuntimeHelpers.TypeCheck<int>(progressInfo!.Progress));
                            __builder2.AddComponentParameter(28, "IsLabelVisible", (object)RuntimeHelpers.TypeCheck<bool>(true));
                            __builder2.CloseComponent();
                        }
                    }

                }
                else
                {
                    // Without progress entries the window shows a pulsing loader, for example
                    // while a camera capture or a picker is still open.
                    __builder2.OpenComponent<TelerikLoader>(29);
                    __builder2.AddComponentParameter(30, "Class", (object)"loader-indicator");
                    __builder2.AddComponentParameter(31, "Type", (object)RuntimeHelpers.TypeCheck<LoaderType>(LoaderType.Pulsing));
                    __builder2.AddComponentParameter(32, "Size", (object)RuntimeHelpers.TypeCheck<string>("md"));
                    __builder2.CloseComponent();
                }

                __builder2.CloseElement();
                __builder2.AddMarkupContent(33, "\r\n            ");
                __builder2.OpenElement(34, "div");
                __builder2.AddAttribute(35, "style", "display: flex; width: 100%; height: 60px; align-items: center;");
                __builder2.OpenElement(36, "div");
                // IsCancelHidden appends " display: none;" while files are being read or uploaded.
                __builder2.AddAttribute(37, "style", "margin-left: 10px;" + IsCancelHidden());
                __builder2.OpenComponent<CoButton>(38);
                __builder2.AddComponentParameter(39, "Caption", (object)"      Abbrechen");
                __builder2.AddComponentParameter(40, "ImageFile", (object)"forbidden.ico");
                __builder2.AddComponentParameter(41, "Width", (object)RuntimeHelpers.TypeCheck<int>(150));
                __builder2.AddComponentParameter(42, "Height", (object)RuntimeHelpers.TypeCheck<int>(48));
                __builder2.AddComponentParameter(43, "ButtonIconPosition", (object)RuntimeHelpers.TypeCheck<IconPosition>(IconPosition.Left));
                __builder2.AddComponentParameter(44, "ButtonTextPosition", (object)RuntimeHelpers.TypeCheck<TextPosition>(TextPosition.Center));
                // Cancel goes through CancelSelectionAsync, the same path the script uses when the
                // native picker is dismissed.
                __builder2.AddComponentParameter(45, "OnClick", (object)RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler)));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Shows or hides the modal. ClearWindowAsync sets it to true at the start of each selection,
    /// and SendResultToServer or CancelSelectionAsync set it to false once no request remains to
    /// answer.
    /// </summary>
    private bool IsVisible { get; set; }
    

    /// <summary>
    /// The first render imports the script module. A pending request is handled only on a later
    /// render: on the first render the method asks for another render and returns early. Handling
    /// copies the picker settings, clears the request, then either answers from the local upload
    /// request or starts interactive selection.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // The reference is created before the import, so it exists even when the import
                // throws; the failure is only logged at debug level and _moduleTaskFolder stays
                // null.
                _fileSelectionRef = DotNetObjectReference.Create(this);
                IJSObjectReference module =
                    await this.Js
                        .InvokeAsync<IJSObjectReference>("import",
                            "./_content/PririDex.SharedComponents/folderSelection.js");
                _moduleTaskFolder = module;
            }
                catch (Exception e)
            {
                Log4NetLogger.Debug(typeof(PhotoSelection), "OnAfterRenderAsync failed", e);
            }
        }

        if (_photoSelectionMessage != null)
        {
            if(firstRender)
            {
                // Defers the request to the next render; the StateHasChanged call makes sure that
                // render happens.
                await base.OnAfterRenderAsync(firstRender);
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Extensions, size and window id change only when the request carries them, so earlier
            // values persist; FileName and both persistent fields are overwritten on every
            // request, even with null.
            if (_photoSelectionMessage?.AllowedExtensions != null)
                AllowedExtensions = _photoSelectionMessage.AllowedExtensions;

            if (_photoSelectionMessage?.MaxFileSize != null)
                MaxFileSize = _photoSelectionMessage.MaxFileSize.Value;

            if (_photoSelectionMessage?.WindowId != null)
                _windowId = _photoSelectionMessage.WindowId;

            _FileName = _photoSelectionMessage.FileName;
            _persistentContent = _photoSelectionMessage.PersistentContent;
            _persistentData = _photoSelectionMessage.PersistentData;

            // Cleared before the awaits below, so a render that runs while they are pending does
            // not process the same request a second time.
            _photoSelectionMessage = null;

            // Both conditions are needed for the local path; otherwise the user picks or captures
            // a file interactively.
            if (ConfigurationHelper.CanUploadRequest() && _persistentContent == "1")
            {
                // Setting parameters
                FileUpload fileToUpload = new FileUpload()
                {
                    File = new FileDownload()
                    {
                        FileName = _FileName,
                        PersistContent = _persistentContent,
                        ContentType = _persistentData
                    },
                    FileExists = false
                };

                // Resolve Result from local client
                await ConfigurationHelper.InvokeUploadRequest(fileToUpload);
                // InvokeUploadRequest fills FileExists, File.FileContent and Exception on the same
                // object. Content sends one file; an exception is sent as a file entry whose
                // FileName holds the message and whose Extension is "NONE", and is also shown as a
                // warning; FileExists false with ContentType "NONE" sends an empty "NONE" entry;
                // any other outcome sends no files.
                if (fileToUpload is { FileExists: true, File.FileContent: not null })
                {
                    // Size is set to 1 here rather than the content length.
                    var file = new SeltavanFile
                    {
                        Content = fileToUpload.File.FileContent,
                        FileName = fileToUpload.File.FileName,
                        Extension = Path.GetExtension(fileToUpload.File.FileName),
                        Size = 1
                    };
                    await SendResultToServer(new List<SeltavanFile> { file });
                }
                else if(fileToUpload is { FileExists: true, Exception: not null })
                {
                    var file = new SeltavanFile
                    {
                        // Send Result here do display - cause of exception
                        FileName = fileToUpload.Exception,
                        Extension = "NONE",
                        Size = 1
                    };
                    await SendResultToServer(new List<SeltavanFile> { file });
                    if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                        await messageBox.ShowMessageBoxAsync(fileToUpload.Exception, MessageType.Warning, MessageBoxButtons.OK); 
                }
                else if (fileToUpload is { FileExists: false, File.ContentType: "NONE" })
                {
                    var file = new SeltavanFile
                    {
                        // Send Result here do display - cause of NONE
                        FileName = string.Empty,
                        Extension = "NONE",
                        Size = 1
                    };
                    await SendResultToServer(new List<SeltavanFile> { file });
                }
                else
                    // Nothing selected
                    await SendResultToServer();
            }
            else
            {
                // None of these calls pass a requestWindowId, so SendResultToServer claims using
                // only the current _windowId.
                await SelectPhotoAsync();
            }
        }
        
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// The callback is registered once per initialization and can then be invoked whenever the
    /// client sends "ShowPhotoSelection".
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await SeltavanClient.RegisterCallBackMethod("ShowPhotoSelection", ShowPhotoSelection);

        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Returns a style fragment appended to the cancel button container's inline style; empty when
    /// the button should show.
    /// </summary>
    private string IsCancelHidden()
    {
        string Result = string.Empty;
        if (_hideCancelButton)
            Result +=  " display: none;";

        return Result;
    }

    /// <summary>
    /// Deserializes the request on a thread-pool thread with the shared TypeConverter and stores it
    /// for OnAfterRenderAsync. It returns "selected" and requests a render when the JSON yields an
    /// object. The JSON text "null" returns an empty string and triggers no render, and malformed
    /// JSON throws out of this method to the caller.
    /// </summary>
    private async Task<string> ShowPhotoSelection(string sender, string showPhotoSelectionMessage)
    {
        string Result = await Task.Run(() =>
        {
            string Result = string.Empty;
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new TypeConverter() },
            };

            ShowPhotoSelectionMessage? sm = JsonSerializer.Deserialize<ShowPhotoSelectionMessage>(showPhotoSelectionMessage, options);
            if (sm != null)
            {
                _photoSelectionMessage = sm;
                Result = "selected";
            }

            return Result;
        });

        if (!string.IsNullOrWhiteSpace(Result))
        {
            await InvokeAsync(StateHasChanged);
        }
        
        return Result;
    }


    /// <summary>
    /// The Sentry span becomes a child of the given transaction, else of the current span, else a
    /// new transaction. With files null, no claim is made and no result message is sent; the method
    /// only ends the pending UI. With a list, even an empty one, it claims the request, uploads
    /// content through the temp folder if one is configured, and sends the result. windowId stays
    /// null unless the claim succeeds.
    /// </summary>
    private async Task SendResultToServer(List<SeltavanFile>? files = null, ISpan? transaction = null, string? requestWindowId = null)
    {
        // Set as child of parent span, or use current span as parent
        ISpan? parentSpan = transaction?.StartChild("file.upload", "SendResultToServer")
                          ?? SentrySdk.GetSpan()?.StartChild("file.upload", "SendResultToServer")
                          ?? SentrySdk.StartTransaction("SendResultToServer", "file.upload");

        // Ensure the scope has a transaction so CaptureMessage on CheckOnlineStatus can link to it
        if (transaction is ITransactionTracer tracer)
            SentrySdk.ConfigureScope(s => s.Transaction = tracer);

        string? windowId = null;
        bool resultDelivered = false;
        try
        {
            if (files != null)
            {
                // A failed claim means the request was already answered or replaced. The modal
                // closes only if no request remains; otherwise it stays open for the newer
                // request.
                if (!PhotoSelectionRequests.TryClaim(ref _windowId, requestWindowId, out windowId))
                {
                    parentSpan.SetExtra("window_id", "Request already answered or replaced.");
                    parentSpan.Status = SpanStatus.Ok;
                    if (_windowId == null)
                    {
                        IsVisible = false;
                        await InvokeAsync(StateHasChanged);
                    }
                    return;
                }
            }

            // Without client info nothing can be delivered. The claimed id is released so a later
            // attempt can still answer it, and ClearWindowAsync reopens the modal in its waiting
            // state.
            SeltavanClientInfo? cInfo = await SeltavanClient.GetSeltavanClient();
            if (cInfo == null)
            {
                parentSpan.SetExtra("SeltavanClientInfo", "No Client to send.");
                if (windowId != null)
                    PhotoSelectionRequests.Release(ref _windowId, windowId);
                await ClearWindowAsync();
                parentSpan.Status = SpanStatus.Ok;
                return;
            }
             // Make sure We have files or windowId to send
            if (files == null && string.IsNullOrWhiteSpace(_windowId))
            {
                parentSpan.SetExtra("window_id", "No window_id to send.");
                await ClearWindowAsync();
                parentSpan.Status = SpanStatus.Ok;
                return;
            }

            // Upload Files to Temp folder instead
            if (files != null)
            {
                // With no temp path configured, the files keep their Content and travel inline in
                // the JSON result instead of being uploaded separately.
                if (!string.IsNullOrEmpty(ConfigurationHelper.TempPath))
                {
                    // Reset before the batch starts; the parallel ProgressTracker and UploadTask
                    // calls set it on failure, and it is read after all of them finish.
                    _uploadFailed = false;
                    // Counts only files with content, so _progress keys stay contiguous for the
                    // render loop. For [A with content, B without, C with], A gets key 0, C gets
                    // key 1, and B is sent unchanged.
                    int itemIdx = 0;
                    List<Task> taskList = new List<Task>();

                    var writeSpan = parentSpan.StartChild("file.write", "Write temp files");
                    foreach (var file in files)
                    {
                        if (file.Content != null)
                        {
                            // Only the bare file name is used, so the temp file always lands
                            // in its own new subfolder of the temp folder.
                            string sTempName = GetTempFolderFileName(file.FileName);
                            // A new GUID folder per file, so two files with the same name never
                            // overwrite each other.
                            string sTempDir = Path.Combine(ConfigurationHelper.TempPath, Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(sTempDir);
                            string sNewFileName = Path.Combine(sTempDir, sTempName);
                            // The writer is used only for its BaseStream, so the raw bytes are
                            // written unchanged.
                            using (StreamWriter sw = new StreamWriter(sNewFileName))
                            {
                                await sw.BaseStream.WriteAsync(file.Content, 0, file.Content.Length);
                                sw.Close();
                            }
                            Common.IO.SeltavanFile newSeltavanFile = new Common.IO.SeltavanFile()
                            {
                                FilePath = sNewFileName,
                                TempFileName = sTempName,
                                FileName = file.FileName ?? $"Temp.bin"
                            };
                            // The JobId is the same value UploadTask sends as the jobId query
                            // parameter. Content and Size are then cleared so the JSON result
                            // carries only the reference, not the bytes.
                            file.JobId = Guid.NewGuid().ToString();
                            file.Content = null;
                            file.Size = 0;
                            // Api Routine to store as Document is too slow. So we start a Task here
                            taskList.Add(ProgressTracker(file.JobId, itemIdx, newSeltavanFile, CancellationToken.None));
                            itemIdx++;
                        }
                    }
                    writeSpan.Finish(SpanStatus.Ok);

                    var uploadSpan = parentSpan.StartChild("http.client", $"Upload {files.Count} file(s)");
                    uploadSpan.SetExtra("file_count", files.Count);
                    // ProgressTracker catches its own exceptions, so this wait completes normally;
                    // failures surface only through _uploadFailed.
                    if (taskList.Count > 0)
                        await Task.WhenAll(taskList.ToArray());
                    uploadSpan.Finish(_uploadFailed ? SpanStatus.InternalError : SpanStatus.Ok);

                    // Cleared so the next selection starts with the loader instead of stale bars.
                    _progress.Clear();
                    await InvokeAsync(StateHasChanged);
                    // Thrown on purpose so the catch block below releases the claimed request and
                    // shows the warning.
                    if (_uploadFailed)
                        throw new InvalidOperationException("Die Datei konnte nicht auf dem Server gespeichert werden.");
                }

                SeltavanClientHeader header = new SeltavanClientHeader
                {
                    Recipient = cInfo.ClientId,
                    Method = "ShowPhotoSelectionResult"
                };

                ShowPhotoSelectionResult result = new ShowPhotoSelectionResult
                {
                    WindowId = windowId,
                    Files = files
                };

                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new TypeConverter() },
                };

                string jsonResult = JsonSerializer.Serialize(result, options);
                // A null return counts as not delivered; the claim is then released so the request
                // can be answered again, and the modal reopens.
                var sendResult = await SeltavanClient.CallMethodAsync(header, jsonResult);
                resultDelivered = sendResult != null;
                if (!resultDelivered && windowId != null)
                    ReleaseUndeliveredRequest(windowId);
                SentrySdk.AddBreadcrumb(resultDelivered ? "Result sent via SignalR" : "Result not delivered via SignalR", "signalr");
                parentSpan.SetExtra("window_id", windowId);
            }
            else
            {
                parentSpan.SetExtra("files", "No files to send.");
            }

            parentSpan.Status = SpanStatus.Ok;
            // The modal stays open only when files were sent and _windowId still holds a request.
            if (files == null || _windowId == null)
                IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Short-circuiting means a release is tried only for a claimed, undelivered request.
            // When that release succeeds, the error is reported to the user and swallowed;
            // otherwise it is rethrown.
            bool releasedUndeliveredRequest = windowId != null && !resultDelivered && ReleaseUndeliveredRequest(windowId);
            parentSpan.Status = SpanStatus.InternalError;
            SentrySdk.CaptureException(ex);
            if (!releasedUndeliveredRequest)
                throw;

            await InvokeAsync(StateHasChanged);
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                await messageBox.ShowMessageBoxAsync("Fehler beim Upload der Datei: " + ex.Message, MessageType.Warning, MessageBoxButtons.OK);
        }
        finally
        {
            // Runs on every path, including the early returns, so the span is always finished.
            parentSpan.Finish();
        }
    }

    /// <summary>
    /// Keeps only the last path segment and falls back to "Temp.bin" for null, blank, "." or "..".
    /// For example "dir/photo.jpg" gives "photo.jpg", null gives "Temp.bin".
    /// </summary>
    private static string GetTempFolderFileName(string? fileName)
    {
        string name = Path.GetFileName(fileName ?? string.Empty);
        return string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ? "Temp.bin" : name;
    }

    /// <summary>
    /// Posts the stream as multipart form data to the client's BaseAddress plus
    /// "Document/DragDropDocument/", with jobId and token URL-encoded in the query. A non-success
    /// status gets exactly one retry after one second. Failure, cancellation included, is reported
    /// only by setting _uploadFailed; a message box is shown for exceptions, and nothing is thrown
    /// to the caller.
    /// </summary>
    private async Task UploadTask(string jobId, Stream stream, string fileName, CancellationToken token)
    {
        string? sUrl = this.StateProvider.GetHttpClient().BaseAddress?.ToString();
        string sApiRequest = "Document/DragDropDocument/";
        // Build final URL
        // Http Upload Url
        sUrl = sUrl + $"{sApiRequest}?jobId={HttpUtility.UrlEncode(jobId)}&token={HttpUtility.UrlEncode(StateProvider.GetTokenId()!)}";

        // The form field is named "file" and carries the temp file name.
        MultipartFormDataContent content = new MultipartFormDataContent
                    {
                        { new StreamContent(stream), "file", $"{fileName}" }
                    };

        try
        {
            bool requestSuccess = false;
            var response = await StateProvider.GetHttpClient().PostAsync(sUrl, content, token);
            requestSuccess = response.IsSuccessStatusCode;
            response.Dispose();

            if (!requestSuccess)
            {
                await Task.Delay(1000, token);

                response = await StateProvider.GetHttpClient().PostAsync(sUrl, content, token);
                requestSuccess = response.IsSuccessStatusCode;
                response.Dispose();
            }
            if (!requestSuccess)
                _uploadFailed = true;
        }
        catch (Exception e)
        {
            _uploadFailed = true;
            if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
            {
                string message = "The requested file could not be read, typically due to permission problems that have occurred after a reference to a file was acquired";
                // The exception text is compared by prefix, ignoring case, to choose between a
                // translated permission message and the raw message.
                if (e.Message.ToUpper().StartsWith(message.ToUpper()))
                    await messageBox.ShowMessageBoxAsync("Fehler beim Upload der Datei: Die angeforderte Datei konnte nicht gelesen werden, typischerweise aufgrund von Berechtigungsproblemen.", MessageType.Warning, MessageBoxButtons.OK);
                else
                    await messageBox.ShowMessageBoxAsync("Fehler beim Upload der Datei: " + e.Message, MessageType.Warning, MessageBoxButtons.OK);
            }
        }
    }
    /// <summary>
    /// Uploads one temp file and reports its progress under key itemIdx, bounded by a two-minute
    /// timeout linked to the given token. Every 100 ms it turns the stream position into a
    /// percentage, for example 5 MB read of 10 MB gives 50. Each tick stores the previous tick's
    /// percentage plus one, so that tick shows 51. When the upload task completes it stores 100 and
    /// stops.
    /// </summary>
    private async Task ProgressTracker(string jobId, int itemIdx, Common.IO.SeltavanFile? seltavanFile, CancellationToken token)
    {
        using var uploadTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        uploadTimeout.CancelAfter(TimeSpan.FromMinutes(2));
        var linkedToken = uploadTimeout.Token;
        Stream? fileStream = null;

        try
        {
            int i = 0;
            // only file path handling
            string strFileName;
            if (seltavanFile != null && !string.IsNullOrEmpty(seltavanFile.FilePath))
            {
                FileInfo fi = new FileInfo(seltavanFile.FilePath);
                strFileName = fi.Name;
                string tempFileName = fi.Name;
                // Overwrites TempFileName with the name of the file on disk, which matches the
                // name written by SendResultToServer.
                seltavanFile.TempFileName = tempFileName;
                // The sharing flags let other handles write or delete the temp file while it is
                // being read.
                fileStream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
            else
            {
                // Returns without uploading or setting _uploadFailed when there is no file path.
                return;
            }

            string uploadFileName = strFileName;
            Stream uploadStream = fileStream;
            // Task.Run with the linked token does not start the upload if the timeout has already
            // fired.
            Task uploadTask = Task.Run(async () =>
            {
                await UploadTask(jobId, uploadStream, uploadFileName, linkedToken);
                return Task.CompletedTask;
            }, linkedToken);

            while (!linkedToken.IsCancellationRequested)
            {
                i++;
                UploadProgressInfo currentProgress = new UploadProgressInfo
                    { Progress = i, FileName = strFileName };
                i = (int)Math.Round((double)(100 * (double)fileStream.Position / (double)fileStream.Length));
                if(_progress.ContainsKey(itemIdx))
                {
                    _progress.TryRemove(itemIdx, out _);
                    _progress.TryAdd(itemIdx, currentProgress);
                }
                else
                {
                    _progress.TryAdd(itemIdx, currentProgress);
                }

                // When the timeout fires, this delay throws OperationCanceledException, which the
                // catch below turns into _uploadFailed.
                await Task.Delay(100, linkedToken);
                await InvokeAsync(StateHasChanged);
                if(uploadTask.IsCompleted)
                {
                    currentProgress = new UploadProgressInfo
                        { Progress = 100, FileName = strFileName };
                    if(_progress.ContainsKey(itemIdx))
                    {
                        _progress.TryRemove(itemIdx, out _);
                        _progress.TryAdd(itemIdx, currentProgress);
                        break;
                    }
                    else
                    {
                        _progress.TryAdd(itemIdx, currentProgress);
                        break;
                    }
                }
            }

            if (linkedToken.IsCancellationRequested && !uploadTask.IsCompleted)
            {
                _uploadFailed = true;
                SentrySdk.CaptureMessage($"Upload timed out for job {jobId} — ProgressTracker exceeded 2 min", SentryLevel.Error);
            }
        }
        catch (OperationCanceledException)
        {
            _uploadFailed = true;
            SentrySdk.AddBreadcrumb("Upload cancelled/timed out", "upload", null, null, BreadcrumbLevel.Warning);
        }
        catch (Exception e)
        {
            // Other exceptions are reported to Sentry but do not set _uploadFailed.
            SentrySdk.CaptureException(e);
        }
        finally
        {
            // Disposed on every path, including the early return, where it is still null.
            fileStream?.Dispose();
        }
    }

    /// <summary>
    /// Reads up to ten files from the InputFile. GetMultipleFiles throws when more are chosen. When
    /// the UploadImageSize setting parses to a value above zero, JPEG and PNG files are resized in
    /// the browser to at most that width with unlimited height. For example, 1600 turns a 4000×3000
    /// photo into at most 1600 pixels wide. A missing or unparsable setting gives 0, and then no
    /// image is resized.
    /// </summary>
    private async Task HandleChange(InputFileChangeEventArgs e)
    {
        _fileContents.Clear();
        _hideCancelButton = true;

        const int MAX_ALLOWED_FILES = 10;
        IReadOnlyList<IBrowserFile> files = e.GetMultipleFiles(MAX_ALLOWED_FILES);

        if (!int.TryParse(SmGridHelper.GetParameterValue(this.StateProvider, "IXVONIXClient", "WEB", "UploadImageSize", "0"), out int imageSize))
            imageSize = 0;

        for (int i = 0; i < files.Count; i++)
        {
            IBrowserFile currentFile = files[i];
            if (imageSize > 0 && this.imageTypes.Contains(currentFile.ContentType))
            {
                // Resize the image in the browser before reading it
                IBrowserFile resized = await currentFile.RequestImageFileAsync(currentFile.ContentType, imageSize, Int32.MaxValue);
                using var memoryStream = new MemoryStream();
                // The read limit equals the file's own size, so the whole file can be read.
                await resized.OpenReadStream(resized.Size).CopyToAsync(memoryStream);

                var file = new SeltavanFile
                {
                    Content = memoryStream.ToArray(),
                    FileName = currentFile.Name,
                    Extension = Path.GetExtension(currentFile.Name),
                    Size = resized.Size
                };
                _fileContents.Add(file);
            }
            else
            {
                using var memoryStream = new MemoryStream();
                await currentFile.OpenReadStream(currentFile.Size).CopyToAsync(memoryStream);

                var file = new SeltavanFile
                {
                    Content = memoryStream.ToArray(),
                    FileName = currentFile.Name,
                    Extension = Path.GetExtension(currentFile.Name),
                    Size = currentFile.Size
                };
                _fileContents.Add(file);
            }
        }

        await SendResultToServer(_fileContents);
    }

    /// <summary>
    /// Reads every file from the select component into memory, without resizing or a count limit.
    /// It renders first so the cancel button hides while the files are read.
    /// </summary>
    private async Task OnSelectHandler(FileSelectEventArgs args)
    {
        _fileContents.Clear();
        _hideCancelButton = true;
        await InvokeAsync(StateHasChanged);

        foreach (FileSelectFileInfo file in args.Files)
        {
            using (var memoryStream = new MemoryStream())
            {
                await file.Stream.CopyToAsync(memoryStream);
                var srgvwFile = new SeltavanFile
                {
                    Content = memoryStream.ToArray(),
                    FileName = file.Name,
                    Extension = file.Extension,
                    Size = file.Size
                };
                _fileContents.Add(srgvwFile);
            }
        }

        await SendResultToServer(_fileContents);
    }

    /// <summary>
    /// Puts the component into its waiting state: no files, no pending request, cancel button
    /// visible, modal shown and the global waiting indicator off.
    /// </summary>
    private async Task ClearWindowAsync()
    {
        _fileContents.Clear();
        _photoSelectionMessage = null;
        _hideCancelButton = false;
        IsVisible = true;

        if (_fileSelect != null)
            _fileSelect.Files = new List<FileSelectFileInfo>();

        await StateProvider.SetShowWaitingIndicator(false);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns true only when PhotoSelectionRequests.Release accepts the id. In that case the modal
    /// is reopened with its cancel button, so the user can try again or cancel.
    /// </summary>
    private bool ReleaseUndeliveredRequest(string windowId)
    {
        if (!PhotoSelectionRequests.Release(ref _windowId, windowId))
            return false;

        _hideCancelButton = false;
        IsVisible = true;
        return true;
    }
    /// <summary>
    /// Starts a selection for the current request. Before the first render, when _fileSelect is
    /// null, it returns without any reply. With a camera it captures within three minutes, waits up
    /// to two minutes for connectivity, then sends the result itself. Without a camera the script
    /// opens a picker, and the reply comes later from HandleChange, OnSelectHandler or a cancel.
    /// Either timeout returns without sending any reply.
    /// </summary>
    public async Task SelectPhotoAsync()
    {
        if (_fileSelect == null)
            return;

        var transaction = SentrySdk.GetSpan()?.StartChild("user-action", "photo-selection")
                         ?? SentrySdk.StartTransaction("photo-selection", "user-action");

        // Ensure the scope has a transaction so CaptureMessage calls inside child methods can link to it
        if (transaction is ITransactionTracer tracer)
            SentrySdk.ConfigureScope(s => s.Transaction = tracer);
        // Taken before any await, so the reply targets the request that started this capture even
        // if _windowId changes meanwhile.
        string? requestWindowId = _windowId;

        try
        {
            await ClearWindowAsync();

            if (!int.TryParse(SmGridHelper.GetParameterValue(this.StateProvider, "IXVONIXClient", "WEB", "UploadImageSize", "0"), out int imageSize))
                imageSize = 0;

            if (CameraService.IsCaptureSupported())
            {
                var captureSpan = transaction.StartChild("camera.capture", "CapturePhotoAsync");

                // Step 1 — Capture
                using var captureTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                object? file;
                try
                {
                    var captureTask = CameraService.CapturePhoto(imageSize);
                    // The infinite delay completes only when the three-minute token fires, which
                    // makes it the timeout side of the race; the capture task is not awaited after
                    // a timeout.
                    var timeoutTask = Task.Delay(Timeout.Infinite, captureTimeout.Token);
                    if (await Task.WhenAny(captureTask, timeoutTask) == timeoutTask)
                    {
                        captureSpan.Status = SpanStatus.DeadlineExceeded;
                        transaction.Status = SpanStatus.DeadlineExceeded;
                        SentrySdk.CaptureMessage("CapturePhotoAsync timed out after 3 Minutes — dialog may be stuck", SentryLevel.Warning);
                        return;
                    }
                    // An object that is not a SeltavanFile and not null leads to no result being
                    // sent at all.
                    file = await captureTask; // already completed, no blocking
                    // A null result, recorded as a user cancel, is sent below as an empty list, so
                    // the request still gets a reply with zero files.
                    captureSpan.SetExtra("result", file != null ? "file_received" : "cancelled_by_user");
                    captureSpan.Status = SpanStatus.Ok;
                }
                catch (Exception ex)
                {
                    captureSpan.Status = SpanStatus.InternalError;
                    SentrySdk.CaptureException(ex);
                    throw;
                }
                finally { captureSpan.Finish(); }

                await InvokeAsync(StateHasChanged);

                // Step 2 — Connectivity check
                var checkOnlineSpan = transaction.StartChild("camera.checkIsOnline", "CheckOnlineStatus");
                try
                {
                    using var onlineCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    // CheckOnlineStatus receives the same token, so cancelling it after the race
                    // also ends that method's retry loop and the pending delay.
                    var checkTask = CheckOnlineStatus(onlineCts.Token);
                    var timeoutTask = Task.Delay(Timeout.Infinite, onlineCts.Token);
                    if (await Task.WhenAny(checkTask, timeoutTask) == timeoutTask)
                    {
                        await onlineCts.CancelAsync();
                        checkOnlineSpan.Status = SpanStatus.DeadlineExceeded;
                        transaction.Status = SpanStatus.DeadlineExceeded;
                        SentrySdk.CaptureMessage("CheckOnlineStatus timed out after 2 Minutes — dialog may be stuck", SentryLevel.Warning);
                        return;
                    }
                    await onlineCts.CancelAsync();
                }
                catch (Exception ex)
                {
                    checkOnlineSpan.Status = SpanStatus.InternalError;
                    SentrySdk.CaptureException(ex);
                    throw;
                }
                finally { checkOnlineSpan.Finish(); }

                // Step 3 — Send result
                if (file is SeltavanFile seltavanFileResult)
                    await SendResultToServer(new List<SeltavanFile> { seltavanFileResult }, transaction, requestWindowId);
                else if (file == null)
                    await SendResultToServer(new List<SeltavanFile>(), transaction, requestWindowId);
            }
            else if (_moduleTaskFolder != null)
            {
                // Non-camera fallback
                var clickSpan = transaction.StartChild("ui.action", "clickSelectPhoto (JS fallback)");
                try
                {
                    // The script receives the .NET reference so it can report a dismissed picker
                    // through OnPhotoSelectionCancelled.
                    await _moduleTaskFolder.InvokeVoidAsync("clickSelectPhoto", _fileSelectionRef);
                    clickSpan.Status = SpanStatus.Ok;
                }
                catch (Exception ex)
                {
                    clickSpan.Status = SpanStatus.InternalError;
                    // Errors in this branch are reported to Sentry but not rethrown, so the
                    // transaction still finishes with status Ok.
                    SentrySdk.CaptureException(ex);
                }
                finally { clickSpan.Finish(); }
            }

            transaction.Status = SpanStatus.Ok;
        }
        catch (Exception ex)
        {
            transaction.Status = SpanStatus.InternalError;
            SentrySdk.CaptureException(ex);
            throw;
        }
        finally
        {
            transaction.Finish();
        }
    }

    /// <summary>
    /// Returns at once when the connection status update succeeds and client info exists. Otherwise
    /// it pings "Datamodel/Ping" with a timestamp payload, refreshes the status, and stops once
    /// IsOnline is true and client info is present. It waits one second between tries and repeats
    /// until then or until the token is cancelled. Exceptions are swallowed; a cancelled delay
    /// throws into the catch, which then breaks.
    /// </summary>
    private async Task CheckOnlineStatus(CancellationToken token)
    {
        string strToken = this.StateProvider.GetTokenId()!;
        PingResponse? response = null;
        var client = this.StateProvider.GetHttpClient();
        PostData<PingResponse> postData = new PostData<PingResponse>(this.StateProvider); 
        bool hasState = await StateProvider.UpdateConnectionStatus();
        var info = await SeltavanClient.GetSeltavanClient();
        if (hasState && info != null)
            return;

        do
        {
            try
            {
                JsonSerializerOptions options = StandardSerializerOptions.GetOptions();
                PingRequest request = new PingRequest
                {
                    Token = strToken,
                    Payload = DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss")
                };
                response = await postData.PostDataObject("Datamodel/Ping", client, request, typeof(PingRequest), options);
                if (response == null)
                    await Task.Delay(1000, token);

                if (token.IsCancellationRequested)
                    break;

                await StateProvider.UpdateConnectionStatus();
                info = await SeltavanClient.GetSeltavanClient();
                if (StateProvider.IsOnline == true && info != null)
                    break;

                await Task.Delay(1000, token);
                SentrySdk.AddBreadcrumb("Not online yet.", nameof(CheckOnlineStatus));
                // Reset so the do-while condition holds and the loop tries again even after a
                // non-null ping response.
                response = null;
            }
            catch
            {
                // ignored
                if (token.IsCancellationRequested)
                    break;
                try
                {
                    await Task.Delay(1000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

        } while (response == null);
    }

    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        // The cancel button and the script's cancel share CancelSelectionAsync.
        await CancelSelectionAsync();
    }

    /// <summary>
    /// Called from JavaScript when the native file picker is cancelled
    /// (e.g. user presses Esc on the OS file dialog, which doesn't fire a
    /// browser 'cancel' event). Treats this as an explicit cancel so the
    /// modal server call still receives a reply.
    /// </summary>
    [JSInvokable]
    public async Task OnPhotoSelectionCancelled()
    {
        await CancelSelectionAsync();
    }

    /// <summary>
    /// Does nothing while the modal is hidden. With no request pending it only hides the modal;
    /// otherwise it sends an empty list, which claims the request and replies with zero files.
    /// </summary>
    private async Task CancelSelectionAsync()
    {
        if (!IsVisible)
            return;

        if (string.IsNullOrWhiteSpace(_windowId))
        {
            IsVisible = false;
            await InvokeAsync(StateHasChanged);
            return;
        }

        await this.SendResultToServer(new List<SeltavanFile>());
    }

    private async Task TestButton_Click(MouseEventArgs obj)
    {
        await this.SelectPhotoAsync();
    }

    /// <summary>
    /// Disposes the imported JavaScript module.
    /// </summary>
    /// <returns></returns>
    public async ValueTask DisposeAsync()
    {
        // Disposes the module and then the .NET reference, setting each to null so a second call
        // does nothing.
        if (_moduleTaskFolder != null)
        {
            await _moduleTaskFolder.DisposeAsync();
            _moduleTaskFolder = null;
        }

        _fileSelectionRef?.Dispose();
        _fileSelectionRef = null;
    }

    /// <summary>
    /// Supplies the HttpClient, access token, connection status, waiting indicator and message box
    /// used throughout the component.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IAccountManagement StateProvider { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private IImageCacheService ImageCacheService { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private Infrastructure.Service.IHelperService HelperService { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private Infrastructure.Service.ICameraService CameraService { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private SplashScreenHandler Splash { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private MemoryLogger Logger { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private ThemeFactory ThemesFactory { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private ClipboardService ClipboardService { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private BasicObjectManager Bom { get; set; }
    [Microsoft.AspNetCore.Components.Inject] private ISeltavanClientClient SeltavanClient { get; set; }
    /// <summary>
    /// JavaScript ausführen, zum Beispiel Download von Funktionen
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IJSRuntime Js { get; set; }

    /// <summary>
    /// Keyed by itemIdx. Parallel ProgressTracker tasks write it while renders read it, which is
    /// why a concurrent dictionary is used.
    /// </summary>
    private ConcurrentDictionary<int, UploadProgressInfo> _progress = new();

    /// <summary>
    /// Volatile because parallel upload tasks set it while SendResultToServer reads it after they
    /// all finish.
    /// </summary>
    private volatile bool _uploadFailed;

    /// <summary>
    /// Default list used until a request supplies its own.
    /// </summary>
    private List<string> AllowedExtensions { get; set; } = new List<string> { ".docx", ".pdf", "*.png", "*.jpg" };
    /// <summary>
    /// Default limit of 10 MiB, 10,485,760 bytes, until a request supplies MaxFileSize.
    /// </summary>
    private int MaxFileSize { get; set; } = 10 * 1024 * 1024;

    /// <summary>
    /// Content types that HandleChange resizes in the browser when UploadImageSize is set.
    /// </summary>
    private string[] imageTypes = new[] { "image/jpeg", "image/png" };
}
