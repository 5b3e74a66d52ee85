namespace PririDex.Common.Enum
{
    /// <summary>
    /// Dialog argument
    /// </summary>
    public enum DialogResult
    {
        /// <summary>Keine Auswahl getroffen</summary>
        None,
        /// <summary>OK</summary>
        Accept,
        /// <summary>Abbrechen</summary>
        Cancel
    }
}
