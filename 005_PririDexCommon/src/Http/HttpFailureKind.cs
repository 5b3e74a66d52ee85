namespace PririDex.Common.Http;

/// <summary>Classifies an HTTP failure as a transport failure or any other failure.</summary>
public enum HttpFailureKind
{
    /// <summary>
    /// Transport is zero, so an unset value reads as a transport failure.
    /// </summary>
    Transport = 0,
    Other = 1,

    // Names other callers use.
    TransportFailure = Transport,
}
