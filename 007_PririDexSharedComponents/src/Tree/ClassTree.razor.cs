/*
 * Builds and shows a tree of classes taken from the account's class manager, and reports the
 * chosen class to the parent through SelectedClassChanged. After a render finds the tree empty,
 * every super class with Type 1 becomes a root. AddItemToData then fills each subtree depth first
 * and keeps each sibling list sorted. Both selection in the tree and FindClassByName go through
 * the SelectedItems setter. That setter looks up the class behind the first selected item and
 * raises the callback. A search also expands every ancestor of its first match so the match can be
 * seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririDex.Common.DisplaySettings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.NavBar;

namespace PririDex.SharedComponents.Tree;


public partial class ClassTree : SeltavanComponentBase ,IAsyncDisposable
{
    #region variables
    #region private
    /// <summary>
    /// FindClassByName returns at once while this is null, so a search before the view exists
    /// selects nothing.
    /// </summary>
    private TelerikTreeView? _treeView;
    /// <summary>
    /// Set while the tree is being built, so renders that happen during its awaits don't start a
    /// second build into the same list.
    /// </summary>
    private bool _isBuildingTree;
    #endregion
    #endregion

    #region locale
    /// <summary>
    /// Root nodes only; each root carries its whole subtree in Children.
    /// </summary>
    private List<TreeItem> HierarchicalData { get; set; } = new List<TreeItem>();

    private IEnumerable<object> _selectedItems = new List<object>();
   
    private IEnumerable<object> ExpandedItems { get; set; } = new List<TreeItem>();

    #endregion

    #region parameter
    
    /// <summary>
    /// Only the first selected item counts. When a parent listens, its Id is looked up in the class
    /// manager and the matching class is sent to the callback without awaiting it. A missing
    /// manager or class, or an empty selection, raises nothing.
    /// </summary>
    private IEnumerable<object> SelectedItems
    {
        get {
            return _selectedItems;
        }
        set {
            _selectedItems = value;

            object? selectedItem = _selectedItems.FirstOrDefault();
            if (SelectedClassChanged.HasDelegate)
            {
                if (selectedItem is TreeItem treeItem)
                {
                    
                    var cm = StateProvider.GetClassManager();
                    if (cm != null)
                    {
                        var fClass = cm.GetClass(treeItem.Id);
                        if (fClass != null)
                        {
                            SelectedClassChanged.InvokeAsync(fClass);
                        }
                    }
                }
            }

        }
    }
    
    [Parameter]
    public EventCallback<Class> SelectedClassChanged { get; set; }
    #endregion
    #region injection

    [Inject] 
    private IAccountManagement? StateProvider { get; set; } = null;
    [Inject] 
    private IImageCacheService? ImageCacheService { get; set; } = null;
    [Inject] 
    private IHelperService? HelperService { get; set; } = null;
    [Inject] 
    private ICameraService? CameraService { get; set; } = null;
    [Inject] 
    private SplashScreenHandler? Splash { get; set; } = null;
    [Inject] 
    private MemoryLogger? Logger { get; set; } = null;
    [Inject] 
    private ThemeFactory? ThemesFactory { get; set; } = null;
    [Inject] 
    private MandantSelectionWindowsHandler? MandantSelectionWindowsHandling { get; set; } = null;

    [Inject] 
    private OptionsWindowHandler? OptionsWindowHandling { get; set; } = null;
    [Inject] 
    private ClipboardService ClipboardService { get; set; }
    [Inject] 
    private BasicObjectManager? Bom { get; set; } = null;
    
    [Inject] 
    private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject] 
    private IJSRuntime Js { get; set; }
    
    
    #endregion
    /// <summary>
    /// Runs after any render while the tree is empty and not already being built. If no Type 1
    /// super class exists, the list stays empty and the build is tried again on each later render.
    /// </summary>
    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if (HierarchicalData.Count == 0 && !_isBuildingTree)
        {
            var cm = StateProvider.GetClassManager();
            if (cm != null)
            {
                var lst = cm.GetSuperClasses();
            
                _isBuildingTree = true;
                try
                {
                    foreach (var baseItem in lst)
                    {
                        // Only super classes with Type 1 become roots here; other super classes
                        // are not added as roots by this loop.
                        if(baseItem.Type == 1){
                            await AddItemToData(null,baseItem,cm);
                        }
                    }
                }
                finally
                {
                    // Cleared even if building throws, so a later render can try again.
                    _isBuildingTree = false;
                }
                // Roots are added outside the normal event flow, so a render is asked for
                // explicitly to show the finished tree.
                await InvokeAsync(StateHasChanged);
            }
        }
    }


    /// <summary>
    /// Builds the node for child and, recursively, all of its hierarchy children before attaching
    /// it. A null parent makes the node a root in HierarchicalData. Otherwise the node gets a back
    /// link to parent, is added to parent's Children, and parent is marked HasChildren.
    /// </summary>
    private async Task AddItemToData(TreeItem? parent, Class child, ClassManager cm)
    {
        var trChild = new TreeItem
        {
            ClassId = child.Id,
            Text = child.DisplayName,
            Id = child.Id
                };
        
        var lst = await child.GetHierarchyChildClassesAsync(cm, false);
        foreach (var item in lst)
        {
            await AddItemToData(trChild,item,cm);
        }

        // The list that received the node is sorted again after every insert, so sibling order
        // always follows ClassTreeComparer.
        var comparer = new ClassTreeComparer(cm);
        if (parent == null)
        {
            if (trChild.Children.Count > 0)
            {
                trChild.HasChildren = true;
            }
            HierarchicalData.Add(trChild);
            HierarchicalData.Sort(comparer);
        }
        else
        {
            trChild.Parent = parent;
            parent.Children.Add(trChild);
            parent.HasChildren = true;
            parent.Children.Sort(comparer);
        }
        
    }
    
    /// <summary>
    /// Fills the three ref outputs with the class's open icon, its image URL at the tree icon size,
    /// and its display name. If the class manager or the class can't be found, the caller's values
    /// stay as they were.
    /// </summary>
    private void GetImageUrl(TreeItem tr,ref string imageUrl,ref string className,ref string iconOpen)
    {
        var cm = StateProvider.GetClassManager();
        if (cm != null)
        {
            var c = cm.GetClass(tr.ClassId);
            if (c != null)
            {
                iconOpen = c.IconOpen;
                imageUrl =  MenuLoader.GetImageUrl(ImageCacheService, StateProvider,
                    SmGridHelper.GetTreeIconSize(StateProvider), c.IconOpen);
                className = c.DisplayName;
            }
        }
    }
    /// <summary>
    /// Searches the whole tree for names containing searchValue. If several match, only the first
    /// found is selected, and no match clears the selection.
    /// </summary>
    public void FindClassByName(string searchValue)
    {
        if (_treeView == null)
        {
            return;
        }

        List<TreeItem> foundClasses = new List<TreeItem>();
        FindClassByName(null, searchValue, ref foundClasses);

        if (foundClasses.Count == 1)
        {
            SelectedItems = foundClasses;
        }
        else if (foundClasses.Count > 1)
        {
            SelectedItems = new List<object>() { foundClasses[0] };
        }
        else
        {
            SelectedItems = new List<object>();
        }

        // The setter above has already raised SelectedClassChanged for a match, so with a listener
        // the callback is raised again below.
        if (foundClasses.Count > 0)
        {
            var cm = StateProvider.GetClassManager();
            if (cm != null)
            {
                List<TreeItem> parentsToExpand = new List<TreeItem>();
                FindParents(foundClasses[0],ref parentsToExpand);
                // Replaces any earlier expanded set with just the ancestors of the first match.
                ExpandedItems = parentsToExpand;
                
                var c = cm.GetClass(foundClasses[0].ClassId);
                if (c != null)
                {
                    if (SelectedClassChanged.HasDelegate)
                    {
                        SelectedClassChanged.InvokeAsync(c);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks Parent links upward, adding ancestors nearest first: for C under B under A, calling
    /// with C gives [B, A].
    /// </summary>
    private void FindParents(TreeItem child, ref List<TreeItem> foundParents)
    {
        if (child.Parent != null)
        {
            foundParents.Add(child.Parent);
            FindParents(child.Parent,ref foundParents);
        }
    }
    /// <summary>
    /// Pre-order search: each node is tested before its descendants, so the first entry in
    /// foundClass is the first match in the tree's sorted order. A null tr starts at the roots.
    /// </summary>
    private void FindClassByName(TreeItem? tr, string searchValue,ref List<TreeItem> foundClass)
    {
        
        var cm = StateProvider.GetClassManager();
        if (cm == null)
        {
            return;
        }
        if (tr == null)
        {
            for (int i = 0; i < HierarchicalData.Count; i++)
            {
                // Upper-casing both sides and then comparing ordinally makes the match
                // case-insensitive. An empty searchValue gives index 0, so it matches every node.
                if (HierarchicalData[i].Text.ToUpper().IndexOf(searchValue.ToUpper(), StringComparison.Ordinal) > -1)
                {
                    foundClass.Add(HierarchicalData[i]);
                }
                if (HierarchicalData[i].HasChildren)
                {
                    FindClassByName(HierarchicalData[i], searchValue, ref foundClass);
                }
            }
        }
        else
        {
            for (int i = 0; i < tr.Children.Count; i++)
            {
                if (tr.Children[i].Text.ToUpper().IndexOf(searchValue.ToUpper(), StringComparison.Ordinal) > -1)
                {
                    foundClass.Add(tr.Children[i]);
                }

                if (tr.Children[i].HasChildren)
                {
                    FindClassByName(tr.Children[i], searchValue, ref foundClass);
                }
            }
        }
    
    }
    /// <summary>
    /// One tree node, holding the class id twice (Id and ClassId are both set from the class's Id),
    /// a link back to its parent, and its sorted children.
    /// </summary>
    public class TreeItem
    {
        public int Id { get; set; } = 0;

        public string Text { get; set; } = string.Empty;

        public TreeItem? Parent { get; set; } = null;

        public List<TreeItem> Children { get; set; } = new List<TreeItem>();

        public bool HasChildren { get; set; } = false;
        public int ClassId { get; set; } = 0;

        /// <summary>
        /// The class id as text, e.g. ClassId 42 gives "42".
        /// </summary>
        public string Key
        {
            get
            {
                return $"{ClassId}";
            }
        }

    }
}
