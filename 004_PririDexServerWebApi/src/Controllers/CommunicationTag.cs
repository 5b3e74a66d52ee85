namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>Root elements of the XML requests the planning controller exchanges with the client core; the element is the member name.</summary>
    internal enum COMMUNICATION_TAG
    {
        SCHICHTPLANERDATA,
        SchichtplanAbweichung,
        SchichtplanAbweichungRange,
        SchichtplanChangeSchicht,
        SchichtplanGetSchichtarten,
    }
}
