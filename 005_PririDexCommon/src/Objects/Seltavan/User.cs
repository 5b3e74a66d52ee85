/*
 * Holds a user's id (-1 until set), login, token, e-mail and two-factor settings, plus personnel
 * details. It also holds the user's groups, which start as an empty list.
 */
namespace PririDex.Common.Objects.Seltavan;

public class User
{
    public int Id { get; set; } = -1;
    public string? Login { get; set; }
    public bool? MandantLogin { get; set; }
    public string? Token { get; set; }
    public string? Email { get; set; }
    public string? TwoFaKey { get; set; }
    public bool? Use2Fa { get; set; }
    public bool? IsShiftUser { get; set; }
    public string? PersonnelGroup { get; set; }
    public string? Department { get; set; }
    public List<Group> Groups { get; set; } = new List<Group>();


    public static void BuildUser()
    {

    }
}
