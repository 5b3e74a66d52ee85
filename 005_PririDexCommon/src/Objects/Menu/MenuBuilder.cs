/*
 * Converts a menu tree into profile cards, one for each visible top-level entry that has children.
 * Leaf sub-items become buttons and sub-items with children become framed button groups, both laid
 * out by MenuManager. Each card is then paired with its menu entry.
 */
using PririDex.Common.Objects.ProfileCard;

namespace PririDex.Common.Objects.Menu
{
    public class MenuBuilder
    {
        /// <summary>
        /// Returns null only when mainMenu is null; otherwise returns a possibly empty list in
        /// mainMenu.Children order, holding only entries for which a card was built.
        /// </summary>
        public static List<MainMenuItem>? CreateMobileMainMenu(MenuObject mainMenu)
        {
            List<MainMenuItem>? resultList = null;
            if (mainMenu != null)
            {
                var tempList = new List<ProfileCard.ProfileCard>();
                for (int i = 0; i < mainMenu.Children.Count; i++)
                {
                    var menuItem = mainMenu.Children[i];
                    if (menuItem.Children.Count > 0 && menuItem.Visible)
                    {
                        var controlsList = new List<PcControl>();
                        var subItemsList = new List<MenuObject>();
                        // MenuManager's methods take the vertical cursor as their first ref
                        // argument, so LeftPos here moves down the page while TopPos stays 20 as
                        // the horizontal position. For example, the first two leaf buttons get Top
                        // 20 and 75 (20 + 50 height + 5).
                        int LeftPos = 20;
                        int TopPos = 20;

                        for (int j = 0; j < menuItem.Children.Count; j++)
                        {
                            var subItem = menuItem.Children[j];
                            if (subItem.Visible)
                            {
                                if (subItem.Children.Count == 0)
                                {
                                    controlsList.Add(MenuManager.CreateButtonControl(ref LeftPos, ref TopPos, subItem));
                                    LeftPos = LeftPos + 5;
                                }
                                else
                                {
                                    subItemsList.Add(subItem);
                                }
                            }
                        }
                        // Grouped sub-items are laid out after every leaf button, continuing from
                        // the current vertical cursor.
                        if (subItemsList.Count > 0)
                        {
                            controlsList.AddRange(MenuManager.CreateSubButtonControls(ref LeftPos, ref TopPos, subItemsList));
                        }

                        // An entry whose visible sub-items yield no controls gets no card and is
                        // left out of the result.
                        if (controlsList.Count > 0)
                        {
                            var menuObject = new ProfileCard.ProfileCard();
                            // The negated ObjectID tags the card for the second pass; ObjectID 42
                            // gives ClassId -42.
                            menuObject.ClassId = menuItem.ObjectID * -1;
                            menuObject.ScreenName = "Standard";

                            var tabPage = new PcTabPage();
                            menuObject.TabPages.Add(tabPage);
                            tabPage.Order = 0;
                            tabPage.Description = menuItem.Text;
                            tabPage.Type = 1;
                            tabPage.Controls.AddRange(controlsList);

                            tempList.Add(menuObject);
                        }
                    }

                }
                resultList = new List<MainMenuItem>();
                for (int i = 0; i < mainMenu.Children.Count; i++)
                {
                    var menuItem = mainMenu.Children[i];
                    for (int j = 0; j < tempList.Count; j++)
                    {
                        // Each entry takes the first card with a matching ClassId, so entries
                        // sharing an ObjectID would get the same card.
                        if (tempList[j].ClassId == (menuItem.ObjectID * -1))
                        {
                            var item = new MainMenuItem
                            {
                                MenuItem = menuItem,
                                SubMenu = tempList[j]
                            };
                            resultList.Add(item);
                            break;
                        }
                    }
                }
            }
            return resultList;
        }

    }
}
