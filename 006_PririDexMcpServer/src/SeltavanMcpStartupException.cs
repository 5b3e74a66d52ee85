/*
 * Exception for startup configuration failures, carrying a message and optionally the underlying
 * cause.
 */
using System;

namespace PririDex.McpServer;

internal sealed class SeltavanMcpStartupException : Exception
{
    internal SeltavanMcpStartupException(string message)
        : base(message)
    {
    }

    internal SeltavanMcpStartupException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
