/*
 * Receives file downloads that arrive through the client's "DownloadFile" callback and hands them
 * to the browser or to ConfigurationHelper. The callback stores the download in fields and
 * requests a render. The following OnAfterRenderAsync passes the stored data to DownloadObject.
 * DownloadObject first offers the file to ConfigurationHelper.InvokeDownloadRequest, and streams
 * it to the browser only when that call returns false. When a download request is configured at
 * initialization, successful downloads are reported back to the client as JSON. DisposeAsync
 * removes the event handler and the callback registration.
 */
using Microsoft.AspNetCore.Components;

using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Serialization;
using PririDex.Common.Helpers;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using PririDex.Common;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls
{
    public class FileDownloader : ComponentBase, IAsyncDisposable
    {
        #region Inject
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
        private IJSObjectReference _module;
        [Inject]
        private IJSRuntime Js
        {
            get;
            set;
        }
        #endregion

        private byte[] _data;
        private string _fileName;
        private bool _renderDownload;
        private string _persistContent;
        private string _contentType;
        private string _objectKey;

        /// <summary>
        /// Renders only an empty div, because the component does its work in its lifecycle methods
        /// and callbacks rather than in markup.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.AddMarkupContent(0, "<div></div>");
        }

        /// <summary>
        /// A false result from InvokeDownloadRequest means the request was not handled there. In
        /// that case the bytes go to the JavaScript function "downloadFileFromStream", but only for
        /// a non-"LINK" content type with non-null data.
        /// </summary>
        private async Task DownloadObject(byte[] data, string fileName, string persistContent, string objectKey, string contentType = null)
        {
            try
            {
                if (!await ConfigurationHelper.InvokeDownloadRequest(new FileDownload() { FileContent = data, FileName = fileName, PersistContent = persistContent, ObjectKey = objectKey, ContentType = contentType }))
                {
                    if (contentType != "LINK")
                    {
                        if (data != null)
                        {
                            var response = new MemoryStream(data);

                            // The stream reference is disposed when this block ends, after the
                            // awaited JavaScript call has read it.
                            using var streamRef = new DotNetStreamReference(stream: response);

                            await Js.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are only logged at debug level, so OnAfterRenderAsync continues normally
                // after a failed download.
                Log4NetLogger.Debug(typeof(FileDownloader), $"{nameof(DownloadObject)} failed", exception);
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // The success handler is attached only when ConfigurationHelper reports a download
            // request at this point.
            if (ConfigurationHelper.HasDownloadRequest())
            {
                ConfigurationHelper.DownloadSucceeded += ConfigurationHelperOnDownloadSucceeded;
            }

            await base.OnInitializedAsync();
        }

        private async Task ConfigurationHelperOnDownloadSucceeded(FileDownload e)
        {
            // A success is reported only when both ContentType and ObjectKey are set; a download
            // without an object key sends nothing back.
            if (!string.IsNullOrEmpty(e.ContentType) && !string.IsNullOrEmpty(e.ObjectKey))
            {
                try
                {
                    var options = StandardSerializerOptions.GetOptions();

                    var json = JsonSerializer.Serialize<FileDownload>(e, options);

                    await PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "SuccessDownloadBasicObject", json);
                }
                catch
                {
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            ConfigurationHelper.DownloadSucceeded -= ConfigurationHelperOnDownloadSucceeded;

            await SeltavanClient.UnRegisterCallBackMethod("DownloadFile");

            if (_module != null)
            {
                await _module.DisposeAsync();
                _module = null;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
               // Registered once, after the first render, so the callback can request further
               // renders of this component.
               await SeltavanClient.RegisterCallBackMethod("DownloadFile", DownloadFile);
            }

            if (_renderDownload)
            {
                // The flag is cleared before the awaited download, so a render that runs meanwhile
                // does not start the same download again.
                _renderDownload = false;

                if (!string.IsNullOrWhiteSpace(_fileName))
                {
                    await DownloadObject(_data, _fileName, _persistContent, _objectKey, _contentType);
                }
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Copies the deserialized FileDownload into the fields and requests a render, which
        /// performs the download in OnAfterRenderAsync. It returns an empty string in every case,
        /// and deserialization errors are ignored.
        /// </summary>
        private async Task<string> DownloadFile(string sender, string showMessageBoxMessage)
        {
            try
            {
                var fileDownload = MessageSerialization.Deserialize<FileDownload>(showMessageBoxMessage);

                if (fileDownload != null)
                {
                    _persistContent = fileDownload.PersistContent;
                    _contentType = fileDownload.ContentType;
                    _data = fileDownload.FileContent;
                    _fileName = fileDownload.FileName;
                    _renderDownload = true;
                    _objectKey = fileDownload.ObjectKey;
                    
                    // InvokeAsync runs StateHasChanged on the renderer's dispatcher, because this
                    // callback is invoked by the client rather than by the renderer.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch
            {
            }
            return string.Empty;
        }
    }
}
