using ModelContextProtocol.Server;
using PririDex.McpIntegration;

namespace PririDex.McpServer;

static class Program
{
    /// <summary>
    /// Exit code 0 when the server ran (or the diagnostic succeeded), 1 when configuration, the
    /// startup probe or the diagnostic failed. Standard output carries only MCP messages, or the
    /// diagnostic JSON with --diagnose; everything else goes to the error stream.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        string adapterVersion = SeltavanMcpDiagnostics.AdapterVersion;
        bool diagnose = args.Contains(SeltavanMcpConfiguration.DiagnoseOption);
        SeltavanMcpConfiguration configuration;
        try
        {
            configuration = SeltavanMcpConfiguration.Load(args, Environment.GetEnvironmentVariable, new WindowsLlmCredentialStore());
        }
        catch (SeltavanMcpStartupException exception)
        {
            if (diagnose)
                return Report(SeltavanMcpDiagnostics.ConfigurationFailure(adapterVersion));
            Console.Error.WriteLine(exception.Message);
            return 1;
        }

        using var httpClient = new HttpClient(SeltavanMcpHttpClientFactory.CreatePrimaryHandler())
        {
            BaseAddress = configuration.ServerUrl
        };
        var client = new SeltavanLlmApiClient(httpClient, configuration.ApiKey);

        if (configuration.DiagnosticMode)
        {
            SeltavanMcpDiagnosticResult result;
            try
            {
                result = await SeltavanMcpDiagnostics.RunAsync(client, configuration.ServerUrl, configuration.StartupTimeout, adapterVersion);
            }
            catch (Exception)
            {
                result = SeltavanMcpDiagnostics.InternalFailure(adapterVersion);
            }

            return Report(result);
        }

        try
        {
            await SeltavanMcpStartupProbe.VerifyAsync(client, configuration.StartupTimeout);
        }
        catch (SeltavanMcpStartupException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }

        var options = new McpServerOptions { ToolCollection = [.. SeltavanMcpToolCatalog.Create(client)] };
        options.Filters.Message.OutgoingFilters.Add(next => async (context, cancellationToken) =>
        {
            SeltavanMcpLoggingCapabilityScrubber.Scrub(context.JsonRpcMessage);
            await next(context, cancellationToken);
            SeltavanMcpProtocolVersionLog.ReportOnce(context.Server, Console.Error);
        });
        await using var server = ModelContextProtocol.Server.McpServer.Create(new StdioServerTransport(options), options);
        await server.RunAsync();
        return 0;
    }

    static int Report(SeltavanMcpDiagnosticResult result)
    {
        Console.WriteLine(SeltavanMcpDiagnostics.Serialize(result));
        return result.Success ? 0 : 1;
    }
}
