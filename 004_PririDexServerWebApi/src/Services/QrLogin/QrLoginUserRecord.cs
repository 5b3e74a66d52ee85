namespace PririDex.Server.WebApi.Services.QrLogin;

/// <summary>
/// One user as returned for the QR login.
/// </summary>
public sealed record QrLoginUserRecord(int UserId, string Login, string DisplayName, bool IsLocked);
