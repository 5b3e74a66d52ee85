namespace PririDex.Common.Hotkeys
{
    /// <summary>
    /// Distinguishes shortcut key representations:
    /// <list type="bullet">
    ///   <item><description><see cref="Character"/> — A single printable character (e.g. 'E', 'F', '0'–'9').</description></item>
    ///   <item><description><see cref="Functional"/> — A special key such as a function key (F1–F12),
    ///       navigation key, or punctuation symbol.</description></item>
    /// </list>
    /// </summary>
    public enum ShortcutKeyKind
    {
        /// <summary>
        /// A single printable character (e.g. 'E', 'F', '0', '9')
        /// </summary>
        Character,

        /// <summary>
        /// A special key such as a function key (F1–F12), navigation key, or punctuation symbol (-, ?, ])
        /// </summary>
        Functional
    }
}
