/*
 * Pairs one top-level menu entry with the profile card MenuBuilder generated for its sub-items.
 */
using PririDex.Common.Objects.ProfileCard;

namespace PririDex.Common.Objects.Menu
{
    public class MainMenuItem
    {
        public MenuObject MenuItem { get; set; } = new MenuObject();
        public ProfileCard.ProfileCard SubMenu { get; set; } = new ProfileCard.ProfileCard();
    }
}
