namespace PririDex.Common.Objects.ProfileCard
{
    /// <summary>
    /// Values rise with permission level, from hidden to required; Conditioned sits outside that
    /// scale.
    /// </summary>
    public enum PcRightType
    {
        Invisible = 0,

        Visible = 1,

        Editable = 2,

        Required = 3,

        Conditioned = 4
    }
}
