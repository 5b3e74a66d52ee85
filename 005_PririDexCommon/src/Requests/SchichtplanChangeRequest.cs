/*
 * Asks to set a shift for one user on one date, named by SchichtName, AzeId and SchichtartId.
 */
namespace PririDex.Common.Requests;

public class SchichtplanChangeRequest : SeltavanApiRequest
{
    public int UserId { get; set; }
    public DateTime Date { get; set; }
    public string SchichtName { get; set; }
    public string AzeId { get; set; }
    public string SchichtartId { get; set; }
    public bool ExpectEmptyDay { get; set; }
    /// <summary>
    /// Nullable, unlike ExpectEmptyDay, so a request can leave this choice unset.
    /// </summary>
    public bool? DeleteFollowingDay { get; set; }
}
