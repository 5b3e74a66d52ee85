/*
 * Builds and shows a popup menu of classes for which a new object can be created next to the
 * current object, then runs the chosen creation command. ShowWindow resets the menu state and asks
 * DiscoverCandidatesAsync for candidates derived from the current class's link combinations. It
 * then drops candidates the class manager hides, flags disabled ones, picks a tab, places the
 * window near the mouse and makes it visible. ButtonClicked turns the chosen candidate into a
 * serialized AddObject command whose link flags follow its LnkType (0 none, 6 hierarchical, 7
 * logical) and executes it against the current object. _currentObject and _profileCardModel are
 * set only in ShowWindow, so a click acts on whatever the last ShowWindow call stored.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using PririDex.Common.Enum;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Generic;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using PririDex.Common;
using static System.String;

namespace PririDex.SharedComponents.Application;

public partial class NewObjectMenu : SeltavanComponentBase
{
    /// <summary>
    /// Supplies the class manager, the mouse information and command execution used by both
    /// ShowWindow and ButtonClicked.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; }

    [Inject] private Common.Icons.IImageCacheService ImageCacheService { get; set; }

    [Inject] private Infrastructure.Service.IHelperService HelperService { get; set; }
    [Inject] private Infrastructure.Service.ICameraService CameraService { get; set; }

    [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; }

    [Inject] private MemoryLogger Logger { get; set; }

    [Inject] private ThemeFactory ThemesFactory { get; set; }

    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject] private ClipboardService ClipboardService { get; set; }

    [Inject] private BasicObjectManager Bom { get; set; }

    [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject] private IJSRuntime Js { get; set; }

    /// <summary>
    /// CSS pixel offset set in ShowWindow from the mouse position; it keeps its previous value when
    /// no position or screen size is available.
    /// </summary>
    private string WindowLeft { get; set; } = "";

    private string WindowTop { get; set; } = "";

    /// <summary>
    /// Candidates left after availability filtering, in the order DiscoverCandidatesAsync sorted
    /// them; cleared at the start of every ShowWindow call.
    /// </summary>
    private List<AddItemClass> _itemsToAdd = [];

    /// <summary>
    /// True when at least one of the candidate items is a hierarchical link
    /// (logLink == 6). Without such items the "hierarchisch" tab is disabled
    /// and the "logisch" tab is selected.
    /// </summary>
    private bool HasHierarchicalItems => _itemsToAdd.Any(item => item.LnkType == 6);

    /// <summary>
    /// The order matters: ActiveTabIndex indexes this array, so index 0 is "logisch" and index 1 is
    /// "hierarchisch", which is why ShowWindow forces 0 when no hierarchical items exist.
    /// </summary>
    private static readonly string[] TabIds = ["logisch", "hierarchisch"];

    /// <summary>
    /// The setter re-renders on every assignment; ShowWindow writes the backing field directly
    /// instead so no render happens before the item list is complete.
    /// </summary>
    public int ActiveTabIndex
    {
        get => _activeTabIndex;
        set
        {
            _activeTabIndex = value;
            StateHasChanged();
        }
    }

    // TabStrip's ActiveTabId binds to the Id of the active tab. _activeTabIndex
    // is an index into TabIds, so we keep the two in sync via these helpers.
    private string ActiveTabId
    {
        get => TabStripTabIds.IdAt(TabIds, ActiveTabIndex);
        set
        {
            // An index below zero, meaning the id is not one of TabIds, leaves the active tab
            // unchanged.
            var index = TabStripTabIds.IndexOf(TabIds, value);
            if (index >= 0)
            {
                ActiveTabIndex = index;
            }
        }
    }

    private string _searchText = Empty;

    private string SearchText
    {
        get => _searchText;
        set
        {
            // Only a real change re-renders, so setting the same text again causes no extra
            // render.
            if (_searchText != value)
            {
                _searchText = value;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Fills the ref arguments only when the class manager knows tr.ClassId; otherwise the caller's
    /// values stay as they were.
    /// </summary>
    private void GetImageUrl(AddItemClass tr, ref string imageUrl, ref string className, ref string iconOpen, int size)
    {
        Common.Objects.Seltavan.Class cls = StateProvider.GetClassManager()?.GetClass(tr.ClassId);
        if (cls != null)
        {
            iconOpen = cls.IconOpen;
            imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, cls.IconOpen);

            className = cls.DisplayName;
        }
    }

    /// <summary>
    /// Maps a link type to its icon: 6 gives the branch icon, 7 the link icon, and any other value,
    /// including 0 for an unlinked item, gives an empty URL.
    /// </summary>
    private void GetImageUrl(int type, ref string imageUrl, int size)
    {
        if (type == 6)
        {
            imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, "branch_element_new.ico");
        }
        else if (type == 7)
        {
            imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, "link_new.ico");
        }
        else
        {
            imageUrl = Empty;
        }
    }

    /// <summary>
    /// Builds the label from the class display name plus a link suffix; a class shown as "X" with
    /// LnkType 6 yields "X (hierarchisch)" and with LnkType 0 just "X". An unknown class or missing
    /// class manager yields an empty string.
    /// </summary>
    private string GetButtonText(AddItemClass a)
    {
        string buttonText = "";
        ClassManager cm = StateProvider.GetClassManager();
        if (cm != null)
        {
            Common.Objects.Seltavan.Class c = cm.GetClass(a.ClassId);
            if (c != null)
            {
                buttonText += c.DisplayName;

                if (a.LnkType is 6)
                {
                    buttonText += " (hierarchisch)";
                }
                else if (a.LnkType is 7)
                {
                    buttonText += " (logisch)";
                }
            }
        }

        return buttonText;
    }

    public async Task ShowWindow(int currentClass, BasicObject currentObject, int activeWindow, bool newObjectWithoutLinks = true, ProfileCardModel profileCardModel = null)
    {
        // Does nothing until the modal window reference exists.
        if (_baseWindow != null)
        {
            // Clearing happens before any early return, so a failed lookup below leaves an empty
            // menu rather than stale items.
            _itemsToAdd.Clear();

            _currentObject = currentObject;
            _profileCardModel = profileCardModel;
            // activeWindow is taken as a tab index into TabIds and may be overridden below.
            _activeTabIndex = activeWindow;

            var cm = StateProvider.GetClassManager();
            if (cm == null)
            {
                return;
            }

            var candidates = await DiscoverCandidatesAsync(cm, currentClass, newObjectWithoutLinks);

            var mouseInfo = StateProvider.MouseInfo;

            if (candidates != null)
            {
                foreach (AddItemClass c in candidates)
                {
                    // Hidden candidates are dropped; Disabled ones stay in the list but are
                    // flagged so ButtonClicked ignores them.
                    var availability = cm.GetNewMenuAvailability(c.ClassId);
                    if (availability == NewMenuAvailability.Hidden)
                    {
                        continue;
                    }

                    c.Disabled = availability == NewMenuAvailability.Disabled;
                    _itemsToAdd.Add(c);
                }

                // With nothing left to offer, the method returns before setting IsVisible, so the
                // window stays hidden.
                if (_itemsToAdd.Count == 0)
                {
                    return;
                }

                if (!HasHierarchicalItems)
                {
                    _activeTabIndex = 0;
                }

                if (mouseInfo != null)
                {
                    var mp = mouseInfo.GetMousePosition();
                    var screenSize = await mouseInfo.GetScreenSizeAsync();
                    // The screen size only gates the update; it is not used to keep the window
                    // inside the screen.
                    if (screenSize != null)
                    {
                        // Clamping Y keeps the top offset at zero or above; X is not clamped, so a
                        // mouse X below 30 gives a negative left. Example: mouse at (100, 10)
                        // gives top "0px" and left "70px".
                        if (mp.MouseY < 30)
                        {
                            mp.MouseY = 30;
                        }

                        WindowTop = (mp.MouseY - 30).ToString("0") + "px";
                        WindowLeft = (mp.MouseX - 30).ToString("0") + "px";
                    }
                }

                _baseWindow.IsVisible = true;

                // Rendering is requested through InvokeAsync because this method resumes after
                // awaits.
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Collects the "new object" candidates from the link combinations of the
    /// current class: links with this class as parent, this class as child,
    /// the superclass as parent and the superclass as child. Structure links
    /// of this class are expanded via <see cref="DrillDownStructureClassAsync"/>
    /// into hierarchical candidates (6); component links yield logical
    /// candidates (7). When no hierarchical candidate is found, the structure
    /// links leading to or from the superclass are used instead.
    /// Returns null when the current class is unknown.
    /// </summary>
    public static async Task<List<AddItemClass>> DiscoverCandidatesAsync(
        ClassManager cm, int currentClass, bool newObjectWithoutLinks)
    {
        List<AddItemClass> result = [];
        // An unknown class returns null, which ShowWindow treats as nothing to show.
        var cls = await cm.GetClassAsync(currentClass);
        if (cls == null)
        {
            return null;
        }

        // Keyed by ClassId so a class reachable via several links is listed once.
        Dictionary<int, AddItemClass> lstClasses = new();

        // With no link combinations only the optional unlinked entry below can be produced.
        if (cls.LinkCombinations.Count > 0)
        {
            var hasHierarchical = false;
            foreach (LinkCombination lnk in cls.LinkCombinations)
            {
                // The branches form an else-if chain, so each link is handled by the first
                // matching case only; the structure link to the superclass is excluded here and
                // handled by the fallback.
                if (lnk.ParentClassId == cls.Id && lnk.ChildClassId != cls.SuperClassId)
                {
                    if (lnk.ClassType == ClassType.structure)
                    {
                        var child = await cm.GetClassAsync(lnk.ChildClassId);
                        if (child != null)
                        {
                            var cl = await DrillDownStructureClassAsync(cm, child);
                            foreach (Common.Objects.Seltavan.Class clsx in cl)
                            {
                                AddItemClass item = new()
                                {
                                    ClassId = clsx.Id,
                                    LnkType = 6,
                                    ClassName = clsx.DisplayName
                                };
                                // hasHierarchical is set only when a new id is added, so a class
                                // already listed as logical by an earlier link keeps LnkType 7 and
                                // does not count; the order of LinkCombinations can therefore
                                // change the result.
                                if (!lstClasses.ContainsKey(item.ClassId))
                                {
                                    hasHierarchical = true;
                                    lstClasses.TryAdd(item.ClassId, item);
                                }
                            }
                        }
                    }
                    else if (lnk.ClassType == ClassType.component)
                    {
                        var pnode = await cm.GetClassAsync(lnk.ChildClassId);
                        if (pnode != null)
                        {
                            // Each returned class is looked up again for its display name, and ids
                            // the manager cannot resolve are skipped.
                            List<Common.Objects.Seltavan.Class> lst = await pnode.GetHierarchyChildClassesAsync(cm, true);
                            for (var i = 0; i < lst.Count; i++)
                            {
                                var ls = await cm.GetClassAsync(lst[i].Id);
                                if (ls != null)
                                {
                                    AddItemClass item = new()
                                    {
                                        ClassId = lst[i].Id,
                                        LnkType = 7,
                                        ClassName = ls.DisplayName
                                    };
                                    // TryAdd keeps the first entry per id, so a class already
                                    // present as hierarchical stays 6 even if this component link
                                    // also reaches it.
                                    lstClasses.TryAdd(item.ClassId, item);
                                }
                            }
                        }
                    }
                }
                else if (lnk.ChildClassId == cls.Id && lnk.ClassType == ClassType.component)
                {
                    var pnode = await cm.GetClassAsync(lnk.ParentClassId);
                    if (pnode != null)
                    {
                        List<Common.Objects.Seltavan.Class> lst = await pnode.GetHierarchyChildClassesAsync(cm, true);
                        for (var i = 0; i < lst.Count; i++)
                        {
                            var ls = await cm.GetClassAsync(lst[i].Id);
                            if (ls != null)
                            {
                                AddItemClass item = new()
                                {
                                    ClassId = lst[i].Id,
                                    LnkType = 7,
                                    ClassName = ls.DisplayName
                                };
                                lstClasses.TryAdd(item.ClassId, item);
                            }
                        }
                    }
                }
                else if (lnk.ParentClassId == cls.SuperClassId && lnk.ClassType == ClassType.component)
                {
                    var pnode = await cm.GetClassAsync(lnk.ChildClassId);
                    if (pnode != null)
                    {
                        List<Common.Objects.Seltavan.Class> lst = await pnode.GetHierarchyChildClassesAsync(cm, true);
                        for (var i = 0; i < lst.Count; i++)
                        {
                            var ls = await cm.GetClassAsync(lst[i].Id);
                            if (ls != null)
                            {
                                AddItemClass item = new()
                                {
                                    ClassId = lst[i].Id,
                                    LnkType = 7,
                                    ClassName = ls.DisplayName
                                };
                                lstClasses.TryAdd(item.ClassId, item);
                            }
                        }
                    }
                }
                else if (lnk.ChildClassId == cls.SuperClassId && lnk.ClassType == ClassType.component)
                {
                    var pnode = await cm.GetClassAsync(lnk.ParentClassId);
                    if (pnode != null)
                    {
                        List<Common.Objects.Seltavan.Class> lst = await pnode.GetHierarchyChildClassesAsync(cm, true);
                        for (var i = 0; i < lst.Count; i++)
                        {
                            var ls = await cm.GetClassAsync(lst[i].Id);
                            if (ls != null)
                            {
                                AddItemClass item = new()
                                {
                                    ClassId = lst[i].Id,
                                    LnkType = 7,
                                    ClassName = ls.DisplayName
                                };
                                lstClasses.TryAdd(item.ClassId, item);
                            }
                        }
                    }
                }
            }

            // The fallback runs only when the first pass added no hierarchical candidate; unlike
            // DrillDownStructureClassAsync it does not add a class with no hierarchy children
            // itself.
            if (!hasHierarchical)
            {
                foreach (LinkCombination l in cls.LinkCombinations)
                {
                    // A structure link from the current class to its own superclass offers the
                    // superclass's hierarchy children as hierarchical candidates.
                    if (l.ParentClassId == cls.Id && l.ChildClassId == cls.SuperClassId && l.ClassType == ClassType.structure)
                    {
                        var child = await cm.GetClassAsync(l.ChildClassId);
                        if (child != null)
                        {
                            var lst = await child.GetHierarchyChildClassesAsync(cm, true);
                            for (var i = 0; i < lst.Count; i++)
                            {
                                var ls = await cm.GetClassAsync(lst[i].Id);
                                if (ls != null)
                                {
                                    AddItemClass item = new()
                                    {
                                        ClassId = lst[i].Id,
                                        LnkType = 6,
                                        ClassName = ls.DisplayName
                                    };
                                    lstClasses.TryAdd(item.ClassId, item);
                                }
                            }
                        }
                    }
                    else if (l.ParentClassId == cls.SuperClassId && l.ClassType == ClassType.structure)
                    {
                        var child = await cm.GetClassAsync(l.ChildClassId);
                        if (child != null)
                        {
                            var lst = await child.GetHierarchyChildClassesAsync(cm, true);
                            for (var i = 0; i < lst.Count; i++)
                            {
                                var x = await cm.GetClassAsync(lst[i].Id);
                                if (x != null)
                                {
                                    AddItemClass item = new()
                                    {
                                        ClassId = lst[i].Id,
                                        LnkType = 6,
                                        ClassName = x.DisplayName
                                    };
                                    lstClasses.TryAdd(item.ClassId, item);
                                }
                            }
                        }
                    }
                }
            }
        }

        // The unlinked entry for the current class itself is added whenever requested, independent
        // of any link combinations.
        if (newObjectWithoutLinks)
        {
            result.Add(new AddItemClass
            {
                ClassId = currentClass,
                LnkType = 0,
                ClassName = cls.DisplayName
            });
        }

        if (lstClasses.Count > 0)
        {
            result.AddRange(lstClasses.Values);
        }

        // Unlinked and linked entries are ordered together by NewObjectMenuComparer.
        result.Sort(new NewObjectMenuComparer());
        return result;
    }

    /// <summary>
    /// Returns the hierarchy children of c, or c alone when it has none, so a structure link to a
    /// leaf class still yields one candidate; a null manager or class gives an empty list.
    /// </summary>
    private static async Task<List<Common.Objects.Seltavan.Class>> DrillDownStructureClassAsync(ClassManager cm, Common.Objects.Seltavan.Class c)
    {
        List<Common.Objects.Seltavan.Class> lst = [];
        if (cm == null)
        {
            return lst;
        }

        if (c == null)
        {
            return lst;
        }

        lst = await c.GetHierarchyChildClassesAsync(cm, true);
        if (lst.Count == 0)
        {
            lst.Add(c);
        }

        return lst;
    }

    private Common.Objects.Seltavan.BasicObject _currentObject;

    private async Task ButtonClicked(Microsoft.AspNetCore.Components.Web.MouseEventArgs obj, AddItemClass a)
    {
        // Disabled items ignore clicks and leave the window open.
        if (a.Disabled)
        {
            return;
        }

        // Null when ShowWindow received no current object.
        var oldObjectKey = _currentObject?.GetKey();

        // Every flag starts off; only the link type changes HLink, CurObjAsParent or LogLink, so
        // an unlinked item (LnkType 0) sends all of them false.
        var command = new AddObject
        {
            Name = "AddObject",
            CurrentObject = oldObjectKey,
            Read = Empty,
            Write = Empty,
            ReadNewObj = Empty,
            WriteCurObj = Empty,
            ShowNewObjInView = false,
            GetLoglinks = false,
            GetHlinks = false,
            LinkClsName = Empty,
            CopyLinks = false,
            Foto = false,
            DarkMode = false,
            HLink = false,
            CurObjAsParent = false,
            LogLink = false
        };

        if (a.LnkType is 6)
        {
            command.HLink = true;
            command.CurObjAsParent = true;
        }
        else if (a.LnkType is 7)
        {
            command.LogLink = true;
        }

        // Returning here leaves the window open.
        var cm = StateProvider.GetClassManager();
        if (cm == null)
        {
            return;
        }

        var newObj = await cm.GetClassAsync(a.ClassId);
        if (newObj != null)
        {
            // The command carries the class Name, whereas the menu label uses DisplayName.
            command.ClassName = newObj.Name;
            // The custom TypeConverter is registered so JsonSerializer uses it for the types it
            // handles while writing the command.
            var jsonCode = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new Common.Objects.Seltavan.TypeConverter() }
            };
            var genericCommand = JsonSerializer.Serialize(command, jsonCode);
            ExecuteScriptArgs args = new()
            {
                Sender = _currentObject,
                Generic = genericCommand
            };
            // Without a current object no command is executed, yet the window still closes below;
            // when there is one, the user switch runs before the command is executed.
            if (_currentObject != null)
            {
                await PririDex.SharedComponents.HelpFunctions.SwitchUserHelper.ExecuteSwitchUserAsync(StateProvider, _profileCardModel);
                await StateProvider.ExecuteCommandAsync(_currentObject, args);
            }

            // Reached only when the class was found, so a click on an unresolvable class leaves
            // the window open.
            if (_baseWindow != null)
            {
                _baseWindow.IsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Target of ShowWindow's visibility changes; while null, ShowWindow returns at once and
    /// ButtonClicked never hides anything.
    /// </summary>
    private SmModalWindow _baseWindow;

    /// <summary>
    /// One menu entry: LnkType is 0 for the unlinked entry, 6 for hierarchical and 7 for logical,
    /// and Disabled is set by ShowWindow from the class manager's availability.
    /// </summary>
    public class AddItemClass
    {
        public int ClassId { get; set; }

        public int LnkType { get; set; }

        public string ClassName { get; set; } = Empty;

        public bool Disabled { get; set; }
    }

    private ProfileCardModel _profileCardModel;

    /// <summary>
    /// Backing field for ActiveTabIndex, written directly by ShowWindow to skip the setter's
    /// render.
    /// </summary>
    private int _activeTabIndex;
}
