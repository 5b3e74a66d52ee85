/*
 * Menu request carrying only base request fields. The response holds customer-profile and
 * mobile-profile menus, the mobile main menu, a version and a user.
 */
using PririDex.Common.Objects.Menu;

namespace PririDex.Common.Requests;

public class GetAllMenusRequest : SeltavanApiRequest
{
}

public class GetAllMenusResponse
{
    public List<MenuObject> CustomerProfile { get; set; }
    public List<MenuObject> MobileProfile { get; set; }
    public List<MainMenuItem> MobileMainMenu { get; set; }
    public string? Version { get; set; }
    public string? User { get; set; }
}
