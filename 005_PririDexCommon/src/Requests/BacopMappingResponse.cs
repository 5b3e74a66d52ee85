using PririDex.Common.BaCop;
using Exception = PririDex.Common.Logging.Exception;

namespace PririDex.Common.Requests;

/// <summary>
/// Exception here is the PririDex logging type, not System.Exception.
/// </summary>
public class BacopMappingResponse
{
    public BaCopMapInstance Instance { get; set; }
    public Exception Exception { get; set; }
}
