/*
 * Writes the negotiated MCP protocol version to a writer as one prefixed line, once per process. A
 * null version writes nothing and does not consume the once-flag.
 */
namespace PririDex.McpServer;

static class SeltavanMcpProtocolVersionLog
{
    internal const string LinePrefix = "SELTAVAN_MCP_NEGOTIATED_PROTOCOL_VERSION=";

    static int _reported;

    internal static void ReportOnce(
        ModelContextProtocol.Server.McpServer? server,
        TextWriter error) =>
        ReportOnce(server?.NegotiatedProtocolVersion, error);

    internal static void ReportOnce(string? version, TextWriter error)
    {
        ArgumentNullException.ThrowIfNull(error);

        if (version is null)
            return;

        // Exchange returns the previous flag, so among concurrent callers only the first sees 0
        // and writes.
        if (Interlocked.Exchange(ref _reported, 1) == 0)
            error.WriteLine(LinePrefix + version);
    }
}
