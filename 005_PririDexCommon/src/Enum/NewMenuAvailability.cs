namespace PririDex.Common.Enum
{
    /// <summary>
    /// Submenu state
    /// </summary>
    public enum NewMenuAvailability
    {
        /// <summary>Hidden</summary>
        Hidden,
        /// <summary>Disabled</summary>
        Disabled,
        /// <summary>Enabled</summary>
        Enabled
    }
}
