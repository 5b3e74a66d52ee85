/*
 * Classifies a device as desktop (0), tablet (1) or smartphone (2); every alias maps onto one of
 * these three values and compares equal to it.
 */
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
        SmartPhone,

        // Names other callers use.
        DESKTOP = Desktop,
        desktop = Desktop,
        Pc = Desktop,
        Windows = Desktop,
        Web_Landscape = Desktop,
        Web_Portrait = Desktop,
        Phone = SmartPhone,
        Smartphone = SmartPhone,
        IPhone = SmartPhone,
        AndroidPhone = SmartPhone,
        Mobile = SmartPhone,
        MobileTelephone = SmartPhone,
        MobilePortrait = SmartPhone,
        MobileList = SmartPhone,
        ExtraSmall = SmartPhone,
        Small = SmartPhone,
        MobileTablet = Tablet,
        NarrowTablet = Tablet,
        TabletRugged = Tablet,
        /// <summary>
        /// MobileLandscape and MobileWindow count as Tablet, while MobilePortrait counts as
        /// SmartPhone.
        /// </summary>
        MobileLandscape = Tablet,
        MobileWindow = Tablet,
    }
}
