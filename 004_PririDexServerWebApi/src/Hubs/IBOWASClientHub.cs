namespace PririDex.Server.WebApi.Hubs;

public interface IBOWASClientHub
{
    /// <summary>
    /// Pushes a token to a connected IXVONIX client by its id.
    /// </summary>
    Task SendTokenToClientAsync(string tokenId);
}
