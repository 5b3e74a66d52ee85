using PririDex.Common.Geo;

namespace PririDex.Common.Requests;

/// <summary>Keeps the session alive; the payload comes back unchanged.</summary>
public class PingRequest : SeltavanApiRequest
{
    public string? Payload { get; set; }
}

public class PingResponse
{
    public PingRequest? Request { get; set; }
}

/// <summary>Asks for the coordinates of objects given as "classId,objectId" keys.</summary>
public class LonLatRequest : SeltavanApiRequest
{
    public List<string>? ObjectKeys { get; set; }
}

public class LonLatResponse
{
    public List<LatLng>? LatLngList { get; set; }
}
