/*
 * Loads the layout's menus, sorts them into the shared state and builds the navigation drawer. The
 * menu response is fetched by URL with the session token, and the profile and mobile lists it
 * contains are saved to local storage. When a list is missing, the saved copy is read back
 * instead, so menus still appear without a connection. Desktop and mobile read different lists,
 * selected by `_isMobile`, and both feed one main menu, the drawer items and the context menu.
 * Afterwards it refreshes icon and image caches, rebuilds hotkeys, sets wait-window delays and
 * forces the initial online or offline state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.NavBar;
using System.Text.Json;
using System.Web;

namespace PririDex.ClientApp.Layout
{
	public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
	{
		/// <summary>
		/// Rebuilds all menu state from the server or local storage; `stateChange` controls whether
		/// a re-render is requested at the end.
		/// </summary>
		internal async Task LoadMenus(bool stateChange)
		{
			// Pairs with the `EndAction` call that uses the same text near the end of the method.
			Logger.LogDebug("*Menü laden");
			StateProvider.GetClassManager();
			// Set first, before any of the menu icon or image calls below.
			MenuLoader.UseSvgIcons = StateProvider.UseSvgIcons();
			// The doubled braces produce a literal `{Version}` in the URL, while the token is
			// URL-encoded.
			string url = $"Datamodel/GetAllMenus?version={{Version}}&token={HttpUtility.UrlEncode(StateProvider.GetTokenId())}";
			var fetchData = new FetchData<GetAllMenusResponse>("SeltavanAllMenu", new GetAllMenusResponseConverter());
			// Reads whatever is stored under the same key passed to the `FetchData` constructor,
			// without a network request.
			FetchDataEnvelope<GetAllMenusResponse?> response = await fetchData.FetchDataObjectWithOutGet(StateProvider.GetLocalStorage());
			if (response is not null && response.Data is not null)
			{
				// In case we get MenuInfo-JSON
				if (response.Data.CustomerProfile == null ||
					response.Data.MobileMainMenu == null ||
					response.Data.MobileProfile == null ||
					string.IsNullOrEmpty(response.Data.User))
				{
					// A stored entry is kept only if it has all three lists and a non-empty user.
					// Otherwise it is deleted before the network fetch below.
					await StateProvider.GetLocalStorage().RemoveItem("SeltavanAllMenu");
				}
			}
			// Can return null. Each section below then falls back to its own local storage key.
			GetAllMenusResponse? vSeltaVanAllMenus = await fetchData.FetchDataObjectGet(url, StateProvider.GetLocalStorage(), StateProvider.GetHttpClient());
			// Used only for the offline views request.
			JsonSerializerOptions opt = StandardSerializerOptions.GetOptions();

			// -------------------------------
			// OFFLINE MODE – Views verteilen
			// -------------------------------
			var req = new GetOfflineViewsRequest { Token = StateProvider.GetTokenId() };
			// The offline view list is requested only while offline mode is marked available.
			if (OfflineModeHelper.OfflineModeAvailable)
			{
				var offlineClient = new PostData<GetOfflineViewsResponse>(StateProvider);

				var offlineResponse = await offlineClient.PostDataObject(
					"OpenViewAdvanced/GetOfflineViews",
					StateProvider.GetHttpClient(),
					req,
					typeof(GetOfflineViewsRequest),
					opt
				);

				// There are three outcomes. Any view names trigger loading stored views, and an
				// empty list switches offline mode off. A null list also loads stored views, and
				// this includes a null response, because `?.` yields null.
				if (offlineResponse != null && offlineResponse.OfflineViewNames?.Count > 0)
				{
					await LoadStoredViews();
				}
				else if (offlineResponse?.OfflineViewNames != null && offlineResponse.OfflineViewNames.Count == 0)
				{
					OfflineModeHelper.OfflineModeAvailable = false;
				}
				else if (offlineResponse?.OfflineViewNames == null)
				{
					await LoadStoredViews();
				}
			}

			// These three lists stay null unless a profile branch below fills them. The later code
			// checks for null to decide what to apply.
			List<MainMenuItem>? mainMenuTempHolder = null;
			List<MenuObject>? vContextMenu = null;
			List<MenuObject>? vDynamicMainMenu = null;

			if (vSeltaVanAllMenus != null && vSeltaVanAllMenus.CustomerProfile != null)
			{
				//save customer information
				await StateProvider.GetLocalStorage().SetItemAsync("AllCustomerProfile", vSeltaVanAllMenus.CustomerProfile);
				// The profile is saved whether or not the client is mobile, but only desktop sorts
				// it.
				if (_isMobile == false)
				{
					vContextMenu = new List<MenuObject>();
					// Entries are sorted by Name. The center bar, grid and tree checks are exact
					// and case-sensitive, while the main-menu check trims and upper-cases, so "
					// mainMenu " matches. If a name repeats, the last center bar or main menu
					// wins, and unknown names are ignored.
					for (int i = 0; i < vSeltaVanAllMenus.CustomerProfile.Count; i++)
					{
						if (vSeltaVanAllMenus.CustomerProfile[i].Name == "Centralmenubar")
						{
							StateProvider.CenterMenu = new List<MenuObject> { vSeltaVanAllMenus.CustomerProfile[i] };
						}
						else if (vSeltaVanAllMenus.CustomerProfile[i].Name == "Gridcontext")
						{
							vContextMenu.Add(vSeltaVanAllMenus.CustomerProfile[i]);
						}
						else if (vSeltaVanAllMenus.CustomerProfile[i].Name == "Treecontext")
						{
							vContextMenu.Add(vSeltaVanAllMenus.CustomerProfile[i]);
						}
						else if (vSeltaVanAllMenus.CustomerProfile[i].Name.Trim().ToUpper() == "MAINMENU")
						{
							vDynamicMainMenu = new List<MenuObject> { vSeltaVanAllMenus.CustomerProfile[i] };
						}
					}
				}
			}
			else
			{
				//In case there is no profil-list we load the list out of the cache
				if (_isMobile == false)
				{
					// On desktop, a fresh response object replaces the fetched one, holding only
					// the cached customer profile.
					vSeltaVanAllMenus = new GetAllMenusResponse();
					vSeltaVanAllMenus.CustomerProfile = await StateProvider.GetLocalStorage().GetItemAsync<List<MenuObject>?>("AllCustomerProfile");

					if (vSeltaVanAllMenus.CustomerProfile != null)
					{
						vContextMenu = new List<MenuObject>();
						// Applies the same sorting as the online branch, but to the cached list.
						for (int i = 0; i < vSeltaVanAllMenus.CustomerProfile.Count; i++)
						{
							if (vSeltaVanAllMenus.CustomerProfile[i].Name == "Centralmenubar")
							{
								StateProvider.CenterMenu = new List<MenuObject> { vSeltaVanAllMenus.CustomerProfile[i] };
							}
							else if (vSeltaVanAllMenus.CustomerProfile[i].Name == "Gridcontext")
							{
								vContextMenu.Add(vSeltaVanAllMenus.CustomerProfile[i]);
							}
							else if (vSeltaVanAllMenus.CustomerProfile[i].Name == "Treecontext")
							{
								vContextMenu.Add(vSeltaVanAllMenus.CustomerProfile[i]);
							}
							else if (vSeltaVanAllMenus.CustomerProfile[i].Name.Trim().ToUpper() == "MAINMENU")
							{
								vDynamicMainMenu = new List<MenuObject> { vSeltaVanAllMenus.CustomerProfile[i] };
							}
						}
					}
				}
			}

			if (vSeltaVanAllMenus != null && vSeltaVanAllMenus.MobileProfile != null)
			{
				//note: We save the mobile so that we have them in case of there logging in without wlan
				await StateProvider.GetLocalStorage().SetItemAsync("AllMobileProfile", vSeltaVanAllMenus.MobileProfile);
				if (_isMobile)
				{
					// Mobile uses only the center bar entry. The other recognised names are
					// matched and then ignored.
					for (int i = 0; i < vSeltaVanAllMenus.MobileProfile.Count; i++)
					{
						if (vSeltaVanAllMenus.MobileProfile[i].Name == "Centralmenubar")
						{
							StateProvider.CenterMenuMobile = new List<MenuObject> { vSeltaVanAllMenus.MobileProfile[i] };
						}
						else if (vSeltaVanAllMenus.MobileProfile[i].Name == "Gridcontext") { }
						else if (vSeltaVanAllMenus.MobileProfile[i].Name == "Treecontext") { }
						else if (vSeltaVanAllMenus.MobileProfile[i].Name.Trim().ToUpper() == "MAINMENU") { }
					}
				}
			}
			else
			{
				//In case there is no profil-list we load the list out of the cache
				if (_isMobile)
				{
					vSeltaVanAllMenus = new GetAllMenusResponse();
					// Falls back to the copy saved by an earlier successful load.
					vSeltaVanAllMenus.MobileProfile = await StateProvider.GetLocalStorage().GetItemAsync<List<MenuObject>?>("AllMobileProfile");

					if (vSeltaVanAllMenus.MobileProfile != null)
					{
						for (int i = 0; i < vSeltaVanAllMenus.MobileProfile.Count; i++)
						{
							if (vSeltaVanAllMenus.MobileProfile[i].Name == "Centralmenubar")
							{
								StateProvider.CenterMenuMobile = new List<MenuObject> { vSeltaVanAllMenus.MobileProfile[i] };
							}
							else if (vSeltaVanAllMenus.MobileProfile[i].Name == "Gridcontext") { }
							else if (vSeltaVanAllMenus.MobileProfile[i].Name == "Treecontext") { }
							else if (vSeltaVanAllMenus.MobileProfile[i].Name.Trim().ToUpper() == "MAINMENU") { }
						}
					}
				}
			}

			if (vSeltaVanAllMenus != null && vSeltaVanAllMenus.MobileMainMenu != null)
			{
				//note: We save the mobilemainmenu so that we have them in case of there logging in without wlan
				await StateProvider.GetLocalStorage().SetItemAsync("AllMobileMainMenu", vSeltaVanAllMenus.MobileMainMenu);
				if (_isMobile)
				{
					// Only mobile keeps the main menu items, which later feed the drawer and the
					// main menu.
					mainMenuTempHolder = vSeltaVanAllMenus.MobileMainMenu;
				}
			}
			else
			{
				//In case there is no MainMenu-list we load the list out of the cache
				if (_isMobile)
				{
					mainMenuTempHolder = await StateProvider.GetLocalStorage().GetItemAsync<List<MainMenuItem>?>("AllMobileMainMenu");
				}
			}

			// -----------------------------------------
			// EIN einziges Main-Menü laden (sauber!)
			// -----------------------------------------
			if (vDynamicMainMenu != null)
			{
				// Direkt überschreiben – GENAU EIN Mal:
				StateProvider.MainMenu = vDynamicMainMenu;
			}
			else if (mainMenuTempHolder != null)
			{
				// This branch runs only when no desktop MAINMENU entry was found. It flattens each
				// mobile item's `MenuItem` and skips nulls. If neither source exists,
				// `StateProvider.MainMenu` keeps its previous value.
				var mainMenuList = new List<MenuObject>();
				for (int i = 0; i < mainMenuTempHolder.Count; i++)
				{
					if (mainMenuTempHolder[i].MenuItem != null)
						mainMenuList.Add(mainMenuTempHolder[i].MenuItem!);
				}
				StateProvider.MainMenu = mainMenuList;
			}

			// Awaited before the drawer is built, which depends on `_cockPitProfileCard`.
			await CheckCockpit();

			// Sent with an empty name list.
			SvgIconNamesRequest SvgIconNames = new SvgIconNamesRequest
			{
				SvgIconNames = new List<string>()
			};

			// Any failure while loading the SVG icon set is swallowed, so menu loading continues
			// without it.
			try
			{
				PririDex.SharedComponents.Icons.SeltavanSvgIcon.SetSvgIconsXml(await MenuItem.GetSvgIconsAsync(StateProvider, SvgIconNames));
			}
			catch { }

			// `MainMenu` and `MenuItems` change only when the first MAINMENU object has children.
			// Otherwise they keep their earlier values.
			if (vDynamicMainMenu is not null && vDynamicMainMenu.Count > 0 && vDynamicMainMenu[0].Children.Count > 0)
			{
				MainMenu = vDynamicMainMenu[0].Children;
				MenuItems = await MenuItem.BuildMainMenuAsync(ImageCacheService, StateProvider, MainMenu);
			}


			List<DrawerItem> drawerItems = new List<DrawerItem>();

			// NEW: Cockpit item pinned to top if it exists
			if (_cockPitProfileCard != null)
			{
				// The cockpit item takes CSS suffix 1, and menu items start at `i + 2`. Suffixes
				// therefore never collide: item 0 gets "drawer-2" and item 2 gets "drawer-4", even
				// when there is no cockpit.
				var cockpitItem = new DrawerItem
				{
					Text = "Cockpit",
					Icon = "my-icon drawer-" + 1,
					ImageUrl = MenuLoader.GetImageUrlAsCss(ImageCacheService, StateProvider, 24, "gauge.ico"),
					CssClass = "drawer-" + 1
				};
				cockpitItem.ProfileCard = _cockPitProfileCard;
				drawerItems.Add(cockpitItem);
				// Each drawer item's id is mapped to the profile card it opens.
				_menuProfileCards.Add(cockpitItem.Id, _cockPitProfileCard);
			}

			// The center bars are given SVG icons in place before the drawer items are built.
			if (StateProvider.CenterMenu != null && StateProvider.CenterMenu.Count > 0)
			{
				// Replacing the icons using GetSvgIconForMenus
				await MenuItem.GetSvgIconForMenusAsync(StateProvider, StateProvider.CenterMenu);
			}

			if (StateProvider.CenterMenuMobile != null && StateProvider.CenterMenuMobile.Count > 0)
			{
				await MenuItem.GetSvgIconForMenusAsync(StateProvider, StateProvider.CenterMenuMobile);
			}

			// NEU: Erst Top-Level-Items mit echten SVG-Icons
			if (mainMenuTempHolder is not null && mainMenuTempHolder.Count > 0)
			{
				for (int i = 0; i < mainMenuTempHolder.Count; i++)
				{
					if (mainMenuTempHolder[i].MenuItem == null)
						continue;
					// Echtes SVG-Icon für Top-Level-Item
					SeltavanSvgIcon? svgIcon = await MenuItem.GetSvgIconForMenuAsync(StateProvider, mainMenuTempHolder[i].MenuItem!.Icon, 24);

					// The cast to `object` lets `??` pick either the SVG icon or the font-icon CSS
					// string when no SVG was found.
					DrawerItem dItem = new DrawerItem
					{
						Text = mainMenuTempHolder[i].MenuItem.Text,
						Icon = (object?)svgIcon ?? "my-icon drawer-" + (i + 2), //FontIcon
						ImageUrl = MenuLoader.GetImageUrlAsCss(ImageCacheService, StateProvider, 24, mainMenuTempHolder[i].MenuItem.Icon),
						CssClass = "drawer-" + (i + 2)
					};
					// The item's submenu serves as the card shown when this drawer entry is
					// chosen.
					dItem.ProfileCard = mainMenuTempHolder[i].SubMenu;
					drawerItems.Add(dItem);
					_menuProfileCards.Add(dItem.Id, mainMenuTempHolder[i].SubMenu);
				}
			}

			// Assigned even when empty, which clears any earlier drawer items.
			Data = drawerItems;
			//in case we change strid we already have a context-menu, we don't want to add more than once
			if (ContextMenu.Count == 0 && vContextMenu != null)
			{
				foreach (MenuObject contextItem in vContextMenu)
				{
					ContextMenu.Add(contextItem);
				}
				// The state provider receives this same `ContextMenu` list.
				StateProvider.SetContextMenu(ContextMenu);
			}


			// The main menu images are cached at 24 and 16 pixels, and the context menu images
			// only at 16.
			await MenuLoader.CacheImagesForMenus(ImageCacheService, StateProvider, MainMenu, 24);
			await MenuLoader.CacheImagesForMenus(ImageCacheService, StateProvider, MainMenu, 16);
			await MenuLoader.CacheImagesForMenus(ImageCacheService, StateProvider, ContextMenu, 16);

			// AI-Anpassung: Config-Callbacks nach Menü-Laden
			object[] parameters = new object[] { StateProvider, ImageCacheService };
			// Callbacks receive the state provider first and the image cache service second.
			await ConfigurationHelper.InvokeMenuLoaded(StateProvider, parameters);

			// make sure the hotkey registry knows about the latest menu structure after the load
			(ServiceProvider.GetService(typeof(PririDex.Common.Hotkeys.HotkeyRegistry)) as PririDex.Common.Hotkeys.HotkeyRegistry)
				?.Rebuild(MainMenu, ContextMenu);

			Logger.EndAction("*Menü laden");

			// `InvokeAsync` runs `StateHasChanged` on the component's renderer context after the
			// awaits above.
			if (stateChange == true)
				await InvokeAsync(StateHasChanged);

			// Apply configured delays to the WaitWindow (if available)
			if (_waitWindow is not null)
			{
				// Parsing works the same for both values. A positive number means that many
				// milliseconds, and zero or a negative number means one day. A non-number gives
				// null, and this includes the "(Leer)" default. For example, "1500" becomes 1.5
				// seconds, "0" becomes one day and "(Leer)" becomes null.
				try
				{
					// D1 is delay until first show (after which show immediately),
					// D2 is the minimum visible duration once shown.
					var d1Value = PririDex.SharedComponents.Grid.SmGridHelper.GetParameterValue(StateProvider, "WEB", "WaitDialogTimeoutD1", "(Leer)");
					var d2Value = PririDex.SharedComponents.Grid.SmGridHelper.GetParameterValue(StateProvider, "WEB", "WaitDialogTimeoutD2", "(Leer)");
					TimeSpan? d1 = int.TryParse(d1Value, out var d1ms) ? (d1ms > 0 ? TimeSpan.FromMilliseconds(d1ms) : TimeSpan.FromDays(1)) : (TimeSpan?)null;
					TimeSpan? d2 = int.TryParse(d2Value, out var d2ms) ? (d2ms > 0 ? TimeSpan.FromMilliseconds(d2ms) : TimeSpan.FromDays(1)) : (TimeSpan?)null;
					_waitWindow.ConfigureDelays(d1, d2);
				}
				catch
				{
					// ignore configuration parsing errors
				}
			}

			// Force initial online/offline state once the menus are fully loaded.
			if (OfflineModeHelper.OfflineModeAvailable)
			{
				// When StateProvider reports offline we switch to the offline state, otherwise to the online state.
				if (StateProvider.IsOnline == false)
				{
					// Reuses the network change handler with a null sender, so the initial state
					// follows the same path as a live change.
					await NetworkInfoOnOnlineStateChanged(null, new NetworkInfoState { IsOnline = false });
				}
				else
				{
					await NetworkInfoOnOnlineStateChanged(null, new NetworkInfoState { IsOnline = true });
				}
			}
		}
	}
}
