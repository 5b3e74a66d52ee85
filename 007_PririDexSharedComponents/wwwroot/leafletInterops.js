// GeoControl's map: importing this module loads Leaflet and defines window.leafletBlazor, which GeoControl
// calls. One map per container id; markers sit in a layer group whose id goes back to .NET on the first
// marker (Marker.SetLayerGroupId); marker clicks go to Marker.NotifyClick / NotifyDblClick.
// Tiles: OpenStreetMap (the map type "Bing" needs a Bing Maps key; none is configured).
import './leaflet/leaflet.js';

const maps = new Map();     // map id -> Leaflet map
const groups = new Map();   // layer group id -> Leaflet feature group

function mouseEvent(e) {
    return {
        type: e.type,
        layerPoint: { x: e.layerPoint.x, y: e.layerPoint.y },
        containerPoint: { x: e.containerPoint.x, y: e.containerPoint.y },
        latLng: { lat: e.latlng.lat, lng: e.latlng.lng }
    };
}

window.leafletBlazor = {
    create(map, dotNetRef) {
        window.leafletBlazor.clearGeo(map.id);
        const leafletMap = L.map(map.id).setView([51.5, -0.09], 13);
        L.tileLayer('https://tile.openstreetmap.org/{z}/{x}/{y}.png', {
            maxZoom: 19,
            attribution: '&copy; OpenStreetMap contributors'
        }).addTo(leafletMap);
        maps.set(map.id, leafletMap);
    },

    clearGeo(mapId) {
        maps.get(mapId)?.remove();
        maps.delete(mapId);
    },

    clearMarkers(mapId, layerGroupId) {
        groups.get(layerGroupId)?.clearLayers();
    },

    async addMarker(mapId, marker, markerRef) {
        const leafletMap = maps.get(mapId);
        let group = groups.get(marker.layerGroupId);
        if (!group) {
            group = L.featureGroup();
            groups.set(L.stamp(group), group);
            await markerRef.invokeMethodAsync('SetLayerGroupId', L.stamp(group));
        }
        if (!leafletMap.hasLayer(group)) {
            group.addTo(leafletMap);
        }
        const leafletMarker = L.marker([marker.position.lat, marker.position.lng])
            .on('click', e => markerRef.invokeMethodAsync('NotifyClick', mouseEvent(e)))
            .on('dblclick', e => markerRef.invokeMethodAsync('NotifyDblClick', mouseEvent(e)))
            .addTo(group);
        if (marker.popupText) {
            leafletMarker.bindPopup(marker.popupText);
        }
    },

    zoomToDefault(mapId, layerGroupId) {
        const group = groups.get(layerGroupId);
        if (group && group.getLayers().length > 0) {
            maps.get(mapId).fitBounds(group.getBounds(), { maxZoom: 15, padding: [20, 20] });
        }
    }
};
