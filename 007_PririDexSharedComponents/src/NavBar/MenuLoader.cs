/*
 * Builds icon URLs, CSS rules and menu lists for navigation components from the account state's
 * HTTP client, token and local storage. Icon URLs point at the server's Datamodel endpoints and
 * are swapped for the image cache's virtual-host URL when a local copy of that exact server URL
 * exists. CacheImagesForMenus fills that cache by walking a menu tree, and GetImageCssForMenus
 * walks the same tree to emit one CSS class per visible icon. The menu loaders check
 * authentication and token first, then fetch through FetchData under a fixed cache name or read
 * the drawer MenuManager from local storage.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Objects.Menu;
using PririDex.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Web;

namespace PririDex.SharedComponents.NavBar
{

        /// <summary>
        /// Stateless helper class; apart from the UseSvgIcons switch, every member is static and
        /// works only from its arguments.
        /// </summary>
        public class MenuLoader
        {

        #region Properties and Classes

        /// <summary>
        /// Process-wide static switch shared by all callers; while it stays false, GetSvgIconName
        /// returns an empty string for every input.
        /// </summary>
        public static bool UseSvgIcons = false;

        #endregion
        #region Static Methods

        /// <summary>
        /// Maps a row's state code to a status icon file name. Owner comparison matters only for
        /// states 0 and 2, and revisionStg matters only for states 1 and 3. For example, rowState 1
        /// with revisionStg 1 gives "ST Checked In Last.ico", and rowState 2 with rowUser 5 and
        /// currentUser 7 gives "ST Checked Out Other.ico". Any other state code returns an empty
        /// string.
        /// </summary>
        public static string GetStateImageNames(int rowState, int revisionStg, int rowUser, int currentUser)
        {
            string iconName = string.Empty;
            if (rowState == 0)  // unchanged row - not in db
            {
                if (rowUser == currentUser)
                {
                    iconName = string.Format("ST New.ico");
                }
                else
                {
                    iconName = string.Format("ST New Other.ico");
                }
            }
            else if (rowState == 2)
            {
                if (rowUser == currentUser)
                {
                    iconName = string.Format("ST Checked Out.ico");
                }
                else
                {
                    iconName = string.Format("ST Checked Out Other.ico");
                }
            }
            else if (rowState == 1)
            {
                if (revisionStg == 1)
                {
                    iconName = string.Format("ST Checked In Last.ico");
                }
                else
                {
                    iconName = string.Format("ST Checked In.ico");
                }
            }
            else if (rowState == 3)
            {
                if (revisionStg == 1)
                {
                    iconName = string.Format("ST Released Last.ico");
                }
                else
                {
                    iconName = string.Format("ST Released.ico");
                }
            }
            else if (rowState == 4)
            {
                iconName = string.Format("ST Obsolete.ico");
            }


            return iconName;
        }


        /// <summary>
        /// Uses a default size of 24 px for both the background image and its size.
        /// </summary>
        public static string GetImageCss(string imageUrl, string imageClass)
        {
            return GetImageCss(imageUrl, imageClass, 24);
        }
        /// <summary>
        /// Emits one single-line CSS rule for the class; imageUrl is inserted verbatim, so it must
        /// already be a CSS value such as url('...').
        /// </summary>
        public static string GetImageCss(string imageUrl, string imageClass, int size)
        {
            string imageCss = "";
            imageCss = imageCss + "." + imageClass + " {";
            imageCss = imageCss + "\t/* define a background image or a font icon glyph here */";
            imageCss = imageCss + "\tbackground-image: " + imageUrl + ";";
            imageCss = imageCss + "\tbackground-size: " + size.ToString() + "px;";
            imageCss = imageCss + "\tflex-shrink: 0;";
            imageCss = imageCss + "}";
            return imageCss;
        }
        /// <summary>
        /// Same rule as GetImageCss, but each declaration ends with Environment.NewLine, so several
        /// rules can be joined into a readable stylesheet.
        /// </summary>
        public static string GetImageContextCss(string imageUrl, string imageClass, int size)
        {
            string imageCss = "";
            imageCss = imageCss + "." + imageClass + " {" + Environment.NewLine;
            imageCss = imageCss + "\t /* define a background image or a font icon glyph here */" + Environment.NewLine;
            imageCss = imageCss + "\t background-image: " + imageUrl + ";" + Environment.NewLine;
            imageCss = imageCss + "\t background-size: " + size.ToString() + "px;" + Environment.NewLine;
            imageCss = imageCss + "\t flex-shrink: 0;" + Environment.NewLine;
            imageCss = imageCss + "} " + Environment.NewLine;
            return imageCss;
        }
        public static async Task CacheImages(IImageCacheService imgCache)
        {
            await Task.CompletedTask;
        }
        /// <summary>
        /// Wraps the resolved URL as url('...') so it can be passed to GetImageContextCss as the
        /// background-image value. A blank URL yields an empty string rather than url('').
        /// </summary>
        public static string GetImageUrlAsCss(IImageCacheService imgCache, IAccountManagement appState, int iconSize, string iconName)
        {
            string iconUrl = GetImageUrl(imgCache, appState, iconSize, iconName);
            if (string.IsNullOrWhiteSpace(iconUrl))
            {
                return string.Empty;
            }

            return "url('" + iconUrl + "')";
        }

        /// <summary>
        /// Returns an empty string unless the user is authenticated, has a token and supplies a
        /// lookup value. byLookupKey only chooses the query parameter name, lookupKey or
        /// lookupValue, and the value is percent-escaped. If the client has no BaseAddress,
        /// interpolation yields a relative Datamodel path.
        /// </summary>
        public static string GetLookupImageUrl(IImageCacheService? imgCache,
                                               IAccountManagement appState,
                                               int iconSize,
                                               int lookupClassId,
                                               bool byLookupKey,
                                               string lookupValue)
        {
            if (!appState.IsAuthenticated())
            {
                return string.Empty;
            }
            if (string.IsNullOrWhiteSpace(appState.GetTokenId()))
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(lookupValue))
            {
                return string.Empty;
            }
            HttpClient httpClient = appState.GetHttpClient();
            string iconUrl;
            if (byLookupKey)
            {
                iconUrl = $"{httpClient.BaseAddress}Datamodel/GetLookupIcon/{iconSize}/{lookupClassId}/?lookupKey={Uri.EscapeDataString(lookupValue)}";
            }
            else
            {
                iconUrl = $"{httpClient.BaseAddress}Datamodel/GetLookupIcon/{iconSize}/{lookupClassId}/?lookupValue={Uri.EscapeDataString(lookupValue)}";
            }

            // The cache is keyed by the full server URL, so a cached copy is found only if it was
            // stored under this exact string.
            if (imgCache is not null && imgCache.HasLocalFile(iconUrl))
            {
                iconUrl = imgCache.GetVirtualHostUrl(imgCache.FileNameFor(iconUrl));
            }
            return iconUrl;
        }
        /// <summary>
        /// Keeps only the part before the first comma, then percent-escapes it unless told not to.
        /// For example, "my icon.ico,my icon.svg" becomes "my%20icon.ico". Null or empty input is
        /// returned unchanged.
        /// </summary>
        public static string CheckIconName(string iconName, bool escapeName = true)
        {
            if (string.IsNullOrEmpty(iconName)) return iconName;

            if (iconName.IndexOf(",", StringComparison.Ordinal) > -1)
            {
                iconName = iconName.Substring(0, iconName.IndexOf(",", StringComparison.Ordinal));
            }
            if (escapeName)
            {
                return Uri.EscapeDataString(iconName);
            }
            return iconName;
        }
        /// <summary>
        /// Reads the part after the first comma as the SVG variant of a combined icon name, trimmed
        /// and not escaped. For example, "folder.ico, folder.svg" gives "folder.svg". Names without
        /// a comma give an empty string.
        /// </summary>
        public static string GetSvgIconName(string iconName)
        {
            string iconUrl = string.Empty;
            if (!UseSvgIcons)
            {
                return iconUrl;
            }

            if (!string.IsNullOrEmpty(iconName) && iconName.IndexOf(",", StringComparison.Ordinal) > -1)
            {
                string[] iconNames = iconName.Split(",");
                if (iconNames.Length > 1)
                {
                    if (!string.IsNullOrEmpty(iconNames[1].Trim()))
                    {
                        iconUrl = CheckIconName(iconNames[1].Trim(), false);
                    }
                }
            }
            return iconUrl;
        }

        /// <summary>
        /// Unlike the other URL builders, this one does no authentication check. A blank name falls
        /// back to a grey bullet icon, and the name is cut and escaped by CheckIconName before it
        /// goes into the sized GetIcon query.
        /// </summary>
        public static string GetImageUrl(IImageCacheService? imgCache, IAccountManagement appState, int iconSize, string iconName)
        {
            if (string.IsNullOrWhiteSpace(iconName))
            {
                iconName = "bullet_ball_glass_grey.ico";
            }
            iconName = CheckIconName(iconName);
            HttpClient httpClient = appState.GetHttpClient();
            string iconUrl = $"{httpClient.BaseAddress}Datamodel/GetIcon/{iconSize}?name={iconName}";
            if (imgCache is not null && imgCache.HasLocalFile(iconUrl))
            {
                iconUrl = imgCache.GetVirtualHostUrl(imgCache.FileNameFor(iconUrl));
            }
            return iconUrl;
        }
        /// <summary>
        /// Targets the GetImage endpoint, which takes no size. A blank name is redirected to
        /// GetImageUrl, so the fallback bullet comes from the sized GetIcon endpoint instead.
        /// </summary>
        public static string GetSpecialImageUrl(IImageCacheService? imgCache, IAccountManagement appState, int iconSize, string iconName)
        {
            if (!appState.IsAuthenticated())
            {
                return string.Empty;
            }
            if (string.IsNullOrWhiteSpace(appState.GetTokenId()))
            {
                return string.Empty;
            }
            if (string.IsNullOrWhiteSpace(iconName))
            {
                iconName = "bullet_ball_glass_grey.ico";
                return GetImageUrl(imgCache, appState, iconSize, iconName);
            }
            iconName = CheckIconName(iconName);
            HttpClient httpClient = appState.GetHttpClient();
            string iconUrl = $"{httpClient.BaseAddress}Datamodel/GetImage?name={iconName}";

            if (imgCache is not null && imgCache.HasLocalFile(iconUrl))
            {
                iconUrl = imgCache.GetVirtualHostUrl(imgCache.FileNameFor(iconUrl));
            }

            return iconUrl;
        }

        //wird für den CSS Faden benötigt
        public static string GetImageCssForMenuItem(MenuObject mnu, string imageClass, int iconSize = 16)
        {
            // Class name pattern is prefix, size, dash, object id; for example "mnuImg", 16 and
            // ObjectID 42 give "mnuImg16-42". GetImageCssForMenus produces the same names, so
            // components must call this with the same prefix and size.
            return imageClass + iconSize.ToString() + "-" + mnu.ObjectID.ToString();

        }
        /// <summary>
        /// Caches every visible menu icon at one level before descending into children. The list
        /// and each Children collection must be non-null; an empty list returns at once.
        /// </summary>
        public static async Task CacheImagesForMenus(IImageCacheService? imgCache, IAccountManagement appState, List<MenuObject> lst, int iconSize = 16)
        {
            if (lst.Count == 0) return;
            foreach (MenuObject mnu in lst)
            {
                if (!string.IsNullOrEmpty(mnu.Icon) && mnu.Visible)
                {
                    {
                        // The cache is deliberately not passed here, so the URL is always the
                        // server URL, the same key GetImageUrl later checks with HasLocalFile.
                        string iconUrl = GetImageUrl(null, appState, iconSize, mnu.Icon);
                        // Without a cache there is nothing to store, so the entry is skipped.
                        if (imgCache is not null)
                        {
                            await imgCache.EnsureCachedAsync(iconUrl, TimeSpan.FromDays(7));
                        }
                    }
                }
            }
            // Children are visited even when their parent is hidden or has no icon; visibility is
            // checked per entry.
            foreach (MenuObject mnu in lst)
            {
                if (mnu.Children.Count > 0)
                {
                    await CacheImagesForMenus(imgCache, appState, mnu.Children, iconSize);
                }
            }
        }
        /// <summary>
        /// Emits a rule for each visible menu entry with an icon at this level, then appends the
        /// rules of every child level. rootOnly limits output to the first level.
        /// </summary>
        public static string GetImageCssForMenus(IImageCacheService? imgCache, IAccountManagement appState, List<MenuObject> lst, string imageClass, int iconSize = 16, bool rootOnly = false)
        {
            string imageCss = string.Empty;
            if (lst.Count <= 0) return imageCss;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lst.Count; i++)
            {
                if (!string.IsNullOrEmpty(lst[i].Icon) && lst[i].Visible)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(GetImageContextCss(GetImageUrlAsCss(imgCache, appState, iconSize, lst[i].Icon), GetImageCssForMenuItem(lst[i], imageClass, iconSize), iconSize));
                    sb.Append(Environment.NewLine);
                }
            }
            if (!rootOnly)
            {
                for (int i = 0; i < lst.Count; i++)
                {
                    if (lst[i].Children.Count > 0)
                    {
                        sb.Append(Environment.NewLine);
                        // Child levels pass the caller's iconSize and no rootOnly, so nested entries
                        // use the same size in class names and styles as the root.
                        sb.Append(GetImageCssForMenus(imgCache, appState, lst[i].Children, imageClass, iconSize));
                        sb.Append(Environment.NewLine);
                    }
                }
            }
            return sb.ToString();
        }



        /// <summary>
        /// Returns null without a login or token; otherwise loads the list through FetchData under
        /// the cache name "MMainMenuItems". onlyLocalData is passed through to FetchData.
        /// </summary>
        public static async Task<List<MenuObject>?> GetMainMenu(IAccountManagement appState, bool onlyLocalData = false)
        {
            if (!appState.IsAuthenticated())
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(appState.GetTokenId()))
            {
                return null;
            }

            string tokenKey = appState.GetTokenId();
            if (string.IsNullOrEmpty(tokenKey))
            {
                tokenKey = "APIKEY";
            }
            // The string is not interpolated, so the text {Version} is sent to FetchData
            // literally. Only the token is URL-encoded.
            string fetchString = "Datamodel/GetMainMenu?version={Version}&token=" + HttpUtility.UrlEncode(tokenKey);
            List<MenuObject>? data = await new FetchData<List<MenuObject>>("MMainMenuItems").FetchDataObjectGet(fetchString, appState.GetLocalStorage(), appState.GetHttpClient(), onlyLocalData);
            return data;
        }
        /// <summary>
        /// Same flow as GetMainMenu, but hits the GetContextMenus endpoint and uses the cache name
        /// "ContextMenuItems".
        /// </summary>
        public static async Task<List<MenuObject>?> GetContextMenu(IAccountManagement appState, bool onlyLocalData = false)
        {
            if (!appState.IsAuthenticated())
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(appState.GetTokenId()))
            {
                return null;
            }
            HttpClient httpClient = appState.GetHttpClient();
            string tokenKey = appState.GetTokenId();
            if (string.IsNullOrEmpty(tokenKey))
            {
                tokenKey = "APIKEY";
            }
            string fetchString = "Datamodel/GetContextMenus?version={Version}&token=" + HttpUtility.UrlEncode(tokenKey);
            List<MenuObject>? data = await new FetchData<List<MenuObject>>("ContextMenuItems").FetchDataObjectGet(fetchString, appState.GetLocalStorage(), appState.GetHttpClient(), onlyLocalData);
            return data;
        }
        /// <summary>
        /// A non-blank profile name is added to both the query and the cache name, so each profile
        /// gets its own stored copy, for example "CenterMenuItems_Admin".
        /// </summary>
        public static async Task<List<MenuObject>?> GetCenterMenu(IAccountManagement appState, string? profileName = null, bool onlyLocalData = false)
        {
            if (!appState.IsAuthenticated())
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(appState.GetTokenId()))
            {
                return null;
            }
            HttpClient httpClient = appState.GetHttpClient();

            string tokenKey = appState.GetTokenId();
            if (string.IsNullOrEmpty(tokenKey))
            {
                tokenKey = "APIKEY";
            }
            string fetchString = "Datamodel/GetCenterMenu?version={Version}&token=" + HttpUtility.UrlEncode(tokenKey);
            string cacheName = "CenterMenuItems";
            if (!string.IsNullOrWhiteSpace(profileName))
            {
                fetchString += "&profileName=" + HttpUtility.UrlEncode(profileName);
                cacheName += "_" + profileName;
            }
            List<MenuObject>? data = await new FetchData<List<MenuObject>>(cacheName).FetchDataObjectGet(fetchString, appState.GetLocalStorage(), appState.GetHttpClient(), onlyLocalData);
            return data;
        }
        /// <summary>
        /// Always requests the MobileProfil profile and returns MainMenuItem cards rather than
        /// MenuObject trees.
        /// </summary>
        public static async Task<List<MainMenuItem>?> GetMainMenuCards(IAccountManagement appState, bool onlyLocalData = false)
        {
            if (!appState.IsAuthenticated())
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(appState.GetTokenId()))
            {
                return null;
            }
            HttpClient httpClient = appState.GetHttpClient();
            string cacheName = "MainMenuCard";
            string fetchString = "Datamodel/GetMenu?version={Version}&profileName=MobileProfil&token=" + HttpUtility.UrlEncode(appState.GetTokenId());
            List<MainMenuItem>? data = await new FetchData<List<MainMenuItem>>(cacheName).FetchDataObjectGet(fetchString, appState.GetLocalStorage(), httpClient, onlyLocalData);
            return data;
        }



        /// <summary>
        /// Returns null without a login or token. Otherwise it starts from the MenuManager saved in
        /// local storage and sends the saved key as the version to the server.
        /// </summary>
        public static async Task<MenuManager?> GetDrawerItems(IAccountManagement appState)
        {
            if (!appState.IsAuthenticated())
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(appState.GetTokenId()))
            {
                return null;
            }
            HttpClient httpClient = appState.GetHttpClient();
            string drawerItemsKey = await appState.GetLocalStorage().GetItemAsync<string>("rootDrawerItemsKey");
            if (string.IsNullOrWhiteSpace(drawerItemsKey))
            {
                // A fresh GUID will not match the key the server returns, so the first successful
                // response is always written to storage.
                drawerItemsKey = Guid.NewGuid().ToString(); // wenn nicht vorhanden - einfach irgendwas verwenden 
            }
            string tokenKey = appState.GetTokenId();
            if (string.IsNullOrEmpty(tokenKey))
            {
                tokenKey = "APIKEY";
            }
            MenuManager? data = await appState.GetLocalStorage().GetItemAsync<MenuManager>("rootDrawerItems");
            string fetchString = httpClient.BaseAddress?.ToString() + "Datamodel/MenuManager?version=" + HttpUtility.UrlEncode(drawerItemsKey) + "&token=" + HttpUtility.UrlEncode(tokenKey);
            // On a non-success status or any exception, data stays as the stored copy, which may
            // be null, so the drawer still works offline.
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(fetchString);
                if (response.IsSuccessStatusCode)
                {
                    data = await response.Content.ReadFromJsonAsync<MenuManager>();
                }
            }
            catch { }
            // Storage is rewritten only when the returned key differs from the stored key. For
            // example, stored key "A" and returned key "B" save both the new MenuManager and "B",
            // while a returned key of "A" leaves storage untouched.
            if (data != null)
            {
                if (string.IsNullOrWhiteSpace(drawerItemsKey) || data.Key != drawerItemsKey)
                {
                    await appState.GetLocalStorage().SetItemAsync<MenuManager>("rootDrawerItems", data);
                    await appState.GetLocalStorage().SetItemAsync<string>("rootDrawerItemsKey", data.Key);

                }
            }
            return data;
        }



        #endregion
    }

}
