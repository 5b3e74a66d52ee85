namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Stored character casing of a profile card text control (PcControl.CharacterCasing); the text box
    /// and the hyperlink show and write the text in upper case when it is Upper. The stored numbers follow
    /// .NET's CharacterCasing (Normal 0, Upper 1, Lower 2), whose name the property carries.
    /// </summary>
    public enum TextCase
    {
        Upper = 1
    }
}
