/*
 * Carries a password-change dialog request and its answer: the caption, whether the old password
 * is needed and cancel is allowed, an optional error, the dialog result and the entered passwords.
 */
namespace PririDex.Common;

public sealed class PasswordChangeWindowMessage
{
    public string CallBackId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string Caption { get; set; } = null!;
    public bool NeedOldPassword { get; set; }
    public bool AllowCancel { get; set; }
    public string? ErrorMessage { get; set; }
    public PririDex.Common.Dialog.DialogResult DialogResult { get; set; }
    public string? OldPassword { get; set; }
    public string? NewPassword { get; set; }
    public string? NewPasswordRepeat { get; set; }
}
