namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Stored character casing of a profile card text control (PcControl.CharacterCasing); the text box
    /// and the hyperlink show and write the text in upper case when it is Upper.
    /// </summary>
    public enum TextCase
    {
        Upper
    }
}
