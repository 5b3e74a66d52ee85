namespace PririDex.Common.Hotkeys
{
    /// <summary>
    /// Members are positional, so the stored order matters.
    /// </summary>
    public enum HotkeySource
    {
        /// <summary>Top bar hotkeys on first menu level</summary>
        MainMenu,
        /// <summary>Top bar hotkeys on second menu level</summary>
        ContextMenu,
        /// <summary>Programm integrated hotkeys (eG F1)</summary>
        BuiltIn,

        // Names other callers use.
        Menu = MainMenu,
        Navigation = BuiltIn,
    }
}
