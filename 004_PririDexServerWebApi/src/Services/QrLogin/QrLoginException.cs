namespace PririDex.Server.WebApi.Services.QrLogin;

/// <summary>A QR login request that is refused; the controller answers it with 400 and the message.</summary>
public sealed class QrLoginException : Exception
{
    public QrLoginException(string message)
        : base(message)
    {
    }
}
