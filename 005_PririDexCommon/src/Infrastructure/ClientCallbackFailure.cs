using System;

namespace PririDex.Common.Infrastructure;

/// <summary>The handler-failure reply contract.</summary>
public static class ClientCallbackFailure
{
    /// <summary>
    /// Compared ordinally after trimming, so case and inner spacing must match exactly.
    /// </summary>
    public const string Reply = "<CLIENTERROR>HANDLER_FAILED</CLIENTERROR>";

    /// <summary>
    /// True when a reply, ignoring surrounding whitespace, is exactly the handler-failure contract.
    /// </summary>
    public static bool IsFailureReply(string? data)
        => data != null && string.Equals(data.Trim(), Reply, StringComparison.Ordinal);
}
