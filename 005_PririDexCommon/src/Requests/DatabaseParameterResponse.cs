using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

/// <summary>
/// Exception is the PririDex logging type, not System.Exception.
/// </summary>
public class DatabaseParameterResponse
{
    public DatabaseParameter DatabaseParameter { get; set; }
    public Logging.Exception Exception { get; set; }
}
