/*
 * Turns a tree of MenuObject entries into a tree of MenuItem view models, and fetches SVG icon
 * markup for menus. BuildMainMenu and BuildMainMenuAsync walk the source tree depth first. They
 * keep visible entries whose WebRelevant flag is false, give top-level items 24-pixel icons and
 * nested items 16-pixel ones, attach nested items to their parent's Items, and write a command
 * name back into each source entry. GetSvgIconsAsync posts to the Datamodel/FindSvgIcons endpoint
 * and keeps the returned XML, plus a hash of its file names, in local storage under SVGIcons; a
 * later call sends that hash and reuses the stored XML when the server answers with an EMPTY root.
 * The GetSvgIcon helpers either collect .svg icon names from a menu tree or load one icon per
 * entry through SeltavanSvgIcon.
 */
using MudBlazor;
using MudBlazor.State;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.NavBar;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace PririDex.SharedComponents.Menu
{
    /// <summary>
    /// Represents a menu item with support for nested child items, icons, and optional hiding text.
    /// </summary>
    public class MenuItem
    {

        /// <summary>
        /// The builders below never set this, so every built item stays enabled.
        /// </summary>
        public bool Disabled { get; set; }
        /// <summary>
        /// Gets or sets the text displayed on the menu item and other properties.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the text used when hiding the menu item (for example, tooltip or accessible label).
        /// </summary>
        public string HiddenText { get; set; } = string.Empty;

        /// <summary>
        /// Indicates whether this menu item represents a separator. If true no other properties are used.
        /// </summary>
        public bool Separator { get; set; } = false;

        /// <summary>
        /// Holds either a CSS class string such as "ctx-icon24 " plus the entry's image class, or,
        /// from BuildMainMenuAsync only, a SeltavanSvgIcon whose markup loaded; consumers must
        /// check the runtime type.
        /// </summary>
        public object? Icon { get; set; }
        /// <summary>
        /// Result of MenuLoader.GetImageUrlAsCss for the entry's icon at the item's size, 16 for
        /// nested items and 24 for top-level ones.
        /// </summary>
        public string? ImageUrl { get; set; }
        /// <summary>
        /// Image class from MenuLoader.GetImageCssForMenuItem with prefix ctx-menu- at the icon's
        /// size; unlike a string Icon it carries no ctx-icon prefix.
        /// </summary>
        public string? CssClass { get; set; }

        /// <summary>
        /// Null until the first child or separator is added; the builders replace it with a new
        /// list on every addition instead of changing the old one.
        /// </summary>
        public IEnumerable<MenuItem>? Items { get; set; }

        /// <summary>
        /// The source entry this item was built from, including the CommandName the builder wrote
        /// into it; separators leave it null.
        /// </summary>
        public MenuObject? MenuObject { get; set; }

        /// <summary>
        /// Builds with no parent, so only top-level items are returned and nested items hang off
        /// their parents' Items. The passed list and its entries are changed: command names are
        /// written, and a selection entry may be appended.
        /// </summary>
        public static List<MenuItem> BuildMainMenu(IImageCacheService imgCache, IAccountManagement stateProvider, List<MenuObject> mnuList)
        {
            return BuildMainMenu(imgCache, stateProvider, null, mnuList);
        }

        /// <summary>
        /// With a parent, each kept entry is attached to parent.Items and the returned list stays
        /// empty; without one, kept entries go into the returned list. Recursive calls discard
        /// their return value for that reason.
        /// </summary>
        static List<MenuItem> BuildMainMenu(IImageCacheService imgCache, IAccountManagement stateProvider, MenuItem? parent, List<MenuObject> mnuList)
        {
            List<MenuItem> erg = new List<MenuItem>();
            // A null list gives an empty result, but Children is read without a null check below,
            // so every kept entry needs a non-null Children list.
            if (mnuList == null)
            {
                return erg;
            }
            for (int i = 0; i < mnuList.Count; i++)
            {
                // A hidden or WebRelevant entry is skipped together with its whole subtree,
                // because the recursion sits inside this branch.
                if (mnuList[i].Visible && mnuList[i].WebRelevant == false)
                {
                    MenuItem item = new MenuItem();
                    item.Text = mnuList[i].Text;

                    item.MenuObject = mnuList[i];

                    // View wins over Script: an entry with both gets execview: plus the View. With
                    // neither, the existing CommandName is left as it is. The value is rebuilt
                    // from View or Script each time, so repeated builds overwrite the prefix
                    // rather than stacking it.
                    if (!string.IsNullOrEmpty(mnuList[i].View))
                    {
                        mnuList[i].CommandName = "execview:" + mnuList[i].View;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(mnuList[i].Script))
                        {
                            mnuList[i].CommandName = "execscript:" + mnuList[i].Script;
                        }
                    }

                    // Nested items use the 16-pixel icon classes and are added to the parent;
                    // top-level items use 24 pixels and go into the result.
                    if (parent != null)
                    {
                        item.Icon = "ctx-icon " + MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 16);
                        item.ImageUrl = MenuLoader.GetImageUrlAsCss(imgCache, stateProvider, 16,
                        mnuList[i].Icon);
                        item.CssClass = MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 16);
                        if (parent.Items == null)
                        {
                            parent.Items = new List<MenuItem>();
                        }
                        // Items is an IEnumerable, so its current contents are copied to a list,
                        // extended and assigned back.
                        List<MenuItem> newList = parent.Items.ToList();
                        newList.Add(item);
                        parent.Items = newList;
                    }
                    else
                    {
                        item.Icon = "ctx-icon24 " + MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 24);
                        item.ImageUrl = MenuLoader.GetImageUrlAsCss(imgCache, stateProvider, 24,
                        mnuList[i].Icon);
                        item.CssClass = MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 24);
                        erg.Add(item);
                    }
                    // Separators appear only inside submenus. The index check uses the position in
                    // the full source list, counting hidden entries, so an entry followed only by
                    // hidden siblings still gets a separator after it.
                    if (parent != null && mnuList[i].SplitterFollowing)
                    {
                        if (i < mnuList.Count - 1)
                        {
                            MenuItem separator = new MenuItem();
                            separator.Separator = true;
                            if (parent.Items == null)
                            {
                                parent.Items = new List<MenuItem>();
                            }
                            List<MenuItem> newList = parent.Items.ToList();
                            newList.Add(separator);
                            parent.Items = newList;
                        }
                    }
                    // Children attach to item.Items through the recursion.
                    if (mnuList[i].Children.Count > 0)
                    {
                        BuildMainMenu(imgCache, stateProvider, item, mnuList[i].Children);
                    }
                }
            }
            // Only the top-level call appends the selection entry, and only for a user whose
            // MandantLogin is true.
            if (parent == null)
            {
                User usr = stateProvider.GetUser();
                if (usr != null)
                {
                    if (usr.MandantLogin == true)
                    {
                        // The synthetic entry is appended to the caller's mnuList as well as to
                        // the result. This happens after the loop, so this call does not process
                        // it twice, but each further top-level call with the same list appends
                        // another one.
                        MenuObject mnuobj = new MenuObject();
                        mnuobj.CommandName = "std.MandantSelection";
                        mnuobj.Icon = "User_Settings_1.ico";
                        mnuobj.Text = "Mandantauswahl";
                        // A fresh Guid string is used on every build, so the Id differs between
                        // calls.
                        mnuobj.Id = Guid.NewGuid().ToString();
                        mnuobj.ObjectID = 2147483637;
                        mnuobj.Visible = true;
                        mnuList.Add(mnuobj);

                        MenuItem item = new MenuItem();
                        item.Text = mnuobj.Text;
                        item.Icon = "ctx-icon24 " + MenuLoader.GetImageCssForMenuItem(mnuobj, "ctx-menu-", 24);
                        item.ImageUrl = MenuLoader.GetImageUrlAsCss(imgCache, stateProvider, 24,
                        mnuobj.Icon);
                        item.CssClass = MenuLoader.GetImageCssForMenuItem(mnuobj, "ctx-menu-", 24);
                        item.MenuObject = mnuobj;
                        erg.Add(item);
                    }
                }
            }
            return erg;
        }

        /// <summary>
        /// Throws unless a class manager exists and enables SVG icons. The request is changed in
        /// place: its Hash is taken from the stored response, and any SvgIconNames are cleared
        /// before it is serialized and posted.
        /// </summary>
        public static async Task<XmlDocument> GetSvgIconsAsync(IAccountManagement stateProvider, SvgIconNamesRequest request)
        {
            ClassManager? cM = stateProvider.GetClassManager();
            if (cM == null || cM.UseSvgIcons != true)
            {
                throw new System.Exception("No SvgIcons");
            }
            var localStorage = stateProvider.GetLocalStorage();

            // Without local storage, no hash is read from storage and nothing is written back.
            SvgIconsResponse? svgIconsResponse = null;
            if (localStorage != null)
            {
               svgIconsResponse = await localStorage.GetItemAsync<SvgIconsResponse>("SVGIcons");
            }
            if (svgIconsResponse != null && string.IsNullOrEmpty(svgIconsResponse.Hash) == false)
            {
                request.Hash = svgIconsResponse.Hash;
            }
            // The name list is emptied, not set to null, before serialization.
            if (request.SvgIconNames != null)
            {
                request.SvgIconNames.Clear();
            }
            // If BaseAddress is null, the URL is the relative path Datamodel/FindSvgIcons alone.
            string url = stateProvider.GetHttpClient().BaseAddress?.ToString() + "Datamodel/FindSvgIcons";

            var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json");

            var response = await stateProvider.GetHttpClient().PostAsync(url, content);
            if (response.IsSuccessStatusCode)
            {
                var xmlString = await response.Content.ReadAsStringAsync();
                var xmlDoc = new XmlDocument();
                // LoadXml throws on a body that is not well-formed XML, and that exception is not
                // caught here.
                xmlDoc.LoadXml(xmlString);
                // A root named EMPTY, compared case-insensitively, means the server sent no icons.
                // The stored XML replaces it if there is any; otherwise the EMPTY document itself
                // is returned.
                if (xmlDoc.DocumentElement != null && string.Compare(xmlDoc.DocumentElement.Name, "EMPTY", true) == 0)
                {
                    // use local storage SVG if available
                    if(svgIconsResponse != null && string.IsNullOrWhiteSpace(svgIconsResponse.XmlData) == false)
                    {
                        xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(svgIconsResponse.XmlData);
                    }
                }
                else
                {
                    // Any other response is cached: the raw XML and a hash of its SVGFILE names
                    // overwrite the SVGIcons entry, and the next call sends that hash.
                    if (xmlDoc.DocumentElement != null && localStorage != null)
                    {
                        // calculate hash
                        string hash = CalculateHashFromFileNames(GetSvgFileNames(xmlDoc));
                        svgIconsResponse = new SvgIconsResponse()
                        {
                            XmlData = xmlString,
                            Hash = hash
                        };
                        await localStorage.SetItemAsync("SVGIcons", svgIconsResponse);
                    }
                }
                return xmlDoc;
            }
            else
            {
                // A non-success status becomes a generic exception carrying the status code and
                // reason phrase.
                throw new System.Exception($"Error calling API: {response.StatusCode} - {response.ReasonPhrase}");
            }
        }
        /// <summary>
        /// Trims and upper-cases each name and appends a comma after it, in document order, then
        /// hashes the text with the helper's SHA-256 function. Example: names " a.svg" and "B.svg"
        /// give "A.SVG,B.SVG," before hashing. The same names in another order give a different
        /// hash.
        /// </summary>
        private static string CalculateHashFromFileNames(List<string> fileNames)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fileNames.Count; i++)
            {
                sb.Append(fileNames[i].Trim().ToUpper() + ",");
            }
            return Common.Helpers.HelpFunctions.CalculateSha256Hash(sb.ToString());
        }

        private static List<string> GetSvgFileNames(XmlDocument xmlDoc)
        {
            List<string> fileNames = new List<string>();
            // The XPath matches SVGFILE elements that carry a name attribute at any depth; element
            // names are case-sensitive, so svgfile would not match.
            XmlNodeList? lst = xmlDoc.SelectNodes("//SVGFILE[@name]");
            if (lst != null)
            {
                foreach (var item in lst)
                {
                    XmlAttribute? namestr = ((XmlNode)item).Attributes?["name"];
                    if (namestr != null)
                    {
                        fileNames.Add(namestr.Value);
                    }
                }
            }
            return fileNames;
        }
       

        /// <summary>
        /// Walks the tree depth first, visiting an entry's children before its own icon, and
        /// appends every .svg name found to req. Duplicates are not removed, so an icon used twice
        /// is listed twice. Hidden entries are included, unlike in the builders.
        /// </summary>
        public static void GetSvgIconsRequestForMenus(IAccountManagement stateProvider, List<MenuObject> items, int  menuSize, ref SvgIconNamesRequest req)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Children.Count > 0)
                {
                    GetSvgIconsRequestForMenus(stateProvider, items[i].Children, menuSize,  ref req);
                }
                GetSvgIconsRequestForMenus(stateProvider, items[i].Icon, menuSize,  ref req);
            }
        }

        /// <summary>
        /// MenuLoader.GetSvgIconName extracts the name. Only names ending in .svg, in any letter
        /// case, are added, and the list is created on first use.
        /// </summary>
        public static void GetSvgIconsRequestForMenus(IAccountManagement stateProvider, string iconString, int menuSize,  ref SvgIconNamesRequest req)
        {
            string iconName = MenuLoader.GetSvgIconName(iconString);
            if (string.IsNullOrEmpty(iconName) == false)
            {
                if (iconName.ToUpper().EndsWith(".SVG"))
                {
                    if (req.SvgIconNames == null)
                    {
                        req.SvgIconNames = new List<string>();
                    }
                    req.SvgIconNames.Add(iconName);
                }
            }            
        }
        /// <summary>
        /// Loads icons one entry at a time, always at size 24 even for nested entries, and loads a
        /// parent's icon before its children's. SvgIcon is set only when an icon was found, so a
        /// value from an earlier run is kept otherwise.
        /// </summary>
        public static async Task GetSvgIconForMenusAsync(IAccountManagement stateProvider, List<MenuObject> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                SeltavanSvgIcon? svgIcon = await GetSvgIconForMenuAsync(stateProvider, items[i].Icon, 24);
                if (svgIcon != null)
                {
                    items[i].SvgIcon = svgIcon;
                }
                if (items[i].Children.Count > 0)
                {
                    await GetSvgIconForMenusAsync(stateProvider,  items[i].Children);
                }
            }
        }

        /// <summary>
        /// Returns null for an empty name, for a name not ending in .svg, or for an icon whose
        /// loaded Content is empty. Example: menuSize 16 gives the CSS class sm-menuicons-16.
        /// </summary>
        public static async Task<SeltavanSvgIcon?> GetSvgIconForMenuAsync(IAccountManagement stateProvider, string iconString, int menuSize)
        {
            SeltavanSvgIcon? svgIcon = null;
            string iconName = MenuLoader.GetSvgIconName(iconString);
            if (string.IsNullOrEmpty(iconName) == false)
            {
                if (iconName.ToUpper().EndsWith(".SVG"))
                {
                    svgIcon = new SeltavanSvgIcon("sm-menuicons-" +  menuSize.ToString());
                    await svgIcon.InitSvg(stateProvider, iconName);
                    if(string.IsNullOrEmpty(svgIcon.Content))
                    {
                        svgIcon = null;
                    }
                }
            }
            return svgIcon;
        }


        /// <summary>
        /// Same result as BuildMainMenu, but a loaded SVG icon replaces the CSS icon string when it
        /// has content. Icon therefore holds either a string or a SeltavanSvgIcon.
        /// </summary>
        public static Task<List<MenuItem>> BuildMainMenuAsync(IImageCacheService imgCache, IAccountManagement stateProvider, List<MenuObject> mnuList)
        {
            // A null parent means only top-level items are returned, as with BuildMainMenu.
            return BuildMainMenuAsync(imgCache, stateProvider, null, mnuList);
        }

        /// <summary>
        /// Follows the same filtering, command-name writes, separator rule and selection entry as
        /// BuildMainMenu, including its changes to mnuList; only the icon step differs.
        /// </summary>
        static async Task<List<MenuItem>> BuildMainMenuAsync(IImageCacheService imgCache, IAccountManagement stateProvider, MenuItem? parent, List<MenuObject> mnuList)
        {
            List<MenuItem> erg = new List<MenuItem>();
            if (mnuList == null)
            {
                return erg;
            }
            for (int i = 0; i < mnuList.Count; i++)
            {
                if (mnuList[i].Visible && mnuList[i].WebRelevant == false)
                {
                    MenuItem item = new MenuItem();
                    item.Text = mnuList[i].Text;

                    item.MenuObject = mnuList[i];

                    if (!string.IsNullOrEmpty(mnuList[i].View))
                    {
                        mnuList[i].CommandName = "execview:" + mnuList[i].View;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(mnuList[i].Script))
                        {
                            mnuList[i].CommandName = "execscript:" + mnuList[i].Script;
                        }
                    }

                    if (parent != null)
                    {
                        item.Icon = "ctx-icon " + MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 16);
                        // Unlike GetSvgIconForMenuAsync, any non-empty name is tried, with no
                        // check for a .svg ending. The CSS string set above stays in place when
                        // the load gives no content, and ImageUrl and CssClass are computed either
                        // way.
                        string iconName = MenuLoader.GetSvgIconName(mnuList[i].Icon);
                        if (string.IsNullOrEmpty(iconName) == false)
                        {
                            SeltavanSvgIcon svgIcon = new SeltavanSvgIcon("sm-menuicons-16");
                            await svgIcon.InitSvg(stateProvider, iconName);
                            if (string.IsNullOrEmpty(svgIcon.Content) == false)
                            {
                                item.Icon = svgIcon;
                            }
                        }
                        item.ImageUrl = MenuLoader.GetImageUrlAsCss(imgCache, stateProvider, 16,
                        mnuList[i].Icon);
                        item.CssClass = MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 16);
                        if (parent.Items == null)
                        {
                            parent.Items = new List<MenuItem>();
                        }
                        List<MenuItem> newList = parent.Items.ToList();
                        newList.Add(item);
                        parent.Items = newList;
                    }
                    else
                    {
                        item.Icon = "ctx-icon24 " + MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 24);
                        // Same SVG attempt for top-level items, using the 24-pixel class.
                        string iconName = MenuLoader.GetSvgIconName(mnuList[i].Icon);
                        if (string.IsNullOrEmpty(iconName) == false)
                        {
                            SeltavanSvgIcon svgIcon = new SeltavanSvgIcon("sm-menuicons-24");
                            await svgIcon.InitSvg(stateProvider, iconName);
                            if (string.IsNullOrEmpty(svgIcon.Content) == false)
                            {
                                item.Icon = svgIcon;
                            }
                        }
                        item.ImageUrl = MenuLoader.GetImageUrlAsCss(imgCache, stateProvider, 24,
                        mnuList[i].Icon);
                        item.CssClass = MenuLoader.GetImageCssForMenuItem(mnuList[i], "ctx-menu-", 24);
                        erg.Add(item);
                    }
                    if (parent != null && mnuList[i].SplitterFollowing)
                    {
                        if (i < mnuList.Count - 1)
                        {
                            MenuItem separator = new MenuItem();
                            separator.Separator = true;
                            if (parent.Items == null)
                            {
                                parent.Items = new List<MenuItem>();
                            }
                            List<MenuItem> newList = parent.Items.ToList();
                            newList.Add(separator);
                            parent.Items = newList;
                        }
                    }
                    if (mnuList[i].Children.Count > 0)
                    {
                        // Awaited so the whole subtree is filled in before the next sibling is
                        // processed; all SVG loads therefore run one after another.
                        await BuildMainMenuAsync(imgCache, stateProvider, item, mnuList[i].Children);
                    }
                }
            }
            // The selection entry gets the CSS icon only; no SVG load is attempted for it.
            if (parent == null)
            {
                User usr = stateProvider.GetUser();
                if (usr != null)
                {
                    if (usr.MandantLogin == true)
                    {
                        MenuObject mnuobj = new MenuObject();
                        mnuobj.CommandName = "std.MandantSelection";
                        mnuobj.Icon = "User_Settings_1.ico";
                        mnuobj.Text = "Mandantauswahl";
                        mnuobj.Id = Guid.NewGuid().ToString();
                        mnuobj.ObjectID = 2147483637;
                        mnuobj.Visible = true;
                        mnuList.Add(mnuobj);

                        MenuItem item = new MenuItem();
                        item.Text = mnuobj.Text;
                        item.Icon = "ctx-icon24 " + MenuLoader.GetImageCssForMenuItem(mnuobj, "ctx-menu-", 24);
                        item.ImageUrl = MenuLoader.GetImageUrlAsCss(imgCache, stateProvider, 24,
                        mnuobj.Icon);
                        item.CssClass = MenuLoader.GetImageCssForMenuItem(mnuobj, "ctx-menu-", 24);
                        item.MenuObject = mnuobj;
                        erg.Add(item);
                    }
                }
            }
            return erg;
        }
    }
}
