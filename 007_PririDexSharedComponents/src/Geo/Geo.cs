/*
 * Plain types exchanged with the map script: map settings, markers the script calls back into, and
 * the mouse event data those callbacks carry. Each new Marker gets its id from StringHelper as a
 * fresh random letter string.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Geo;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using System;
using System.Drawing;
using System.Linq;

namespace PririDex.SharedComponents.Geo;

public class Event
{
    public string Type { get; set; } = string.Empty;
}

public class Map
{
    public string Id { get; set; } = "map";
    public string MapType { get; set; } = "Bing";
    public string BingKey { get; set; } = "YOUR_BING_MAPS_KEY";
}

public class Marker
{
    public delegate void MouseEventHandler(object sender, MouseEvent e);

    public string Id { get; private set; }
    public int LayerGroupId { get; set; } = -1;
    public LatLng Position { get; set; } = new(0.0f, 0.0f);
    public string PopupText { get; set; } = string.Empty;
    public string ObjectKey { get; set; } = string.Empty;

    public Marker()
    {
        // Twenty letters drawn from 52 let the script side tell markers apart, but uniqueness is
        // not checked.
        Id = StringHelper.GetRandomString(20);
    }

    public event MouseEventHandler? OnClick;

    /// <summary>
    /// Called from script through a DotNetObjectReference, this raises OnClick with this marker as
    /// sender and does nothing when no handler is attached.
    /// </summary>
    [JSInvokable]
    public void NotifyClick(MouseEvent eventArgs)
    {
        OnClick?.Invoke(this, eventArgs);
    }

    public event MouseEventHandler? OnDblClick;

    [JSInvokable]
    public void NotifyDblClick(MouseEvent eventArgs)
    {
        OnDblClick?.Invoke(this, eventArgs);
    }

    /// <summary>
    /// The default of -1 stays until script calls this, and GeoControl only clears a group whose id
    /// is above zero.
    /// </summary>
    [JSInvokable]
    public void SetLayerGroupId(int value)
    {
        LayerGroupId = value;
    }
}


public class MouseEvent : Event
{
    public PointF LayerPoint { get; set; }
    public PointF ContainerPoint { get; set; }
    public LatLng LatLng { get; set; } = new(0.0f, 0.0f);
}

public class StringHelper
{
    private static readonly Random _random = new Random();

    /// <summary>
    /// Each of the length characters is picked independently from the 52 ASCII letters using one
    /// shared Random, and length 0 yields an empty string.
    /// </summary>
    public static string GetRandomString(int length)
    {
        const string chars =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        return new string(Enumerable.Repeat(chars, length)
            .Select(s => s[_random.Next(s.Length)]).ToArray());
    }
}
