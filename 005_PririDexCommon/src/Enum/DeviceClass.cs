namespace PririDex.Common.Enum
{
    /// <summary>
    /// Device class
    /// </summary>
    public enum DeviceClass
    {
        /// <summary>Desktop</summary>
        Desktop,
        /// <summary>Tablet</summary>
        Tablet,
        /// <summary>Smartphone</summary>
        SmartPhone
    }
}
