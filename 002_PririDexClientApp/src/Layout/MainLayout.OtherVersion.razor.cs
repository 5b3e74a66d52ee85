/*
 * Builds the layout's navigation state when the layout starts and handles its menu, profile-card
 * and drawer events. On start it fetches the menu XML and parses it into menu items. It converts
 * them to menu objects and compares them field by field with those cached on StateProvider,
 * rebuilding the drawer items only when they differ. It then reads device settings and fills sub
 * items from view strings returned by the view-control service. StateProvider and ApplicationState
 * hold the state these methods share, so StateProvider must be resolved before anything else runs.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.ClientApp.Pages;
using PririDex.Common.Requests;
using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents;
using PririDex.SharedComponents.Barcode;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.Controls.Feedback;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using PririDex.SharedComponents.Controls.TOTP;
using PririDex.ClientApp.Components.LlmSetup;
using PririDex.Common.Identity;
using PririDex.Common.Objects.Menu;
using MenuItem = PririDex.SharedComponents.Menu.MenuItem;
using PririDex.Common.Enum;

namespace PririDex.ClientApp.Layout;

public partial class MainLayout
{
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
    /// <summary>
    /// Card returned by the last profile-card fetch in ExpandedChangedHandler; when it is set, a
    /// synced card's values are copied into it.
    /// </summary>
    private ProfileCard _profileCard;

    protected override async Task OnInitializedAsync()
    {
        // Resolved first because every later step in this method reads or writes StateProvider.
        StateProvider = ApplicationLifetimeService.GetService<IAccountManagement>();

        // Yields once before the menu fetch begins.
        await Task.Delay(1);

        OptionsWindow = new OptionsWindowHandler(DisplaySettingsService);


        FetchDataEnvelope<GetAllMenusResponse> allmenuResponseEnvelope = await FetchData.GetAllMenuAsync();
        // A failed envelope or a null value gives null here, which skips parsing and leaves the
        // menu list empty.
        GetAllMenusResponse allmenuResponse = allmenuResponseEnvelope is { Success: true, Value: not null }
            ? allmenuResponseEnvelope.Value
            : null;
        List<MainMenuItem> menus = new List<MainMenuItem>();
        List<MenuObject> menuObjects = new List<MenuObject>();
        List<MenuObject> converted_menu_objects = new List<MenuObject>();
        List<DrawerItem> savedNavigationItems = new List<DrawerItem>();

        if (allmenuResponse?.MenuXml != null)
        {
            menus = await ParseMainMenusHelper.ParseAsync(allmenuResponse.MenuXml);
        }

        // Clear menu buttons from pages
        await ApplicationStateService.ClearAsync(StateKey.Page_Feedback_Menubutton);
        await ApplicationStateService.ClearAsync(StateKey.Page_Insert_Menubutton);
        await ApplicationStateService.ClearAsync(StateKey.Page_Delete_Menubutton);
        await ApplicationStateService.ClearAsync(StateKey.Page_Plant_Menubutton);
        await ApplicationStateService.ClearAsync(StateKey.Page_Save_Menubutton);

        foreach (var menu in menus)
        {
            // Every top-level id is collected before the conversion loop because the deep-link
            // resolver below receives the full id set.
            StateProvider.MenuIds.Add(menu.Id);
        }

        foreach (var menuItem in menus)
        {
            // For these two menus, the sub items are reordered and their profile cards are
            // prepared. SubItems is then set to null, so their menu objects carry no sub items.
            if ((menuItem.Id == "MirovioXmlClient") || (menuItem.Id == "Profile"))
            {
                await PrepareProfileCardSubItemsAsync(menuItem);
                menuItem.SubItems = null;
            }

            // Navigation is the item's own value unless a UI-test deep-link URI is set, in which
            // case the resolver computes it. SeparatorMenus is always a new list, never null.
            MenuObject menuObject = new MenuObject
            {
                IsHeading = menuItem.IsHeading,
                Behaviour = menuItem.Behaviour,
                ColorIndex = menuItem.ColorIndex,
                Name = menuItem.Name,
                Text = menuItem.Text,
                HelpText = menuItem.HelpText,
                Icon = menuItem.Icon,
                Navigation =
                    string.IsNullOrWhiteSpace(_uiTestDeepLinkUri)
                        ? menuItem.Navigation
                        : Helpers.LocalUiTestMenuDeepLink.ResolveNavigation(
                            menuItem,
                            _uiTestDeepLinkUri,
                            StateProvider.MenuIds,
                            menus),
                IsSeparator = menuItem.IsSeparator,
                SeparatorMenus = menuItem.SeparatorMenus != null
                    ? new List<MainMenuItem>(menuItem.SeparatorMenus)
                    : new List<MainMenuItem>(),
                SubItems = menuItem.SubItems?.Select(ConvertMenuItem).ToList(),
                Id = menuItem.Id
            };
            menuObjects.Add(menuObject);
        }

        // Rebuilding happens only when there is no cache or the cache differs in order or content.
        // For example, the same two menus in swapped order count as changed.
        bool navStructureChanged =
            StateProvider.MenuObjects == null
            || !AreMenuObjectsEquivalent(StateProvider.MenuObjects, menuObjects);

        if (navStructureChanged)
        {
            BreadcrumbsHandler handler = new BreadcrumbsHandler(FetchData, StateProvider, NavigationManager);
            // After storing, the objects are read back from StateProvider.MenuObjects, so the
            // drawer items are built from what was stored rather than from the local list.
            await handler.StoreMenuDataAsync(menuObjects);
            converted_menu_objects = StateProvider.MenuObjects;
            savedNavigationItems =
                converted_menu_objects.Select(menuObject => new DrawerItem
                    { Item = menuObject, Icon = RetrieveIcon(menuObject) }).ToList();
            StateProvider.NavigationItems = savedNavigationItems;
            StateProvider.UpdateNavigationItems();
        }
        else
        {
            // Unchanged structure reuses the cached drawer items and menu objects as they are.
            savedNavigationItems = StateProvider.NavigationItems;
            converted_menu_objects = StateProvider.MenuObjects;
        }

        var parameters = StateProvider.IxvonixSitePool?.ApplicationParameter;
        StateProvider.IxvonixDeviceName = parameters?.GetSetting("DeviceName");
        StateProvider.IxvonixInstanceName = parameters?.GetSetting("InstanceName");
        // Falls back to the site id when no DeviceName setting exists; if parameters is null, all
        // of these stay null.
        StateProvider.OtbmDeviceName = StateProvider.IxvonixDeviceName ?? parameters?.SiteId;
        // Reads from a fixed section and subsection, and returns null when no parameters are
        // present.
        string WatchcardSetting(string key) =>
            parameters?.GetSettingsValue("IXVONIXClient", "Schichtbuch", key, false);
        StateProvider.WatchcardDeviceName = WatchcardSetting(WatchcardDeviceNameKey);
        StateProvider.WatchcardScannerTrigger = WatchcardSetting(WatchcardTriggerKey );
        // A blank or missing trigger setting defaults to "2".
        if (string.IsNullOrWhiteSpace(StateProvider.WatchcardScannerTrigger)) StateProvider.WatchcardScannerTrigger = "2";

        // View strings are only requested once menu objects exist to be filled.
        if (StateProvider.MenuObjects is not null)
            await FetchReturnedViewStrings();
    }

    /// <summary>
    /// Fetches all view strings and rewrites each cached menu object's SubItems in place. It then
    /// rebuilds StateProvider.menuItems from those same instances. Any exception is logged and not
    /// rethrown, so startup continues.
    /// </summary>
    private async Task FetchReturnedViewStrings()
    {
        try
        {
            var client = ApplicationLifetimeService.GetService<IViewControlRest>();
            var response = await client.GetReturnedViewStringsAsync();

            if ((response?.Views is null) || (response.Views.Count == 0))
            {
                // Returns without logging and leaves menuItems as they were.
                return;
            }

            ViewControlAssistant viewControl = new ViewControlAssistant(response.Views.ToList());
            viewControl.MenuObjects = StateProvider.MenuObjects;
            // Replaced with a fresh list; its entries are the same objects as in MenuObjects, not
            // copies.
            StateProvider.menuItems = new List<MenuObject>();

            foreach (MenuObject menuItem in StateProvider.MenuObjects)
            {
                menuItem.SubItems = viewControl.PopulateMenuItem(viewControl, menuItem.Navigation, menuItem.Name, menuItem.SubItems);
                StateProvider.menuItems.Add(menuItem);
            }
            // A null Navigation, a null control type or Undefined skips the second, filtered
            // request.
            if (Navigation?.ControlType is { } navType && navType != ViewControlType.Undefined)
                await GetAllViewControls(navType);
        }
        catch (Exception exception)
        {
            Logger.Error("FetchReturnedViewStrings failed", exception);
        }
    }

    /// <summary>
    /// Same population pass as FetchReturnedViewStrings, but the request is filtered by control
    /// type and URL. A non-null url replaces every menu item's own navigation when sub items are
    /// populated. Unlike the first pass, an empty response is logged as an error.
    /// </summary>
    private async Task GetAllViewControls(ViewControlType? type, string url = null)
    {
        try
        {
            var client = ApplicationLifetimeService.GetService<IViewControlRest>();
            var response = await client.GetReturnedViewStringsAsync(type, url, false, true);

            if ((response?.Views is null) || (response.Views.Count is 0))
            {
                Logger.Error("No views returned");
                return;
            }

            ViewControlAssistant viewControl = new ViewControlAssistant(response.Views.ToList());
            viewControl.MenuObjects = StateProvider.MenuObjects;
            StateProvider.menuItems = new List<MenuObject>();

            foreach (MenuObject menuItem in StateProvider.MenuObjects)
            {
                menuItem.SubItems = viewControl.PopulateMenuItem(viewControl, url ?? menuItem.Navigation, menuItem.Name, menuItem.SubItems);
                StateProvider.menuItems.Add(menuItem);
            }
        }
        catch (Exception exception)
        {
            Logger.Error($"GetAllViewControls failed for {type}", exception);
        }
    }

    /// <summary>
    /// Compares position by position, so order matters. If either list is null the result is false,
    /// even when both are null; this makes a missing cache always count as changed.
    /// </summary>
    private static bool AreMenuObjectsEquivalent(List<MenuObject> a, List<MenuObject> b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!AreMenuObjectDeepEqual(a[i], b[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Both null is equal, and one null is not. If either Id is empty, equality depends only on
    /// both being empty, so two objects with empty Ids and different Names compare equal. Otherwise
    /// Ids, flags, strings, sub items (recursively), menu type and the control and widget fields
    /// must all match ordinally.
    /// </summary>
    private static bool AreMenuObjectDeepEqual(MenuObject x, MenuObject y)
    {
        if (x == null || y == null)
        {
            return x == null && y == null;
        }

        if (string.IsNullOrEmpty(x.Id) || string.IsNullOrEmpty(y.Id))
        {
            return string.IsNullOrEmpty(x.Id) && string.IsNullOrEmpty(y.Id);
        }

        if (!string.Equals(x.Id, y.Id, StringComparison.Ordinal))
        {
            return false;
        }
        if (((x.Behaviour != y.Behaviour) || (x.ColorIndex != y.ColorIndex)) || ((x.IsHeading != y.IsHeading) || (x.IsSeparator != y.IsSeparator)))
        {
            return false;
        }
        if ((((!string.Equals(x.Name, y.Name, StringComparison.Ordinal) || !string.Equals(x.Navigation, y.Navigation, StringComparison.Ordinal)) || (!string.Equals(
                x.HelpText, y.HelpText, StringComparison.Ordinal) || !string.Equals(x.Text, y.Text, StringComparison.Ordinal))) || !string.Equals(
                x.Icon, y.Icon, StringComparison.Ordinal)) || (!AreMenuObjectListsEquivalent(
                x.SubItems, y.SubItems) || (x.MenuType != y.MenuType)))
        {
            return false;
        }
        // AllowWidgetControl treats null and false as the same, so null versus false does not
        // count as a change.
        return !(((x.ControlType != y.ControlType) || (x.Row != y.Row) || (x.ControlGroup != y.ControlGroup) || (x.ControlGroup != y.ControlGroup)) || !string.Equals(
            x.SecurityTag, y.SecurityTag, StringComparison.Ordinal) || !string.Equals(x.Widget, y.Widget, StringComparison.Ordinal) || (((x.AllowWidgetControl ?? false) != (y.AllowWidgetControl ?? false)) || !string.Equals(x.WidgetWebPageTag, y.WidgetWebPageTag, StringComparison.Ordinal) || !string.Equals(x.WidgetWebPageUrl, y.WidgetWebPageUrl, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Unlike the top-level comparison, two null sub-item lists count as equal here. This lets leaf
    /// menus without children compare equal.
    /// </summary>
    private static bool AreMenuObjectListsEquivalent(List<MenuObject> a, List<MenuObject> b)
    {
        if (a == null && b == null)
        {
            return true;
        }

        if ((a == null) || (b == null))
        {
            return false;
        }

        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!AreMenuObjectDeepEqual(a[i], b[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reorders the sub items and writes the order back to the item. It then creates and populates
    /// a card, keyed by Id, for each sub item that counts as a profile card. The dictionary is
    /// cleared on every call, so when both profile menus are present only the later menu's cards
    /// remain. A duplicate Id overwrites the earlier entry.
    /// </summary>
    private async Task PrepareProfileCardSubItemsAsync(MainMenuItem menuItem)
    {
        List<MainMenuItem> subItems = menuItem.SubItems;
        if (subItems == null || subItems.Count == 0)
        {
            return;
        }
        subItems = MainMenuProfileCardOrder.ReorderSubItems(subItems);
        menuItem.SubItems = subItems;
        _menuProfileCardsUi.Clear();
        foreach (MainMenuItem subItem in subItems)
        {
            if (!MainMenuProfileCardOrder.IsProfileCard(subItem))
            {
                continue;
            }
            _menuProfileCardsUi[subItem.Id] = new ProfileCard();
            await FetchData.PopulateProfileCardAsync(subItem);
        }
    }

    /// <summary>
    /// Only the item with Id "lgout" acts; a null item or any other Id returns at once.
    /// </summary>
    private async Task MainMenuitemClick(MenuItem itm)
    {
        try
        {
            // Only handle this for logout button
            if (itm is null || !itm.Id.Equals("lgout"))
            {
                return;
            }
            // Attempt to logout
            await StateProvider.Logout();
            // If successful, redirect to the login page
            NavigationManager.NavigateTo("");
        }
        catch (KeyNotFoundException oh_crud)
        {
            // Key lookup failures during logout are logged; anything else, including a null Id on
            // the item, goes to the console instead.
            Logger.Error("Oops! Database error! Send this message to programming@company.example and try again.", oh_crud);
        }
        catch (Exception shucks)
        {
            Console.Error.WriteLine($"Oops! Something went wrong in MainLayout::MainMenuItemClick(): Log Message = {shucks}");
        }
    }

    /// <summary>
    /// Keeps StateProvider's profile card, ApplicationState's card and the user configuration in
    /// step whenever the card's expanded state changes. Errors are logged, not rethrown.
    /// </summary>
    private async Task ExpandedChangedHandler(bool newValue)
    {
        try
        {
            if (ApplicationState.ProfileCard == null)
            {
                return;
            }

            // The previous and current ids and users are captured before syncing, because the sync
            // below replaces StateProvider.ProfileCard.
            string lastId = StateProvider.ProfileCard?.Id;
            string id = ApplicationState.ProfileCard.Id;
            List<User> users = ApplicationState.ProfileCard.Users;

            // Sync the card in ApplicationState with the current expanded state.
            if (StateProvider.ProfileCard is not null && StateProvider.ProfileCard != ApplicationState.ProfileCard)
            {
                // Copies ApplicationState's card field by field into a new card with its own Users
                // list. Later edits to the StateProvider card's user list therefore do not change
                // ApplicationState's list.
                ProfileCard syncedCard = new ProfileCard();
                syncedCard.Id = ApplicationState.ProfileCard.Id;
                syncedCard.Isvisible = ApplicationState.ProfileCard.Isvisible;
                syncedCard.Width = ApplicationState.ProfileCard.Width;
                syncedCard.Height = ApplicationState.ProfileCard.Height;
                syncedCard.Name = ApplicationState.ProfileCard.Name;
                syncedCard.AdId = ApplicationState.ProfileCard.AdId;
                syncedCard.Etag = ApplicationState.ProfileCard.Etag;
                syncedCard.Iconclass = ApplicationState.ProfileCard.Iconclass;
                syncedCard.Iconsvg = ApplicationState.ProfileCard.Iconsvg;
                syncedCard.Image = ApplicationState.ProfileCard.Image;
                syncedCard.Type = ApplicationState.ProfileCard.Type;
                syncedCard.Users = new List<User>(ApplicationState.ProfileCard.Users);
                syncedCard.CancelAllowed = ApplicationState.ProfileCard.CancelAllowed;
                StateProvider.ProfileCard = syncedCard;
                if (_profileCard != null)
                {
                    _profileCard.CopyFrom(syncedCard);
                }
                StateProvider.UpdateProfileCard();
            }

            // Refetches only when the previous card had a real id, meaning not the default id, not
            // the no-user id and not null.
            if (lastId is not ProfileCardDefines.PcDefaultId and not ProfileCardDefines.NoUserId and not null)
            {
                _profileCard = await FetchData.GetProfileCardAsync(StateProvider.ProfileCard.Id);
                // If the current card is the default or no-user card, the fetched card gets no
                // users. Otherwise the users captured above are used, so exactly one of these two
                // branches runs for a non-null fetch.
                if (_profileCard is not null && (id == ProfileCardDefines.PcDefaultId || id is ProfileCardDefines.NoUserId))
                {
                    _profileCard.Users = new List<User>();
                }

                if (_profileCard is not null && id is not ProfileCardDefines.PcDefaultId and not ProfileCardDefines.NoUserId)
                {
                    _profileCard.Users = users;
                }
            }

            if (StateProvider.ProfileCard is not null)
            {
                StateProvider.ProfileCard.Isvisible = newValue;
            }

            if (StateProvider.ProfileCard is not null)
            {
                await FetchData.PopulateProfileCardAsync(StateProvider.ProfileCard);
                // An empty user list becomes a single default user, so the loop below applies at
                // least one configuration whenever a card exists. ApplicationState then shares the
                // same card instance.
                StateProvider.ProfileCard.Users = StateProvider.ProfileCard.Users.Count > 0 ? StateProvider.ProfileCard.Users : new List<User> { ApplicationDefaults.NewDefaultUser() };
                ApplicationState.ProfileCard = StateProvider.ProfileCard;
            }

            // Each configuration change is awaited in turn, so the handler returns only after all
            // are applied, and an exception thrown inside one is caught by the surrounding try.
            foreach (User user in StateProvider.ProfileCard?.Users ?? new List<User>())
                {
                    // A null user Id is set to 0 on the user itself before it is passed on.
                    user.Id ??= 0;
                    await ApplicationLifetimeService.GetService<SessionConfigurationService>().ApplyConfigurationChangesAsync(new User(user.Id.Value, "SamWindow", user.UnlockPasswordProtectedSettings));
                }
        }
        catch (Exception exception)
        {
            Logger.Error(exception.ToString());
        }
    }

    /// <summary>
    /// Opens the chosen drawer entry. For the three profile-related names it also expands the entry
    /// first.
    /// </summary>
    private async Task SelectedItemChanged(DrawerItem item)
    {
        try
        {
            // Fills a missing MenuType from the cached menu object with the same Id.
            item.Item.MenuType ??= StateProvider.MenuObjects.FirstOrDefault(menu => menu.Id == item.Item.Id)?.MenuType;
            bool profileCardMenu = item.Item.Name is "OperatorDemos" or "Topics" or "Profile";
            if (profileCardMenu)
            {
                // Expands when MenuType is mtNormal, collapses for any other type, and expands
                // when MenuType is still null.
                bool requestState = item.Item.MenuType?.Equals(TMenuType.mtNormal)
                    ?? item.Item.Name is "OperatorDemos" or "Topics" or "Profile";
                await MenuDrawer.ExpandItemAsync(item, requestState);
            }

            // Appends the preview flag and forces a full page load. For example, "page?x=1"
            // becomes "page?x=1&preview=true".
            NavigationManager.NavigateTo(item.Item.Navigation + "&preview=true", true);
        }
        catch (Exception exception)
        {
            Logger.Error(exception.ToString());
        }

        // Runs after the try block, so single expand mode is restored even when navigation fails.
        MenuDrawer.ExpandMode = DrawerExpandMode.Single;
    }

}
