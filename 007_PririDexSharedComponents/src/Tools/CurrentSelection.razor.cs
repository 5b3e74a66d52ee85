/*
 * Answers "GetSelectedObjects" requests received through SeltavanClient by sending back a
 * serialized ObjectSelectionResponse on the same message name. OnInitializedAsync registers the
 * callback. The callback first tries to answer from GridExportDataResponder, using the export
 * operation that ExportHolder holds under the request's CallBackId. When that yields no keys, the
 * RequestId is queued and a render is requested. OnAfterRenderAsync then drains the queue and
 * answers each request from the MainWindow's current live selection. _pendingGate guards the
 * queue, which is shared between the callback and the render cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.Tools;

public class CurrentSelection : ComponentBase
{
    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = default!;

    [Inject]
    private IHelperService HelperService { get; set; } = default!;

    [Inject]
    private ICameraService CameraService { get; set; } = default!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = default!;

    [Inject]
    private MemoryLogger Logger { get; set; } = default!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = default!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = default!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = default!;

    [Inject]
    private GridExportOperationHolder ExportHolder { get; set; } = default!;

    [Parameter]
    public MainWindow? MainWindow { get; set; }

    /// <summary>
    /// Lock object for _pendingLiveRequests, which the callback fills and the render cycle empties.
    /// </summary>
    readonly object _pendingGate = new();
    /// <summary>
    /// Queued request ids, each held at most once. An empty string stands for a request without an
    /// id and is sent back as a null RequestId.
    /// </summary>
    readonly List<string> _pendingLiveRequests = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridExportData>(0);
        builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Anfragen, die seit dem letzten Render eingegangen sind, werden mit der
        // jetzt aktuellen Live-Grid-Selektion beantwortet.
        string[] pending;
        lock (_pendingGate)
        {
            // Copying and clearing under the lock means requests that arrive while responses are
            // being sent wait for the next render.
            pending = _pendingLiveRequests.ToArray();
            _pendingLiveRequests.Clear();
        }

        if (pending.Length > 0)
        {
            var objects = MainWindow?.GetSelectedObjects();
            List<string>? keys = null;
            // keys stays null when there is no MainWindow or nothing is selected. In that case the
            // response carries null SelectedObjects rather than an empty list.
            if (objects != null && objects.Count > 0)
            {
                keys = new List<string>();
                foreach (var o in objects)
                {
                    keys.Add(BasicObjectManager.GetKey(o.ClassId, o.ObjectId));
                }
            }

            // Every queued request in this batch gets the same key list. For example, two queued
            // ids "a" and "" produce two responses with RequestId "a" and null.
            foreach (var reqId in pending)
            {
                SendSelection(new ObjectSelectionResponse { SelectedObjects = keys, RequestId = reqId.Length > 0 ? reqId : null });
            }
        }

        await base.OnAfterRenderAsync(firstRender);
    }

    void SendSelection(ObjectSelectionResponse resp)
    {
        // The project's standard serializer options are used so the client reads the same JSON
        // shape as other messages.
        var jsonSerializerOptions = StandardSerializerOptions.GetOptions();
        var content = JsonSerializer.Serialize(resp, jsonSerializerOptions);

        PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "GetSelectedObjects", content);
    }

    protected override async Task OnInitializedAsync()
    {
        await SeltavanClient.RegisterCallBackMethod("GetSelectedObjects", GetSelectedObjects);

        await base.OnInitializedAsync();
    }

    async Task<string> GetSelectedObjects(string sender, string showMessageBoxMessage)
    {
        var req = GridExportDataResponder.ParseSelectionRequest(showMessageBoxMessage);

        // An empty CallBackId means no export operation is looked up, and null is passed instead.
        var keys = GridExportDataResponder.SelectKeys(req, req.CallBackId.Length > 0 ? ExportHolder.Get(req.CallBackId) : null, out var rows);
        if (keys != null)
        {
            // New lists are built from keys and rows, so the response does not share collections
            // with the responder.
            SendSelection(new ObjectSelectionResponse
            {
                SelectedObjects = new List<string>(keys),
                SelectedRows = rows == null ? null : new List<string>(rows),
                RequestId = req.RequestId.Length > 0 ? req.RequestId : null
            });
            // The selection itself travels in the message sent by SendSelection. The return value
            // is the same "Data" on both paths.
            return "Data";
        }

        // Selektion ist noch nicht beim Grid angekommen: nach dem nächsten Render
        // aus der dann aktuellen Live-Selektion antworten (OnAfterRenderAsync).
        lock (_pendingGate)
        {
            // A RequestId that repeats before the next render is queued once and therefore
            // answered once.
            if (!_pendingLiveRequests.Contains(req.RequestId))
            {
                _pendingLiveRequests.Add(req.RequestId);
            }
        }
        // InvokeAsync is used because the callback may run outside the renderer's context. The
        // forced render is what makes OnAfterRenderAsync answer the queued request.
        await InvokeAsync(StateHasChanged);
        return "Data";
    }
}
