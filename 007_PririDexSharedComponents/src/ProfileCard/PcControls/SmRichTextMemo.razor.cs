using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Http;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Viewer;
using PririDex.Common;
using Sentry;
using Telerik.Blazor.Components;
using Exception = System.Exception;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Profile card control that shows a linked document in a viewer and offers
    /// buttons to edit, paste and delete the document in update mode.
    /// </summary>
    public class SmRichTextMemo : SmBaseValueControl, IDisposable
    {
        private SmMemoChat BaseControl { get; set; }
        #region services & helper objects

        /// <summary>
        /// The image cache service to display images from the web server
        /// </summary>
        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = null!;

        /// <summary>
        /// The helper service to access SQL and web functions
        /// </summary>
        [Inject]
        private IHelperService HelperService { get; set; } = null!;

        /// <summary>
        /// for the camera access
        /// </summary>
        [Inject]
        private ICameraService CameraService { get; set; } = null!;

        /// <summary>
        /// the helper for displaying a spash page during loding
        /// </summary>
        [Inject]
        private Loading.SplashScreenHandler Splash { get; set; } = null!;

        /// <summary>
        /// Acces to the logger
        /// </summary>
        [Inject]
        private MemoryLogger Logger { get; set; } = null!;

        /// <summary>
        /// Factory for the theme generation and changing
        /// </summary>
        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = null!;

        /// <summary>
        /// Handls the pc selection dialog
        /// </summary>
        [Inject]
        private Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

        /// <summary>
        /// handler for the options dialog window
        /// </summary>
        [Inject]
        private DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

        /// <summary>
        /// Provides functions for processing clipboard data.
        /// </summary>
        [Inject]
        private Services.ClipboardService ClipboardService { get; set; } = null!;

        /// <summary>
        /// The BOM is used to store object information from Seltavan PC
        /// </summary>
        [Inject]
        private BasicObjectManager Bom { get; set; } = null!;

        /// <summary>
        /// Object representing the Seltavan client for performing operations related to Seltavan services
        /// </summary>
        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = null!;

        /// <summary>
        /// Java Script dispatcher
        /// </summary>
        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        #endregion services & helper objects

        /// <summary>
        /// Unique identifier for this component used in scoped CSS styling.
        /// </summary>
        /// <remarks>
        /// This GUID is generated once per component instance and passed to CSS generation methods
        /// to ensure that styles are scoped to this specific component instances. The generated CSS
        /// will target elements with the class name "SmRichTextMemo-{guid}", making the styles 
        /// uniquely scoped to this component.
        /// </remarks>
        private string StyleId { get; } = $"SmRichTextMemo-{Guid.NewGuid().ToString("N")}";

        /// <summary>
        /// Unique identifier for the chat box of this component used in scoped CSS styling.
        /// </summary>
        /// <remarks>
        /// This GUID is generated once per component instance and passed to CSS generation methods
        /// to ensure that styles are scoped to this specific component instances. The generated CSS
        /// will target elements with the class name "SmMemoBox-{guid}", making the styles 
        /// uniquely scoped to this component.
        /// </remarks>
        private string StyleIdChat { get; } = $"SmMemoBox-{Guid.NewGuid().ToString("N")}";

        /// <summary>
        /// Font family of the control.
        /// Format ist 'Arial'
        /// </summary>
        private string FontFamily { get; set; } = "'Tahoma'";

        /// <summary>
        /// Font size of the control.
        /// Format ist '10pt'
        /// </summary>
        private string FontSize { get; set; } = "10pt";

        /// <summary>
        /// text color of the control.
        /// Format ist '#AABBCC'
        /// </summary>
        private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);

        /// <summary>
        /// Font weight of the control.
        /// Format ist 'Bold','Normal'
        /// </summary>
        private string FontWeight { get; set; } = "normal";

        /// <summary>
        /// Font style of the control
        /// Format ist 'Italic','Normal'
        /// </summary>
        private string FontStyle { get; set; } = "normal";

        /// <summary>
        /// fonttextDecoration line
        /// Format ist 'Underline','line-through','Normal'
        /// </summary>
        private string TextDecorationLine { get; set; } = "normal";

        /// <summary>
        /// Tooltip of the component
        /// </summary>
        [Parameter]
        public string ToolTip { get; set; } = string.Empty;


        /// <summary>
        /// Z-index of the component
        /// </summary>
        [Parameter]
        public int ZIndex { get; set; } = 1;


        string _controlValueString = string.Empty;

        private PdfViewer? _pdfViewer = default;

        private string _currentViewerValue = string.Empty;

        /// <summary>
        /// Event callback for text changes
        /// </summary>
        [Parameter]
        public EventCallback<string> TextChanged { get; set; } = default;

        /// <summary>
        /// Build the html of the component
        /// </summary>
        /// <param name="__builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The style block uses the per-instance class names, so each instance's font and color
            // rules apply only to its own elements.
            __builder.OpenElement(0, "div");
            __builder.OpenElement(1, "style");
            __builder.AddMarkupContent(2, "\r\n\r\n        .");
            __builder.AddContent(3, StyleId);
            __builder.AddMarkupContent(4, " {\r\n        overflow: hidden; /* Ensure content stays within the textbox */\r\n        font-family: \'");
            __builder.AddContent(5, FontFamily);
            __builder.AddMarkupContent(6, "\', \'Times New Roman\'; /* Specify your desired font */\r\n        font-size: ");
            __builder.AddContent(7, FontSize);
            __builder.AddMarkupContent(8, "; /* Specify your desired font size */\r\n        color: ");
            __builder.AddContent(9, Color);
            __builder.AddMarkupContent(10, "; /* Specify your desired text color */\r\n        font-weight: ");
            __builder.AddContent(11, FontWeight);
            __builder.AddMarkupContent(12, ";\r\n        font-style: ");
            __builder.AddContent(13, FontStyle);
            __builder.AddMarkupContent(14, ";\r\n        text-decoration-line: ");
            __builder.AddContent(15, TextDecorationLine);
            __builder.AddMarkupContent(16, ";\r\n        line-height: 115%;\r\n        ");
            __builder.AddContent(17, this.GetBackColorCss(""));
            __builder.AddMarkupContent(18, "\r\n        }\r\n\r\n        .");
            __builder.AddContent(19, StyleIdChat);
            __builder.AddMarkupContent(20, " {\r\n        font-family: \'");
            __builder.AddContent(21, FontFamily);
            __builder.AddMarkupContent(22, "\', \'Times New Roman\'; /* Specify your desired font */\r\n        font-size: ");
            __builder.AddContent(23, FontSize);
            __builder.AddMarkupContent(24, "; /* Specify your desired font size */\r\n        color: ");
            __builder.AddContent(25, Color);
            __builder.AddMarkupContent(26, "; /* Specify your desired text color */\r\n        font-weight: ");
            __builder.AddContent(27, FontWeight);
            __builder.AddMarkupContent(28, ";\r\n        font-style: ");
            __builder.AddContent(29, FontStyle);
            __builder.AddMarkupContent(30, ";\r\n        text-decoration-line: ");
            __builder.AddContent(31, TextDecorationLine);
            __builder.AddMarkupContent(32, ";\r\n        line-height: 115%;\r\n        ");
            __builder.AddContent(33, this.GetBackColorCss(""));
            __builder.AddMarkupContent(34, "\r\n        }\r\n\r\n        .sm-main-chatbox .k-input-inner {\r\n        flex-grow: 1; \r\n        min-height: 0;\r\n        }\r\n\r\n        .");
            __builder.AddContent(35, StyleId);
            __builder.AddMarkupContent(36, " .k-input-inner {\r\n        height: ");
            __builder.AddContent(37, this.GetHeight());
            __builder.AddMarkupContent(38, "\r\n        }\r\n\r\n        .Sm-RichtextViewer-invisible {\r\n        visibility: collapse;\r\n        display: none\r\n        }\r\n\r\n    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\r\n    \r\n    ");
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "style", this.ControlStyle);
            __builder.AddAttribute(42, "class", StyleId + " hoverable sm-textbox-frame");
            __builder.AddAttribute(43, "data-parent-id", ControlModel.Control.ColumnName);
            __builder.OpenComponent<TelerikTooltip>(44);
            __builder.AddComponentParameter(45, "TargetSelector", ".tooltip-richtextbox");
            __builder.CloseComponent();
            // The edit, paste and delete buttons are rendered only in update mode.
            if (IsInUpdateMode)
            {
                __builder.OpenElement(46, "span");
                __builder.AddAttribute(47, "class", "buttons");
                __builder.OpenComponent<TelerikButton>(48);
                __builder.AddComponentParameter(49, "OnClick", RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, OpenDocument)));
                __builder.AddComponentParameter(50, "Class", "tooltip-richtextbox");
                __builder.AddComponentParameter(51, "Title", "Dokument bearbeiten");
                __builder.AddAttribute(52, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.AddMarkupContent(53, "<img src=\"_content/PririDex.SharedComponents/create-new.svg\" alt=\"Editieren\" style=\"width: 24px; height: 24px;\">");
                }
                ));
                __builder.CloseComponent();
                __builder.AddMarkupContent(54, "\r\n                ");
                __builder.OpenComponent<TelerikButton>(55);
                __builder.AddComponentParameter(56, "OnClick", RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, PasteClipboard)));
                __builder.AddComponentParameter(57, "Class", "tooltip-richtextbox");
                __builder.AddComponentParameter(58, "Title", "Zwischenablage einfügen");
                __builder.AddAttribute(59, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.AddMarkupContent(60, "<img src=\"_content/PririDex.SharedComponents/clipboard-paste.svg\" alt=\"Einfügen\" style=\"width: 24px; height: 24px;\">");
                }
                ));
                __builder.CloseComponent();
                __builder.AddMarkupContent(61, "\r\n                ");
                __builder.OpenComponent<TelerikButton>(62);
                __builder.AddComponentParameter(63, "OnClick", RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, DeleteDocument)));
                __builder.AddComponentParameter(64, "Class", "tooltip-richtextbox");
                __builder.AddComponentParameter(65, "Title", "Dokument löschen");
                __builder.AddAttribute(66, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.AddMarkupContent(67, "<img src=\"_content/PririDex.SharedComponents/close.svg\" alt=\"Löschen\" style=\"width: 24px; height: 24px;\">");
                }
                ));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.OpenElement(68, "span");
            __builder.AddAttribute(69, "class", "viewer " + GetVisibility());
            __builder.OpenComponent<PdfViewer>(70);
            // The captured viewer reference is used by the load and store methods; it stays null
            // until the first render has finished.
            __builder.AddComponentReferenceCapture(71, __value => { _pdfViewer = (PdfViewer)__value; });
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            // The hover target is rendered only for controls bound to a column.
            if (!string.IsNullOrEmpty(ControlModel.Control.ColumnName))
            {
                __builder.OpenComponent<HoverComponent>(72);
                __builder.AddComponentParameter(73, "ParentId", ControlModel.Control.ColumnName);
                __builder.AddComponentParameter(74, "Target1X", ControlModel.Control.Left);
                __builder.AddComponentParameter(75, "Target1Y", ControlModel.Control.Top);
                __builder.AddComponentParameter(76, "ColumnDropped", RuntimeHelpers.TypeCheck<EventCallback<ColumnDroppedEventArgs>>(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, ColumnDroppedAsync)));
                __builder.AddComponentParameter(77, "ControlModel", ControlModel);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        /// <summary>
        /// Loads the document into the viewer when the value has changed
        /// </summary>
        /// <param name="firstRender"></param>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {
            // The viewer reference is captured during the first render, so it can only be reached
            // here, after rendering.
            if (firstRender && _pdfViewer != null)
            {
                _pdfViewer.IsLoading = false;
            }
            // The document is loaded only when the value differs from what the viewer last showed;
            // this guard stops every re-render from reloading the same document.
            if (_pdfViewer != null && !string.IsNullOrEmpty(ControlValueString) && _currentViewerValue != ControlValueString)
            {
                // The new value is remembered before the await so that a re-render triggered
                // meanwhile does not start a second load of the same document.
                _currentViewerValue = ControlValueString;
                await this.InvokeAsync(StateHasChanged);
                await _pdfViewer.LoadDocument(_currentViewerValue);
            }
            else if (string.IsNullOrEmpty(ControlValueString) && _currentViewerValue.Length > 0)
            {
                _currentViewerValue = string.Empty;
                await this.InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// When leaving the edit mode we must store the document
        /// </summary>
        protected override async Task OnUpdateModeChangedAsync(bool isInUpdateMode)
        {
            // Leaving edit mode uploads any local working copy; entering edit mode does nothing
            // here.
            if (!isInUpdateMode)
            {
                await StoreDocumentAsync();
            }
        }

        /// <summary>
        /// Store the current Document on the API 
        /// </summary>
        /// <returns></returns>
        private async Task StoreDocumentAsync()
        {
            if (string.IsNullOrWhiteSpace(ControlValueString))
            {
                return;
            }

            // The stored value has the form "directory|file name"; only the part after the last
            // '|' names the local working copy, and Path.GetFileName strips any path segments so
            // the file always lands directly in WorkPath. A value without '|' is used whole as the
            // file name.
            string FileName = ControlValueString.Split("|", StringSplitOptions.None)[ControlValueString.Split("|", StringSplitOptions.None).Length - 1];
            FileName = Path.GetFileName(FileName);
            string destFileName = Path.Combine(ConfigurationHelper.WorkPath, FileName);

            // Uploading happens only when a local working copy exists; a document that was never
            // opened or created in this session is left untouched on the server.
            if (File.Exists(destFileName))
            {
                bool uploaded = false;
                try
                {
                    // The stream must stay open until PostAsync has read it, so it is disposed
                    // only at the end of this try block, before the file is deleted below.
                    await using var stream = File.OpenRead(destFileName);

                    // The whole stored value, not just the file name, is sent as the document key:
                    // UTF-8 bytes, Base64, then URL-escaped because Base64 can contain '+', '/'
                    // and '='. For example a value of "ab" becomes "YWI=" and then "YWI%3D".
                    string sUrl = $"{StateProvider.GetHttpClient().BaseAddress}Document/UploadDocumentByVaultPath/" +
                                    $"{Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ControlValueString)))}";

                    // Add token → WEBSERVICE-compatible URL style
                    sUrl += $"?token={HttpUtility.UrlEncode(StateProvider.GetTokenId())}";

                    var content = new MultipartFormDataContent { { new StreamContent(stream), "file", Path.GetFileName(destFileName) } };

                    var uploadSpan = ProfileCardTelemetry.StartChild("profilecard.document_upload", Path.GetFileName(destFileName));
                    try
                    {
                        var msg = await StateProvider.GetHttpClient().PostAsync(sUrl, content);
                        ProfileCardTelemetry.Tag(uploadSpan, "http.status_code", ((int)msg.StatusCode).ToString());
                        uploaded = msg.IsSuccessStatusCode;
                        // A non-success status is recorded as a breadcrumb; the local file is
                        // then kept, so edits from a failed upload are not lost.
                        if (!msg.IsSuccessStatusCode)
                        {
                            var sError = await msg.Content.ReadAsStringAsync();
                            ProfileCardTelemetry.Breadcrumb($"Document upload failed: {(int)msg.StatusCode} {sError}",
                                category: "profilecard.error", level: BreadcrumbLevel.Warning);
                        }
                        ProfileCardTelemetry.Finish(uploadSpan);
                    }
                    catch (Exception ex)
                    {
                        ProfileCardTelemetry.Finish(uploadSpan, ex);
                        ProfileCardTelemetry.Capture(ex, "SmRichTextMemo.UploadDocument");
                    }
                }
                catch
                {
                }

                // cleaning
                try
                {
                    // The working copy is removed after a successful upload, so the next
                    // OpenDocument fetches the server version again instead of reusing a stale
                    // local file; after a failed upload it is kept so the edits are not lost.
                    if (uploaded)
                    {
                        File.Delete(destFileName);
                    }
                }
                catch
                {
                }

                if (_pdfViewer != null)
                {
                    await this.InvokeAsync(StateHasChanged);
                    // Reloads the viewer with the same value so it shows the document as it is
                    // after the upload.
                    await _pdfViewer.LoadDocument(_currentViewerValue);
                }
            }
        }

        private async Task PasteClipboard()
        {
            try
            {
                RequestClipboardArgs args = new RequestClipboardArgs();
                await ConfigurationHelper.InvokeRequestClipboardFile(StateProvider, args);

                // Prüfe ob der User überhaupt was eingegeben hat und ob die Datei existiert
                if (!string.IsNullOrWhiteSpace(args.FileName) && File.Exists(args.FileName))
                {
                    string fileName = Path.GetFileName(args.FileName);

                    // The pasted file is passed by name only, so the create request receives it as
                    // its option and no editor is opened for it.
                    await CreateDocument(fileName);
                    // Uploads right away instead of waiting for the end of edit mode; this also
                    // deletes the local copy.
                    await StoreDocumentAsync();
                }
            }
            catch
            {
                // Fehler still ignorieren
            }
        }

        /// <summary>
        /// Löscht das lokale Dokument und bereinigt den Pfad in der Spalte
        /// </summary>
        private async Task DeleteDocument()
        {
            // Does nothing when no document is linked.
            if (!string.IsNullOrWhiteSpace(ControlValueString))
            {
                try
                {
                    // Den physischen Dateinamen aus dem Pfad extrahieren
                    string fileName = ControlValueString.Split("|", StringSplitOptions.None)[ControlValueString.Split("|", StringSplitOptions.None).Length - 1];
                    fileName = Path.GetFileName(fileName);

                    string destFileName = Path.Combine(ConfigurationHelper.WorkPath, fileName);

                    if (File.Exists(destFileName))
                    {
                        // Only the local working copy is deleted here; nothing is sent to the
                        // server.
                        File.Delete(destFileName);
                    }

                    // String leeren, damit sich der Viewer ausblenden kann
                    ControlValueString = string.Empty;
                    await this.InvokeAsync(StateHasChanged);
                }
                catch
                {
                    // Fehler still ignorieren
                }
            }
        }

        /// <summary>
        /// öffnet und erzeugt eventuell ein neues Dokument
        /// </summary>
        private async Task CreateDocument(string? nFileName = null)
        {
            // Without a profile card page there is no object or class id to create a document for.
            if (ControlModel.ProfileCardPage == null)
            {
                return;
            }

            string sObjectId = ControlModel.ProfileCardPage.ProfileCard.ObjectId.ToString();
            string sClassId = ControlModel.ProfileCardPage.ProfileCard.ClassId.ToString();

            string sUrl = $"{StateProvider.GetHttpClient().BaseAddress}Document/CreateDocumentByObjectId/";
            sUrl += $"{sClassId}/";
            sUrl += $"{sObjectId}";
            // Unlike the other requests, the token and class id are inserted unescaped.
            sUrl += $"?token={StateProvider.GetTokenId()}";
            if (!string.IsNullOrWhiteSpace(nFileName))
            {
                sUrl += $"&option={Uri.EscapeDataString(nFileName)}";
            }

            var createSpan = ProfileCardTelemetry.StartChild("profilecard.document_create", $"class {sClassId} obj {sObjectId}");
            try
            {
                using var createRequest = new HttpRequestMessage(HttpMethod.Get, sUrl);
                // Marks the request so the HTTP handler does not replay it; a replayed create call
                // could create the document twice.
                createRequest.Options.Set(HttpVersionHandler.NoReplayOption, true);
                var createResponse = await StateProvider.GetHttpClient().SendAsync(createRequest);
                ProfileCardTelemetry.Tag(createSpan, "http.status_code", ((int)createResponse.StatusCode).ToString());

                if (createResponse.IsSuccessStatusCode)
                {
                    FileResponse? data = await createResponse.Content.ReadFromJsonAsync<FileResponse>();
                    if (data != null)
                    {
                        string FileName = data.FileName;
                        // Only a name containing '|' is accepted; the part before the last '|' is
                        // the directory and the part after it the file name, e.g. "docs|a.docx"
                        // gives "docs" and "a.docx".
                        if (!string.IsNullOrWhiteSpace(FileName) && FileName.IndexOf("|", StringComparison.Ordinal) > -1)
                        {
                            string sDirName = FileName.Substring(0, FileName.LastIndexOf("|", StringComparison.Ordinal));
                            string destFileName = FileName.Substring(FileName.LastIndexOf("|", StringComparison.Ordinal) + 1);

                            destFileName = Path.Combine(ConfigurationHelper.WorkPath, destFileName);

                            // Create the document if it does not exist
                            if (!File.Exists(destFileName))
                            {
                                // Creates an empty file so the working copy exists before it is
                                // opened or uploaded; an existing file is never overwritten.
                                StreamWriter sw = new StreamWriter(destFileName, false);
                                sw.Close();
                                await sw.DisposeAsync();
                            }

                            // A file name is passed only by the paste path; then the file is not
                            // opened on the client.
                            if (string.IsNullOrWhiteSpace(nFileName))
                            {
                                // Open the file
                                try
                                {
                                    FileDownload fDownload = new FileDownload();
                                    fDownload.PersistContent = "1";
                                    // The content is a one-byte marker, not the document; the
                                    // handler is asked to open the file named in FileName, which
                                    // already lies in WorkPath.
                                    fDownload.FileContent = new byte[] { 1 };
                                    fDownload.FileName = Path.GetFileName(destFileName);
                                    await ConfigurationHelper.InvokeDownloadRequest(fDownload);
                                }
                                catch
                                {
                                }
                            }
                            // and remember reference
                            ControlValueString = sDirName + "|" + Path.GetFileName(destFileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the span is finished here and again after the catch.
                ProfileCardTelemetry.Finish(createSpan, ex);
                ProfileCardTelemetry.Capture(ex, "SmRichTextMemo.CreateDocument");
            }
            ProfileCardTelemetry.Finish(createSpan);
        }

        /// <summary>
        /// Holt das Dokument über den API Aufruf GetDocumentByVaultPath und öffnet es auf dem Client.
        /// Ist noch kein Dokument hinterlegt, wird ein neues erzeugt.
        /// </summary>
        private async Task OpenDocument()
        {
            try
            {
                // With no linked document, the edit button creates one instead and opens it.
                if (string.IsNullOrWhiteSpace(ControlValueString))
                {
                    await CreateDocument();
                    return;
                }

                string vaultPath = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ControlValueString));

                // build url
                string sUrl = $"{StateProvider.GetHttpClient().BaseAddress}Document/GetDocumentByVaultPath/" +
                              $"{Uri.EscapeDataString(vaultPath)}" +
                              $"?token={Uri.EscapeDataString(StateProvider.GetTokenId())}" +
                              $"&origFile=1";

                var client = StateProvider.GetHttpClient();

                string FileName = ControlValueString.Split("|", StringSplitOptions.None)[ControlValueString.Split("|", StringSplitOptions.None).Length - 1];
                FileName = Path.GetFileName(FileName);
                string destFileName = Path.Combine(ConfigurationHelper.WorkPath, FileName);

                // document alreay exists. No load, just open!
                if (File.Exists(destFileName))
                {
                    // open document
                    try
                    {
                        FileDownload fDownload = new FileDownload();
                        fDownload.PersistContent = "1";
                        fDownload.FileContent = new byte[] { 1 };
                        fDownload.FileName = Path.GetFileName(destFileName);
                        await ConfigurationHelper.InvokeDownloadRequest(fDownload);
                    }
                    catch
                    {
                    }
                    return;
                }

                // fetch document
                var downloadSpan = ProfileCardTelemetry.StartChild("profilecard.document_get", Path.GetFileName(destFileName));
                try
                {
                    // Requests the original file rather than the converted current version, so the
                    // user edits the source document.
                    bool bOk = await DownloadDocumentByVaultPathAsync(StateProvider.GetHttpClient(),
                                                              StateProvider.GetHttpClient().BaseAddress?.AbsoluteUri ?? "",
                                                              ControlValueString,
                                                              StateProvider.GetTokenId(), true, destFileName);

                    ProfileCardTelemetry.Tag(downloadSpan, "ok", bOk.ToString());

                    // Opens the file only when the download wrote it; a non-success status throws
                    // instead and lands in the catch below.
                    if (bOk && File.Exists(destFileName))
                    {
                        // Now open the document on the client
                        FileDownload fDownload = new FileDownload();
                        fDownload.PersistContent = "1";
                        fDownload.FileContent = new byte[] { 1 };
                        fDownload.FileName = Path.GetFileName(destFileName);
                        await ConfigurationHelper.InvokeDownloadRequest(fDownload);
                    }
                    ProfileCardTelemetry.Finish(downloadSpan);
                    return;
                }
                catch (Exception ex)
                {
                    ProfileCardTelemetry.Finish(downloadSpan, ex);
                    ProfileCardTelemetry.Capture(ex, "SmRichTextMemo.OpenDocument");
                    return;
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Downloads a file from the API using the new vaultPath + Base64 GET endpoint
        /// and saves it to the given output path. Designed on webserver version 26.0.0.
        /// </summary>
        /// <param name="httpClient">Your authenticated HttpClient.</param>
        /// <param name="baseUrl">Base address of the API, ending with '/'.</param>
        /// <param name="vaultPath">Raw vault path string of the document.</param>
        /// <param name="token">Your auth token.</param>
        /// <param name="originalFile">True = download original, False = download current version (PDF conversion)</param>
        /// <param name="outputFilePath">Full local path where the file will be saved.</param>
        /// <param name="cancellationToken">Optional cancellation.</param>
        private static async Task<bool> DownloadDocumentByVaultPathAsync(
            HttpClient httpClient,
            string baseUrl,
            string vaultPath,
            string token,
            bool originalFile,
            string outputFilePath,
            CancellationToken cancellationToken = default)
        {
            // An empty output path is rejected before any request is sent.
            if (string.IsNullOrWhiteSpace(outputFilePath))
            {
                throw new ArgumentNullException(nameof(outputFilePath));
            }

            // 1. Encode the vault path as Base64
            string base64Path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(vaultPath));

            // 2. Build the query string (new format from 26.0.0)
            string origFileParam = originalFile ? "1" : "0";
            string requestUrl = $"{baseUrl}Document/GetDocumentByVaultPath/{Uri.EscapeDataString(base64Path)}" +
                                $"?token={Uri.EscapeDataString(token)}" +
                                $"&origFile={origFileParam}";

            // 3. Send GET request — stream directly to avoid loading file into RAM
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);

            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed to
            // disk instead of being buffered in memory.
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // 4. Check for errors
            if (!response.IsSuccessStatusCode)
            {
                string errorBody = await response.Content.ReadAsStringAsync();
                throw new Exception($"API returned {response.StatusCode}: {errorBody}");
            }

            // 5. Stream the file to disk
            await using var fileStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            await using var networkStream = await response.Content.ReadAsStreamAsync(cancellationToken);

            await networkStream.CopyToAsync(fileStream, 81920, cancellationToken);

            return true;
        }

        /// <summary>
        /// Determines the visibility of the control based on its value.
        /// </summary>
        /// <returns>A string representing the CSS class for visibility ("Sm-RichtextViewer-invisible" if no value, otherwise an empty string).</returns>
        public string GetVisibility()
        {
            string sRet = string.Empty;

            // An empty value hides the viewer through the class defined in the render tree's style
            // block.
            if (string.IsNullOrEmpty(ControlValueString))
            {
                sRet = "Sm-RichtextViewer-invisible";
            }

            return sRet;
        }

        /// <summary>
        /// replacement due to missing scoping
        /// </summary>
        /// <returns></returns>
        public string GetHeight()
        {
            // 24px is used only when there is no control definition.
            string sRet = "24px";

            if (ControlModel.Control != null)
            {
                sRet = ControlModel.Control.Height.ToString() + "px";
            }

            if (ControlModel != null && ControlModel.Control != null)
            {
                // In update mode with buttons shown, the button row's height is subtracted; e.g. a
                // height of 200 gives "calc(200px -  2.5em - 2px)".
                if (IsInUpdateMode && ControlModel.Control.ShowButton == 1)
                {
                    sRet = "calc(" + sRet + " -  2.5em - 2px)";
                }
            }

            // The semicolon is added here because the style block inserts this value without one.
            return sRet + ";";
        }

        /// <summary>
        /// An EventCallback wrapper around the ColumnDropped
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
        {
            if (ColumnDropped.HasDelegate)
            {
                await ColumnDropped.InvokeAsync(args);
            }
        }

        /// <summary>
        /// Updates the UI and font styles based on the current state.
        /// </summary>
        private void Update()
        {
            // The font string has four comma-separated parts: family, size in points, a Win32
            // color number and a flag string; any other count leaves the current styles unchanged.
            string[] sInput = ControlModel.Control?.Font.Split(",", StringSplitOptions.None);
            if (sInput != null && sInput.Length == 4)
            {
                FontFamily = sInput[0].Trim();
                FontSize = sInput[1].Trim() + "pt";
                Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(sInput[2])));

                // The flag string needs at least four characters: bold, italic, strikeout,
                // underline in that order, where 'F' turns a flag off and any other character
                // turns it on.
                sInput[3] = sInput[3].Trim();
                if (sInput[3].Length >= 4)
                {
                    if (sInput[3][0] != 'F')
                    {
                        FontWeight = "bold";
                    }
                    else
                    {
                        FontWeight = "normal";
                    }


                    if (sInput[3][1] != 'F')
                    {
                        FontStyle = "italic";
                    }
                    else
                    {
                        FontStyle = "normal";
                    }


                    // Both strikeout and underline set combine into one text-decoration-line
                    // value.
                    if (sInput[3][3] != 'F' && sInput[3][2] != 'F')
                    {
                        TextDecorationLine = "underline line-through";
                    }
                    else if (sInput[3][3] != 'F')
                    {
                        TextDecorationLine = "underline";
                    }
                    else if (sInput[3][2] != 'F')
                    {
                        TextDecorationLine = "line-through";
                    }
                    else
                    {
                        TextDecorationLine = "normal";
                    }
                }
            }

            StateHasChanged();
        }

        /// <summary>
        /// Async initialize override
        /// </summary>
        /// <returns></returns>
        protected override Task OnInitializedSafeAsync()
        {
            // Subscribe to update events to refresh the UI and update font styles accordingly.
            UpdateUi += UpdateUiHandler;

            // Subscribe to value check events to validate the control's state.
            CheckValue += CheckValueHandler;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Initialte font style updates
        /// </summary>
        /// <returns></returns>
        protected override Task OnParametersSetSafeAsync()
        {
            if (ControlModel?.Control != null)
            {
                Update();
            }
            return Task.CompletedTask;
        }

        private async Task CheckValueHandler(object? sender, SmBaseControl e)
        {
            // Pending chat text is added before the value is checked so it is not lost.
            if (BaseControl != null && !string.IsNullOrEmpty(BaseControl.PendingChatText))
            {
                BaseControl.AddText();
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Async update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async Task UpdateUiHandler(object? sender, PcControl e)
        {
            // Update the UI and font style when the upDateUi Event is triggered.
            await this.InvokeAsync(Update);
        }

        /// <summary>
        /// Dispose the component
        /// </summary>
        void IDisposable.Dispose()
        {
            // Unsubscribe from the update event to prevent memory leaks.
            UpdateUi -= UpdateUiHandler;
        }
    }
}
