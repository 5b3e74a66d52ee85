namespace PririDex.Common.Enum
{
    /// <summary>
    /// OS type
    /// </summary>
    public enum OsType
    {
        /// <summary>unknown OS</summary>
        None=-1
        /// <summary>Web Interface</summary>
        ,Web
        /// <summary>Windows client interface</summary>
        ,Windows
        /// <summary>Android Smartphone interface</summary>
        ,Android
        /// <summary>Mac client interface</summary>
        ,Mac
        /// <summary>IOS Smartphone interface</summary>
        ,iOs = Mac,

        // Names other callers use.
        IOS = iOs,
        iOS = iOs,
        Win32 = Windows,
        WindowsNative = Windows,
        Desktop = Windows,
        Linux = 4,
    }
}
