namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Profile card control kinds (PcControl.Type) that the controls check for beyond
    /// <see cref="PririDex.Common.Objects.ProfileCard.Enum.ControlType"/>: a memo box limits its text
    /// length only for SubObject controls.
    /// </summary>
    public enum PcControlType
    {
        SubObject
    }
}
