namespace PririDex.Common.Requests;

/// <summary>
/// Old and new password; CheckOPassword false lets the server skip checking the old one.
/// </summary>
public class PasswordChangeRequest : SeltavanApiRequest
{
    public bool? CheckOPassword { get; set; }
    public string? OPassword { get; set; }
    public string? NPassword { get; set; }
}
