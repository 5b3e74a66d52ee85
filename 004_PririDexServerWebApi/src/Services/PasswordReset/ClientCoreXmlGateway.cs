using Microsoft.Extensions.Configuration;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// Sends one XML command to ClientCore without a user session, the way the server's own
/// maintenance requests do (no token, the given start arguments, no SignalR), and returns its answer.
/// A transport error is logged by ClientCom and leaves an answer the caller cannot read.
/// </summary>
public sealed class ClientCoreXmlGateway : IClientCoreXmlGateway
{
    private readonly IConfiguration _configuration;

    public ClientCoreXmlGateway(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string Execute(string xml, string addArgs, int timeoutSeconds)
    {
        string error = string.Empty;
        return ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _configuration,
            xml, string.Empty, addArgs, string.Empty, "FALSE", ref error, timeoutSeconds);
    }
}
