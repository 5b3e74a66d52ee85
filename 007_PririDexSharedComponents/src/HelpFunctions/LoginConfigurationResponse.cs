namespace PririDex.SharedComponents.HelpFunctions;

/// <summary>
/// The server's answer to GetLoginConfiguration: the configured "remember login" mode (null when
/// none is set) and whether the password-reset path is available.
/// </summary>
public class LoginConfigurationResponse
{
	public int? RememberLoginDefault { get; set; }

	public bool PasswordResetEnabled { get; set; }
}
