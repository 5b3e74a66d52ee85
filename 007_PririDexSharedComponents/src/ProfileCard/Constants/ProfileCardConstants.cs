namespace PririDex.SharedComponents.ProfileCard.Constants;

/// <summary>
/// Constants of the profile card's controls.
/// </summary>
public static class ProfileCardConstants
{
    /// <summary>
    /// How a profile-card button shows in one mode; the control's stored setting for the mode is
    /// 0 = hidden, 1 = disabled, 2 = active.
    /// </summary>
    public enum ButtonVisibility
    {
        Ausgeblendet,
        Deaktiviert,
        Aktiv
    }
}
