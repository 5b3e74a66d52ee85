/*
 * Blazor component that shows a Leaflet map and plots objects whose class has longitude and
 * latitude columns. RenderPoints records unique "classId,objectId" keys, and RenderMap imports the
 * interop script, creates the map and draws markers for positions fetched through a GetLonLat
 * server request. Shared fields gate this flow: _module tells whether the script loaded,
 * _firstrender whether a map exists, and _allMarkers whether drawing already happened, after which
 * both entry points return early. Clicking a marker reports that object through
 * OnSelectionChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.Geo;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using PririDex.SharedComponents.DisplaySettings;
using Exception = System.Exception;
using ThemeFactory = PririDex.Common.DisplaySettings.ThemeFactory;

namespace PririDex.SharedComponents.Geo;


public class GeoControl : SeltavanComponentBase
{
    [Inject]
    private IAccountManagement StateProvider { get; set; } = null!;

    [Inject]
    private IJSRuntime JRuntime { get; set; } = null!;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private IHelperService HelperService { get; set; } = null!;

    [Inject]
    private ICameraService CameraService { get; set; } = null!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// The field is non-null once the interop import succeeded, and HasMap reports exactly this.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// True while a map exists on the script side; InitializeMap sets it and DestroyMap resets it.
    /// </summary>
    private bool _firstrender;

    private Map _map = new Map { MapType = "Bing" };
    /// <summary>
    /// This template marker's LayerGroupId becomes the group shared by every drawn marker.
    /// </summary>
    private Marker _marker = new Marker();
    /// <summary>
    /// Deduplicated "classId,objectId" keys, filled only by RenderPoints.
    /// </summary>
    private List<string> _markerKeys = new();
    private List<Marker> _allMarkers = new();

    /// <summary>
    /// Receives a one-item list when a marker is clicked, but only while exactly one handler is
    /// attached.
    /// </summary>
    [Parameter]
    public Action<List<SeltavanItem>> OnSelectionChanged { get; set; } = null!;

    /// <summary>
    /// The style makes the Leaflet container fill its parent and hides the attribution control. The
    /// div carries the component's Id, which InitializeMap copies into _map.Id so the script can
    /// find the element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<style>\n" +
            "    .leaflet-container {\n" +
            "        height: 100%;\n" +
            "        width: 100%;\n" +
            "        max-width: 100%;\n" +
            "        max-height: 100%;\n" +
            "    }\n\n" +
            "    .leaflet-control-attribution {\n" +
            "        display: none;\n" +
            "    }\n" +
            "</style>\n\n");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "id", Id);
        builder.CloseElement();
    }

    /// <summary>
    /// On the first call this imports the module and creates the map; if the module is loaded but
    /// DestroyMap removed the map, it only recreates it. _firstrender is set before any await, so
    /// repeated calls skip both paths, and after a failed import both conditions are false, so
    /// later calls do nothing. Failures are logged at debug level.
    /// </summary>
    private async Task InitializeMap()
    {

        if (_module == null && !_firstrender)
        {
            _firstrender = true;

            if (!string.IsNullOrEmpty(Id))
            {
                this._map.Id = Id;
            }
            // This is only the template's default position; drawn markers take their positions
            // from the server response.
            this._marker.Position = new LatLng(new PointF(51.5f, -0.09f));

            try
            {
                // The module path points into the library's static content, and the map is created
                // through the global window.leafletBlazor object with a reference back to this
                // component.
                var mod = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/leafletInterops.js");
                 this._module = mod;
                    if (_module != null)
                    {

                        await Js.InvokeVoidAsync("window.leafletBlazor.create", this._map, DotNetObjectReference.Create(this));
                    }
                
            }
            catch (Exception ex)
            {
                Log4NetLogger.Debug(typeof(GeoControl), "InitializeMap failed", ex);
            }
        }
        else if (!_firstrender)
        {
            _firstrender = true;
            try
            {
                if (_module != null)
                {

                    await Js.InvokeVoidAsync("window.leafletBlazor.create", this._map, DotNetObjectReference.Create(this));
                }
            }
            catch (Exception ex)
            {
                Log4NetLogger.Debug(typeof(GeoControl), "InitializeMap failed", ex);
            }
        }
    }
    /// <summary>
    /// Clears the map by element id and resets _firstrender so the next InitializeMap takes the
    /// recreate path; errors are ignored.
    /// </summary>
    private async Task DestroyMap()
    {
        if (this._module != null && _firstrender)
        {
            _firstrender = false;
            try
            {
                if (_module != null)
                {
                    await Js.InvokeVoidAsync("window.leafletBlazor.clearGeo", this._map.Id);
                }
            }
            catch (Exception) { }
        }
    }

    public bool HasMap()
    {
        return this._module != null;
    }

    /// <summary>
    /// Returns null when the list is empty, the class manager or the first item's class is missing,
    /// or that class lacks GO_GEO_LON or GO_GEO_LAT. Only the first item's class is checked. Items
    /// then collapse to unique keys, so two items for class 12, object 345 give the single key
    /// "12,345".
    /// </summary>
    public static async Task<List<LatLng>?> GetLonLat(IAccountManagement stateProvider, List<SeltavanItem> lst)
    {
        bool hasGeo = false;
        if (lst.Count > 0)
        {
            var cm = stateProvider.GetClassManager();
            if (cm != null)
            {
                var c = await cm.GetClassAsync(lst[0].GetClassId());
                if (c != null)
                {
                    if (cm.HasColumn(c, "GO_GEO_LON") && cm.HasColumn(c, "GO_GEO_LAT"))
                    {
                        hasGeo = true;
                    }
                }
            }
        }

        if (hasGeo == false) return null;

        List<string> markerKeys = new();

        for (int i = 0; i < lst.Count; i++)
        {
            var key = lst[i].GetClassId().ToString() + "," + lst[i].GetObjectId().ToString();
            if (markerKeys.Contains(key) == false)
            {
                markerKeys.Add(key);
            }
        }

        List<LatLng>? result = null;
        if (markerKeys.Count > 0)
        {
            result = await GetLonLat(stateProvider, markerKeys);
        }
        return result;
    }

    /// <summary>
    /// Posts the keys and the session token to the GetLonLat endpoint. It returns null when the
    /// response or its list is null or empty, so callers never receive an empty list.
    /// </summary>
    private static async Task<List<LatLng>?> GetLonLat(IAccountManagement stateProvider, List<string> markerKeys)
    {
        List<LatLng>? result = null;

        PostData<LonLatResponse> httpClientConnection = new PostData<LonLatResponse>(stateProvider);
        LonLatRequest request = new LonLatRequest
        {
            ObjectKeys = markerKeys,
            Token = stateProvider.GetTokenId()
        };
        var response = await httpClientConnection.PostDataObject("GetLonLat", stateProvider.GetHttpClient(),
                 request, typeof(LonLatRequest));

        if (response == null) return result;
        List<LatLng>? lst = response.LatLngList;
        if (lst != null)
        {
            if (lst.Count > 0)
            {
                result = response.LatLngList;
            }
        }

        return result;
    }

    /// <summary>
    /// Runs only when keys exist and nothing is drawn yet. It fetches positions, clears the
    /// previous layer group if there is one, builds one Marker per position with click handlers,
    /// adds them to the map and zooms to their group. Fetch errors are swallowed, and drawing
    /// errors are logged.
    /// </summary>
    private async Task DrawPointsToMap()
    {
        if (_markerKeys.Count == 0) return;

        if (_allMarkers.Count > 0) return;

        try
        {
            var lst = await GetLonLat(StateProvider, this._markerKeys);
            if (lst == null) return;
            if (lst != null)
            {
                if (lst.Count > 0)
                {
                    try
                    {
                        if (_module != null)
                        {
                            if (_marker.LayerGroupId > 0)
                            {
                                await Js.InvokeVoidAsync("window.leafletBlazor.clearMarkers", _map.Id, _marker.LayerGroupId);
                            }

                            for (int i = 0; i < lst.Count; i++)
                            {
                                for (int j = 0; j < _allMarkers.Count; j++)
                                {
                                    if (_allMarkers[j].Position.ObjectKey == lst[i].ObjectKey)
                                    {
                                        _allMarkers[j].OnDblClick -= Marker_OnOnDblClick;
                                        _allMarkers[j].OnDblClick -= Marker_OnClick;

                                        _allMarkers.RemoveAt(j);
                                        j--;
                                    }
                                }
                            }

                            // Each marker takes ObjectKey from its position (empty when null) and
                            // starts in the template's layer group.
                            for (int i = 0; i < lst.Count; i++)
                            {
                                var marker = new Marker();
                                marker.ObjectKey = lst[i].ObjectKey ?? "";

                                marker.LayerGroupId = this._marker.LayerGroupId;
                                marker.Position = lst[i];
                                marker.OnDblClick += Marker_OnOnDblClick;
                                marker.OnClick += Marker_OnClick;
                                _allMarkers.Add(marker);
                            }
                            if (_allMarkers.Count > 0)
                            {
                                // The first marker is added alone, and script may set its group
                                // through Marker.SetLayerGroupId. That group is then copied to the
                                // template and to every other marker before they are added, so
                                // clearMarkers and zoomToDefault address all markers through one
                                // id.
                                var firstmarker = _allMarkers[0];
                                await Js.InvokeVoidAsync("window.leafletBlazor.addMarker", _map.Id,
                                    firstmarker, DotNetObjectReference.Create(firstmarker));
                                for (int i = 1; i < _allMarkers.Count; i++)
                                {
                                    var othermarker = _allMarkers[i];

                                    _marker.LayerGroupId = firstmarker.LayerGroupId;
                                    othermarker.LayerGroupId = firstmarker.LayerGroupId;
                                }
                            }

                            // Each remaining marker gets its own DotNetObjectReference, so a click
                            // reaches that marker's NotifyClick.
                            for (int i = 1; i < _allMarkers.Count; i++)
                            {
                                var marker = _allMarkers[i];
                                await Js.InvokeVoidAsync("window.leafletBlazor.addMarker", _map.Id,
                                   marker, DotNetObjectReference.Create(marker));
                            }

                            // By now the first marker's group is shared by all markers.
                            await Js.InvokeVoidAsync("window.leafletBlazor.zoomToDefault", _map.Id, _allMarkers[0].LayerGroupId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log4NetLogger.Debug(typeof(GeoControl), "DrawPointsToMap failed", ex);
                    }
                }
            }
        }
        catch
        {
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// ObjectKey has the form "classId,objectId"; "12,345" yields a SeltavanItem built from
    /// CLASS_ID 12 and OBJECT_ID 345. A key without a comma is ignored, and non-numeric parts make
    /// Convert throw, which is swallowed so nothing is raised.
    /// </summary>
    private void Marker_OnClick(object sender, MouseEvent e)
    {
        if (sender is Marker marker)
        {
            if (!String.IsNullOrWhiteSpace(marker.ObjectKey))
            {
                var tmpevent = this.OnSelectionChanged;
                // Nothing fires when several handlers are chained onto the delegate.
                if (tmpevent != null && tmpevent.GetInvocationList().Length == 1)
                {
                    string[] spl = marker.ObjectKey.Split(",");
                    if (spl.Length > 1)
                    {
                        try
                        {
                            Dictionary<string, object> v = new()
                            {
                                {
                                    "CLASS_ID",
                                    Convert.ToInt32(spl[0])
                                },
                                {
                                    "OBJECT_ID",
                                    Convert.ToInt32(spl[1])
                                }
                            };
                            this.OnSelectionChanged?.Invoke([
                                new SeltavanItem(this.StateProvider.GetClassManager(), v)
                            ]);

                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
    private void Marker_OnOnDblClick(object sender, MouseEvent e)
    {
    }

    /// <summary>
    /// Only the first call with plottable items has an effect; once keys or markers exist, later
    /// calls change nothing. Keys are kept even before the map loads.
    /// </summary>
    public async Task RenderPoints(List<SeltavanItem> lst)
    {
        if (_allMarkers.Count > 0)
        {
            return;
        }

        if (_markerKeys.Count > 0) return;

        bool hasGeo = false;
        if (lst.Count > 0)
        {
            var cm = StateProvider.GetClassManager();
            if (cm != null)
            {
                var c = await cm.GetClassAsync(lst[0].GetClassId());
                if (c != null)
                {
                    if (cm.HasColumn(c, "GO_GEO_LON") && cm.HasColumn(c, "GO_GEO_LAT"))
                    {
                        hasGeo = true;
                    }
                }
            }
        }

        if (hasGeo == false) return;

        for (int i = 0; i < lst.Count; i++)
        {
            var key = lst[i].GetClassId().ToString() + "," + lst[i].GetObjectId().ToString();
            if (this._markerKeys.Contains(key) == false)
            {
                this._markerKeys.Add(key);
            }
        }

        // Draws at once only if the module is already loaded; otherwise HasItems now reports true
        // and drawing waits for RenderMap.
        if (HasMap())
        {
            await this.InitializeMap();
            await DrawPointsToMap();
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Loads or recreates the map and draws the recorded keys; it draws nothing if RenderPoints
    /// recorded none, and it is a no-op once markers exist.
    /// </summary>
    public async Task RenderMap()
    {
        if (_allMarkers.Count > 0)
        {
            return;
        }

        await this.InitializeMap();
        await DrawPointsToMap();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// True once RenderPoints has recorded a key, whether or not markers are drawn.
    /// </summary>
    public bool HasItems()
    {
        return _markerKeys.Count > 0;
    }
}
