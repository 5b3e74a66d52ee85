/*
 * Part of MainWindow that maps view requests onto a list of tabs and handles menu commands that
 * act on the active tab. OpenViewWindowAsync does one of three things: it reactivates a tab whose
 * title matches, refills an empty or least recently opened slot, or appends a new MyTabModel.
 * Before that it closes link-view tabs and, when a window limit is reached, the first tab. It
 * reports progress and the final tab count through StateProvider.ChangeViewCountAsync. CacheView
 * loads a view's settings and all its rows and stores them with StateProvider.AddViewToCache. The
 * menu helpers resolve the active tab from ActiveTabIndex, classify command strings, restore
 * selected recycle-bin objects through a script call and send OpenSepView requests built from one
 * or more object keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using PririDex.Common.Models.Views;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.LinkList;
using System.Text.Json.Serialization;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Generic;
using PririDex.Common.Grid;
using PririDex.Common.Objects;
using PririDex.Common.Dialog;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Settings;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Data;
using Microsoft.AspNetCore.Components;
using PririDex.Common.Models;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Models.Identity;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Logging;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.ProfileCard;
using Telerik.Blazor;
using PririDex.Common.Constants;
using PririDex.Common.Identity;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.Application
{
    public partial class MainWindow
    {
        #region ViewManagement
        /// <summary>
        /// Returns the tab that now shows viewName; every path that sets newTab also selects it
        /// with SetSelectedTab and sets ActiveTabIndex. Existing tabs are matched by the title from
        /// GetViewTitle, and only when lnkPage is null. So a link-page request never reuses a tab
        /// by title and ends up in an empty slot, the oldest tab or a new one. The steps run in a
        /// fixed order: link views are closed, then the special views below are closed, then reuse,
        /// the window limit, the empty slot and the oldest slot are tried in turn.
        /// </summary>
        private async Task<MyTabModel> OpenViewWindowAsync(string viewName, LinkListTabPages? lnkPage = null,
            string? viewQuery = null, int? viewType = null, string? basicObjectKey = null,
            FullTextSearchRequest? fullTextSearch = null, string path = "",
            List<GridViewColumn>? viewSettings = null, ViewSettingsObject? viewSettingsObject = null,
            bool isTrashView = false, int trashClassId = 0)
        {
            MyTabModel? newTab = null;
            // The title is taken from the name as passed in, before a link page can rewrite
            // viewName below.
            var viewTitle = GetViewTitle(viewName);

            // Only the desktop build, while online and with a non-empty name, shows the opening
            // message; -4 is passed as the count argument alongside the text.
            if (OsTypeHelper.OsType == OsType.Desktop && !string.IsNullOrEmpty(viewName) &&
                StateProvider.IsOnline == true)
            {
                await StateProvider.ChangeViewCountAsync($"Öffne Ansicht '{viewTitle}' ...", -4);
            }

            var found = false;

            // For a link page the view name is rewritten through SmGridHelper.GetViewName using
            // the class of lnkPage.ClassId; without a class manager the name is kept unchanged.
            if (lnkPage is not null)
            {
                var classManager = StateProvider.GetClassManager();
                if (classManager is not null)
                {
                    var classItem = classManager.GetClass(lnkPage.ClassId);
                    viewName = SmGridHelper.GetViewName(viewName, classItem);
                }
            }

            // When a link page is requested, every tab already marked as a link view is reset,
            // selected and then closed through CloseViewButton using its own title.
            for (var i = 0; i < Tabs!.Count; i++)
            {
                if (Tabs[i].IsLinkView && lnkPage is not null)
                {
                    Tabs[i].LastOpened = DateTime.Now;
                    SetSelectedTab(Tabs[i]);

                    newTab = Tabs[i];

                    ActiveTabIndex = i;
                    Tabs[i].Disabled = false;
                    Tabs[i].Visible = true;
                    Tabs[i].IsTrashView = isTrashView;
                    Tabs[i].TrashClassId = trashClassId;
                    if (Tabs[i].View is not null)
                    {
                        Tabs[i].ViewRendered = false;
                    }

                    await InvokeAsync(StateHasChanged);
                    await CloseViewButton(GetViewTitle(Tabs[i].ViewName!));
                    await InvokeAsync(StateHasChanged);
                    // The index is stepped back so that, when closing takes the tab out of Tabs,
                    // the tab that moves into slot i is checked as well instead of being skipped.
                    i--;
                }
            }

         
            // Views whose name starts with "Einzelansicht", contains " - $", or equals
            // "ud.CmdArbeitszeiteinteilung" are not simply reactivated. A matching tab without a
            // link page gets the new parameters and is then closed through CloseViewButton before
            // the reuse lookup below runs.
            if ((viewName.StartsWith("Einzelansicht") || viewName.IndexOf(" - $", StringComparison.Ordinal) > -1 ||
                 viewName == "ud.CmdArbeitszeiteinteilung"))
            {
                for (var i = 0; i < Tabs.Count; i++)
                {
                    if (Tabs[i].Title! == viewTitle && lnkPage is null)
                    {
                        Tabs[i].LastOpened = DateTime.Now;
                        SetSelectedTab(Tabs[i]);

                        newTab = Tabs[i];

                        ActiveTabIndex = i;
                        Tabs[i].Style = Style;
                        Tabs[i].Disabled = false;
                        Tabs[i].Visible = true;
                        Tabs[i].IsLinkView = lnkPage is not null;
                        Tabs[i].LinkView = lnkPage;
                        Tabs[i].IsTrashView = isTrashView;
                        Tabs[i].TrashClassId = trashClassId;
                        Tabs[i].ViewType = viewType;
                        Tabs[i].BasicObject = basicObjectKey;
                        Tabs[i].ViewQuery = viewQuery;
                        Tabs[i].ViewSettings = viewSettings;
                        Tabs[i].ViewSettingsObject = viewSettingsObject;
                        Tabs[i].FullTextSearch = fullTextSearch;
                        Tabs[i].Path = path;

                        await InvokeAsync(StateHasChanged);
                        await CloseViewButton(newTab.Title!);
                        await InvokeAsync(StateHasChanged);

                        break;
                    }
                }
            }

            // Reuse lookup: the first tab with the same title and no link page is refreshed with
            // the new parameters and marked found, which skips the limit, free-slot and
            // oldest-slot logic below.
            for (int i = 0; i < Tabs!.Count; i++)
            {
                if (Tabs[i].Title! == viewTitle && lnkPage is null)
                {
                    Tabs[i].LastOpened = DateTime.Now;
                    SetSelectedTab(Tabs[i]);

                    newTab = Tabs[i];
                    
                    ActiveTabIndex = i;
                    found = true;
                    Tabs[i].Style = Style;
                    Tabs[i].Disabled = false;
                    Tabs[i].Visible = true;
                    Tabs[i].IsLinkView = lnkPage is not null;
                    Tabs[i].LinkView = lnkPage;
                    Tabs[i].IsTrashView = isTrashView;
                    Tabs[i].TrashClassId = trashClassId;
                    Tabs[i].ViewType = viewType;
                    Tabs[i].BasicObject = basicObjectKey;
                    Tabs[i].ViewQuery = viewQuery;
                    Tabs[i].ViewSettings = viewSettings;
                    Tabs[i].ViewSettingsObject = viewSettingsObject;
                    Tabs[i].FullTextSearch = fullTextSearch;
                    Tabs[i].Path = path;
                    // A tab that has no View yet ends the loop here, without clearing ViewRendered
                    // or requesting a re-render.
                    if (Tabs[i].View is null)
                    {
                        break;
                    }
                    
                    // ViewRendered is cleared only off mobile devices before the re-render is
                    // requested; on mobile the flag keeps its value.
                    if (StateProvider.IsMobileDevice == false)
                    {
                        Tabs[i].ViewRendered = false;
                    }

                    await InvokeAsync(StateHasChanged);
                    break;
                }
            }

            if (found == false)
            {
                // GetMaxWindows gives the window limit, and zero or less turns the limit off.
                // Example: with a limit of 5 and 5 tabs open, the first tab in the list, not the
                // oldest, is closed before a slot is searched.
                var optionModel = OptionModel.GetMaxWindows(StateProvider);
                if (Tabs.Count > 0 && optionModel > 0 && Tabs.Count >= optionModel)
                {
                    var viewNameToClose = Tabs![0].ViewName!;
                    // CanOpenStartView is false only while this close runs and is restored in the
                    // finally block even if the close throws.
                    ConfigurationHelper.CanOpenStartView = false;
                    try
                    {
                        await InvokeAsync(StateHasChanged);
                        await CloseViewButton(GetViewTitle(viewNameToClose));
                        await InvokeAsync(StateHasChanged);
                    }
                    finally
                    {
                        ConfigurationHelper.CanOpenStartView = true;
                    }
                }

                // A tab with an empty ViewName is a free slot and is filled first; the first such
                // tab in list order wins.
                for (int i = 0; i < Tabs!.Count; i++)
                {
                    if (Tabs[i].ViewName! == string.Empty)
                    {
                        Tabs[i].ViewName = viewName;
                        Tabs[i].Title = viewName;
                        Tabs[i].Visible = true;
                        Tabs[i].Disabled = false;
                        Tabs[i].IsLinkView = lnkPage is not null;
                        Tabs[i].LinkView = lnkPage;
                        Tabs[i].IsTrashView = isTrashView;
                        Tabs[i].TrashClassId = trashClassId;
                        Tabs[i].LastOpened = DateTime.Now;
                        Tabs[i].ViewType = viewType;
                        Tabs[i].BasicObject = basicObjectKey;
                        Tabs[i].ViewQuery = viewQuery;
                        Tabs[i].ViewSettings = viewSettings;
                        Tabs[i].ViewSettingsObject = viewSettingsObject;
                        Tabs[i].FullTextSearch = fullTextSearch;
                        Tabs[i].Path = path;
                        SetSelectedTab(Tabs[i]);

                        newTab = Tabs[i];
                        ActiveTabIndex = i;
                        found = true;
                        break;
                    }
                }

                if (found == false)
                {
                    // No free slot, so the tab with the earliest LastOpened is picked. The
                    // comparison is strict, so on a tie the lower index is kept: with values T2,
                    // T1, T1 where T1 is earlier, index 1 is chosen. minOpenIndex stays -1 when no
                    // LastOpened is earlier than DateTime.MaxValue, as with an empty list.
                    int i;
                    var minOpenDate = DateTime.MaxValue;
                    var minOpenIndex = -1;

                    for (i = 0; i < Tabs.Count; i++)
                    {
                        if (Tabs[i].LastOpened < minOpenDate)
                        {
                            minOpenDate = Tabs[i].LastOpened;
                            minOpenIndex = i;
                        }
                    }

                    // ViewManager is asked to open the view only when no query is given and the
                    // name is not "ud.CmdArbeitszeiteinteilung"; the returned object is not used
                    // here.
                    if (string.IsNullOrWhiteSpace(viewQuery) && viewName != "ud.CmdArbeitszeiteinteilung")
                    {
                        ViewManager.GetInstance(SeltavanClient).OpenView(viewName);
                    }

                    // The oldest tab is overwritten only when Tabs holds exactly TabCount entries;
                    // with fewer or more entries, or no oldest index, a new tab is appended.
                    if (minOpenIndex > -1 && Tabs.Count == TabCount)
                    {
                        Tabs[minOpenIndex].ViewName = viewName;
                        Tabs[minOpenIndex].Title = viewName;
                        Tabs[minOpenIndex].Visible = true;
                        Tabs[minOpenIndex].Disabled = false;
                        Tabs[minOpenIndex].IsLinkView = lnkPage is not null;
                        Tabs[minOpenIndex].LinkView = lnkPage;
                        Tabs[minOpenIndex].IsTrashView = isTrashView;
                        Tabs[minOpenIndex].TrashClassId = trashClassId;
                        Tabs[minOpenIndex].LastOpened = DateTime.Now;
                        Tabs[minOpenIndex].ViewType = viewType;
                        Tabs[minOpenIndex].BasicObject = basicObjectKey;
                        Tabs[minOpenIndex].ViewQuery = viewQuery;
                        Tabs[minOpenIndex].ViewSettings = viewSettings;
                        Tabs[minOpenIndex].ViewSettingsObject = viewSettingsObject;
                        Tabs[minOpenIndex].FullTextSearch = fullTextSearch;
                        Tabs[minOpenIndex].Path = path;
                        // IsPlaner marks the tab that shows the "ud.CmdArbeitszeiteinteilung"
                        // view.
                        Tabs[minOpenIndex].IsPlaner = viewName == "ud.CmdArbeitszeiteinteilung";
                        SetSelectedTab(Tabs[minOpenIndex]);
                        newTab = Tabs[minOpenIndex];
                        ActiveTabIndex = minOpenIndex;
                    }
                    else
                    {
                        var newTabModel = new MyTabModel()
                        {
                            Title = viewName,
                            ViewName = viewName,
                            Style = Style,
                            Disabled = false,
                            Visible = true,
                            IsLinkView = lnkPage is not null,
                            LinkView = lnkPage,
                            IsTrashView = isTrashView,
                            TrashClassId = trashClassId,
                            LastOpened = DateTime.Now,
                            ViewType = viewType,
                            BasicObject = basicObjectKey,
                            ViewQuery = viewQuery,
                            ViewSettings = viewSettings,
                            ViewSettingsObject = viewSettingsObject,
                            FullTextSearch = fullTextSearch,
                            Path = path,
                            IsPlaner = viewName == "ud.CmdArbeitszeiteinteilung"
                        };

                        // Each new tab re-renders MainWindow whenever its ScriptActivity raises
                        // Changed; the task from InvokeAsync is discarded, not awaited.
                        newTabModel.ScriptActivity.Changed += () => { InvokeAsync(StateHasChanged); };
                        
                        Tabs.Add(newTabModel);
                        SetSelectedTab(newTabModel);

                        newTab = newTabModel;
                        ActiveTabIndex = Tabs.Count - 1;
                    }
                }
                else
                {
                    // Both the free-slot path and the reuse path call ChangeViewCountAsync with an
                    // empty text and -5; the overwrite and append paths do not.
                    await StateProvider.ChangeViewCountAsync("", -5);
                }
            }
            else
            {
                await StateProvider.ChangeViewCountAsync("", -5);
            }

            // StateProvider.CurrentView follows the selected tab only when that tab already has a
            // View; otherwise the previous CurrentView stays in place.
            var selectedTab = GetSelectedTab();
            if (selectedTab is not null)
            {
                if (selectedTab.View is not null)
                {
                    StateProvider.CurrentView = selectedTab.View;
                }
            }

            // This call passes the actual tab count after all closes and additions.
            await StateProvider.ChangeViewCountAsync(this, Tabs.Count);

            // newTab is set on every path that reaches here, because reuse, free slot, oldest slot
            // and append each assign it.
            return newTab!;
        }


        /// <summary>
        /// Switches the selected tab's view to control type e, makes it StateProvider.CurrentView
        /// and reports with -1; with no selected tab or view nothing happens.
        /// </summary>
        private async Task ChangeViewControlTypeHandler(object? sender, ViewControlType e)
        {
            var selTab = GetSelectedTab();
            if (selTab is not null)
            {
                if (selTab.View is not null)
                {
                    await selTab.View.SetCurrentSelectedControl(e);
                    StateProvider.CurrentView = selTab.View;
                    await StateProvider.ChangeViewCountAsync(this, -1);
                }
            }
        }


        /// <summary>
        /// Prepares a view for offline use. It loads the view's grid settings, resolves its data
        /// source, fetches all rows and hands settings, source info and rows to
        /// StateProvider.AddViewToCache. Nothing is cached when the settings have no columns, the
        /// source info is null or the fetch returns null.
        /// </summary>
        private async Task CacheView(string viewName)
        {
            // The splash text is only updated when a splash handler is present; caching goes on
            // either way.
            if (SplashHandler is not null)
            {
                SplashHandler.SplashText = $"Überprüfe offline View '{viewName}' ...";
                await InvokeAsync(StateHasChanged);
            }

            var lgvResponse = await SmGridHelper.LoadGridViewSettings(StateProvider, StateProvider.GetClassManager(),
                viewName, string.Empty, null, null);
            DtsInfo? dtsInfo = null;
            if (lgvResponse.Columns is not null)
            {
                // The view object is the result of calling OpenView with true on what
                // ViewManager's OpenView returns.
                var view = ViewManager.GetInstance(SeltavanClient).OpenView(viewName).OpenView(viewName, true);
                dtsInfo = await SmGridHelper.GetViewDataAdvancedDtsAsync(StateProvider, StateProvider.GetHttpClient(),
                    StateProvider.GetTokenId(), view, dtsInfo, lgvResponse.ViewQueryResponse?.QueryXml ?? "",
                    lgvResponse.Columns, null, lgvResponse.ViewSettings, null);

                if (dtsInfo is not null)
                {
                    // Page 1 with PageSize int.MaxValue asks for every row in a single page, with
                    // no grouping, filtering or sorting, so the cached data is the whole
                    // unfiltered view.
                    var dataSourceRequest = new DataSourceRequest
                    {
                        PageSize = int.MaxValue,
                        Page = 1,
                        Groups = [],
                        Filters = [],
                        Sorts = [],
                    };

                    var request = new FetchDataDtsRequest
                    {
                        ObjectIds = null,
                        GridViewColumns = await SmGridHelper.CreateServerRequestColumnsAsync(StateProvider,
                            lgvResponse.Columns),
                        DefaultSortByObjId = SmGridHelper.GetDefaultSortByObjId(StateProvider)
                    };

                    // The fetch runs without cancellation, sum columns, grouping or search text.
                    var data = await SmGridHelper.FetchDataDts(new FetchDataDtsCall
                    {
                        HttpClient = StateProvider.GetHttpClient(),
                        Token = StateProvider.GetTokenId(),
                        DtsInfo = dtsInfo,
                        DtsRequest = dataSourceRequest,
                        SumColumns = Array.Empty<string>(),
                        CancelToken = CancellationToken.None,
                        IsGrouped = false,
                        ViewQueryResponse = lgvResponse.ViewQueryResponse,
                        SearchString = null,
                        Request = request
                    });

                    if (data is not null)
                    {
                        await StateProvider.AddViewToCache(viewName, dtsInfo, lgvResponse, data);
                    }
                }
            }
        }

        #endregion

        #region MenuEvents

        /// <summary>
        /// Returns the active tab's selected objects only when its view has a ProfileCard;
        /// otherwise, or without an active tab, null.
        /// </summary>
        public List<BasicObject>? GetSelectedObjects()
        {
            List<BasicObject>? list = null;
            var selTab = GetActiveTab();
            if (selTab is not null)
            {
                if (selTab.View is not null && selTab.View.ProfileCard is not null)
                {
                    list = selTab.View?.GetSelectedObjects();
                }
            }

            return list;
        }

        /// <summary>
        /// Reads Tabs at ActiveTabIndex. An index at or past the end gives null through the bounds
        /// check. A negative index makes the indexer throw, and the catch turns that into null.
        /// </summary>
        private MyTabModel? GetActiveTab()
        {
            MyTabModel? selTab = null;

            if (Tabs!.Count > 0 && ActiveTabIndex < Tabs.Count)
            {
                try
                {
                    selTab = Tabs[ActiveTabIndex];
                }
                catch
                {
                    // ignored
                }
            }

            return selTab;
        }

        /// <summary>
        /// Accepts the command with or without a case-insensitive "execcommand:" prefix. Example: "
        /// ExecCommand:std.helpcontents " is trimmed, stripped to "std.helpcontents" and matches. A
        /// null command becomes an empty string and returns false.
        /// </summary>
        public static bool IsHelpContentsCommand(string command)
        {
            var normalized = command?.Trim() ?? string.Empty;
            if (normalized.StartsWith("execcommand:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized["execcommand:".Length..];
            }

            return string.Equals(normalized, "STD.HELPCONTENTS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true for any "execscript:" or "UD." command and for the listed STD commands, all
        /// compared case-insensitively after an optional "execcommand:" prefix, whose 12 characters
        /// are removed before trimming again. Example: "execcommand: std.deleteobject" becomes
        /// "STD.DELETEOBJECT" and returns true, while "STD.HELPCONTENTS" returns false. Unlike
        /// IsHelpContentsCommand, null is not handled, since Trim is called on the command
        /// directly.
        /// </summary>
        public static bool IsTrashRestrictedCommand(string command)
        {
            var normalized = command.Trim();
            if (normalized.StartsWith("execcommand:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[12..].Trim();
            }

            if (normalized.StartsWith("execscript:", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("UD.", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return normalized.ToUpperInvariant() switch
            {
                "STD.ADDOBJECT"
                or "STD.WARENKORB"
                or "STD.ADDOBJECTASCOPY"
                or "STD.UPDATEOBJECT"
                or "STD.DELETEOBJECT"
                or "STD.SAVEDOCUMENT"
                or "STD.DELETELINK"
                or "STD.CREATELINK"
                or "STD.CHECKOUTOBJECT"
                or "STD.CHECKINOBJECT"
                or "STD.TREEINDEXDOWN"
                or "STD.SEARCHREPLACE"
                or "STD.UNDOCHECKOUTOBJECT"
                or "STD.TREEINDEXUP"
                or "STD.OPENSEPARATEVIEW"
                or "STD.OPENTOPDOWNTREEVIEW"
                or "STD.OPENBOTTOMUPTREEVIEW"
                => true,
                _ => false,
            };
        }

        /// <summary>
        /// Restores the grid's selected objects of a trash view through one UnRecycleObject script
        /// call. It returns without doing anything when the tab is not a trash view or has no View
        /// or grid. It also returns when the user lacks Insert right on TrashClassId, or when no
        /// selected item maps to a BasicObject.
        /// </summary>
        private async Task RestoreTrashObjectsAsync(MyTabModel? activeTab)
        {
            if (activeTab is null || activeTab.IsTrashView == false || activeTab.View is null)
            {
                return;
            }

            var classManager = StateProvider.GetClassManager();
            // A null class manager makes this comparison unequal to true, which also ends the
            // method.
            if (classManager?.HasRight(activeTab.TrashClassId, RightType.Insert) != true)
            {
                return;
            }

            var grid = activeTab.View.Grid;
            if (grid is null)
            {
                return;
            }

            // Items for which Bom yields no BasicObject are dropped by OfType.
            var selectedBasicObjects = grid.SelectedItems
                .Select(selectedItem => Bom!.GetBasicObject(selectedItem))
                .OfType<BasicObject>()
                .ToList();
            if (selectedBasicObjects.Count == 0)
            {
                return;
            }

            // Each key is "ClassId,ObjectId"; for example, class 12 and object 345 give "12,345".
            var request = new UnRecycleObject
            {
                Name = "UnRecycleObject",
                ObjectKeys = selectedBasicObjects
                    .Select(selectedObject => $"{selectedObject.ClassId},{selectedObject.ObjectId}")
                    .ToList(),
            };

            // The whole request goes through the first selected object as sender; the other
            // objects travel only as keys.
            var executeArgs = new ExecuteScriptArgs
            {
                Sender = selectedBasicObjects[0],
                Generic = JsonSerializer.Serialize(request),
            };

            var result = await selectedBasicObjects[0].ExecuteScript(executeArgs, string.Empty);
            // A result that is not a plain count counts as failure, and only the one exact
            // unavailable text gets its own message. The view is hard-refreshed after both failure
            // and success.
            if (TryParseRestoreCount(result, out var restoredCount) == false)
            {
                var message = string.Equals(result, "Recycle-bin restore is unavailable.", StringComparison.Ordinal)
                    ? "Wiederherstellung ist nicht verfügbar."
                    : "Wiederherstellung fehlgeschlagen.";
                await StateProvider.NotifyAsync(this, message);
                await activeTab.View.HardRefreshViewAsync(true, true);
                return;
            }

            await StateProvider.NotifyAsync(this, $"{restoredCount} Objekt(e) wiederhergestellt.");
            await activeTab.View.HardRefreshViewAsync(true, true);
        }

        /// <summary>
        /// NumberStyles.None allows decimal digits only. "3" gives 3, while " 3", "+3", "-1",
        /// "1,000", an empty string, null or a value past int.MaxValue give false.
        /// </summary>
        internal static bool TryParseRestoreCount(string? restoreResult, out int restoredCount)
        {
            return int.TryParse(restoreResult, NumberStyles.None, CultureInfo.InvariantCulture, out restoredCount)
                   && restoredCount >= 0;
        }

        /// <summary>
        /// Returns the active tab's ProfileCard, or null when there is no active tab, view or card.
        /// </summary>
        private ProfileCard.ProfileCard? GetCurrentProfileCard()
        {
            ProfileCard.ProfileCard? card = null;
            var selTab = GetActiveTab();
            if (selTab is not null)
            {
                if (selTab.View is not null && selTab.View.ProfileCard is not null)
                {
                    card = selTab.View?.ProfileCard;
                }
            }

            return card;
        }

        /// <summary>
        /// Returns the active tab's View, or null when there is no active tab or view.
        /// </summary>
        private SeltavanView? GetCurrentView()
        {
            SeltavanView? view = null;
            var selTab = GetActiveTab();
            if (selTab is not null)
            {
                if (selTab.View is not null)
                {
                    view = selTab.View;
                }
            }

            return view;
        }

        /// <summary>
        /// Sends an OpenSepView request whose TopDown and TreeView flags come from the caller. With
        /// an explicit basicObject only its key is sent, straight through its ExecuteScript, and
        /// the method returns. Otherwise the object comes from the active ProfileCard: allSelected
        /// sends the keys of all objects selected in the view, else only the card's object. That
        /// request goes through StateProvider.ExecuteCommandAsync. Nothing happens when the active
        /// tab has no view or card.
        /// </summary>
        private async Task OpenSepView(bool allSelected, bool topDown, bool treeView, BasicObject? basicObject = null)
        {
            var view = GetCurrentView();
            var card = GetCurrentProfileCard();

            if (basicObject is not null)
            {
                var list = new List<BasicObject> { basicObject };
                if (list.Count > 0)
                {
                    var keys = new List<string>();
                    var size = list.Count;

                    for (var i = 0; i < size; i++)
                    {
                        keys.Add(list[i].GetKey());
                    }

                    var req = new OpenSepView
                    {
                        Name = "OpenSepView",
                        CurrentObjects = keys,
                        TopDown = topDown,
                        TreeView = treeView
                    };

                    // The Seltavan TypeConverter is needed for the request to serialize in the form
                    // the script side reads.
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true, Converters = { new Common.Objects.Seltavan.TypeConverter() }
                    };

                    var args = new ExecuteScriptArgs { Sender = basicObject, Generic = JsonSerializer.Serialize(req, options) };

                    await basicObject.ExecuteScript(args, "", new Dictionary<string, string>());
                }

                return;
            }

            if (view is not null && card is not null)
            {
                var model = card.ProfileCardModel;
                if (model is not null)
                {
                    // On tablets and phones the selected tab switches to its details control
                    // before the request is built.
                    if (StateProvider.DeviceMode is DeviceClass.Tablet or DeviceClass.Phone)
                    {
                        var selTab = GetSelectedTab();
                        if (selTab is not null)
                        {
                            if (selTab.View is not null)
                            {
                                await selTab.View.SetCurrentSelectedControl(ViewControlType.Details);
                            }
                        }
                    }

                    basicObject = model.GetBasicObject();
                    var list = new List<BasicObject>();

                    if (allSelected)
                    {
                        var currentObjectsList = view.GetSelectedObjects();

                        if (currentObjectsList is not null)
                        {
                            if (currentObjectsList.Count > 0)
                            {
                                list.AddRange(currentObjectsList);
                            }
                        }
                    }
                    else
                    {
                        if (basicObject is not null)
                        {
                            list.Add(basicObject);
                        }
                    }

                    // A request is sent only when the card has an object to act as sender and at
                    // least one key was collected. With allSelected and an empty selection nothing
                    // is sent.
                    if (basicObject is not null && list.Count > 0)
                    {
                        var keys = new List<string>();
                        var size = list.Count;

                        for (var i = 0; i < size; i++)
                        {
                            keys.Add(list[i].GetKey());
                        }

                        var req = new OpenSepView
                        {
                            Name = "OpenSepView",
                            CurrentObjects = keys,
                            TopDown = topDown,
                            TreeView = treeView
                        };

                        var options = new JsonSerializerOptions
                        {
                            WriteIndented = true, Converters = { new Common.Objects.Seltavan.TypeConverter() }
                        };

                        var args = new ExecuteScriptArgs { Sender = basicObject, Generic = JsonSerializer.Serialize(req, options) };

                        await StateProvider.ExecuteCommandAsync(basicObject, args);
                    }
                }
                else
                {
                    // Without a card model the user is asked to pick an object, and on tablets and
                    // phones the selected tab switches back to its grid control.
                    if (StateProvider.GetMessageBoxHandler() is SmMessageBox box)
                    {
                        await box.ShowMessageBoxAsync("Bitte wählen Sie ein Objekt aus der Liste aus.",
                            MessageType.Information);
                    }

                    if (StateProvider.DeviceMode is DeviceClass.Tablet or DeviceClass.Phone)
                    {
                        var selTab = GetSelectedTab();
                        if (selTab is not null)
                        {
                            if (selTab.View is not null)
                            {
                                await selTab.View.SetCurrentSelectedControl(ViewControlType.Grid);
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
