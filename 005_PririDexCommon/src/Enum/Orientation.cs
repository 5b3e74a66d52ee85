namespace PririDex.Common.Enum
{
    /// <summary>
    /// For smartphone app
    /// </summary>
    public enum Orientation
    {
        /// <summary>Portrait</summary>
        Portrait,
        /// <summary>Landscape</summary>
        Landscape
    }
}
