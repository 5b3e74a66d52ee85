/*
 * Couples a Telerik combo box of class names with a ClassTree so that picking a class in either
 * one updates the other. On initialization the combo list is filled from the class manager: first
 * the display names of the super classes with Type 1, then their descendants, depth-first. Setting
 * Role drives the tree's name search and resolves SelectedClass by display name. A tree selection
 * raises SelectedClassChanged and writes Role back with the tree search switched off, so the two
 * components do not call each other in a loop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Tree;

public partial class ClassComboBox : ComponentBase
{

    #region variables

    #region private

    /// <summary>
    /// Component references that stay null until rendered, which is why the Role setter checks
    /// _classTree before searching.
    /// </summary>
    private ClassTree? _classTree;
    private TelerikComboBox<string, string>? _comboBox;

    #endregion

    #endregion

    #region locale

    /// <summary>
    /// Holds display names only, so every way back from the combo to a class goes by name.
    /// </summary>
    private List<string> ComboBoxData { get; set; } = new List<string>();
        
    #endregion
        
    #region parameter

    [Parameter]
    public EventCallback<Class> SelectedClassChanged { get; set; }
    
    public Class SelectedClass { get; set; } = null;

    private string _role = string.Empty;
    /// <summary>
    /// Cleared only while a tree selection writes Role, so the setter does not send the name back
    /// to the tree that produced it.
    /// </summary>
    private bool _doFindClassByName = true;
    private string Role
    {
        get
        {   
            return _role;
        }
        set
        {
            _role = value;
            // Runs a substring search in the tree, which selects the first match, expands its
            // ancestors and may raise the tree's own selection event.
            if (!string.IsNullOrEmpty(_role) && _doFindClassByName && _classTree !=null)
            {
                _classTree.FindClassByName(_role);
            }
            if (string.IsNullOrEmpty(_role))
            {
                SelectedClass = null;
            }
            else
            {
                // An existing SelectedClass is kept. The lookup by exact display name runs only
                // when none is set, takes the first class in AllClasses with that name, and leaves
                // SelectedClass null if none matches.
                if (SelectedClass == null)
                {
                    var cm = StateProvider.GetClassManager();
                    
                    if (cm != null)
                    {
                        for (int i = 0; i < cm.AllClasses.Count; i++)
                        {
                            if (cm.AllClasses[i].DisplayName == _role)
                            {
                                SelectedClass = cm.AllClasses[i];
                                break;
                            }
                        }
                    }    
                }
                
            }
        }
    }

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
        
    #region public methods
        
    #endregion

    #region protected methods

    protected override async Task OnInitializedAsync() 
    {
       var cm = StateProvider.GetClassManager();
       if (cm != null)
       {
           var lst = cm.GetSuperClasses();
            
           // Root names are all added before any descendants, so with roots A and B the list reads
           // A, B, then A's subtree, then B's subtree.
           for (int i = 0; i < lst.Count; i++)
           {
               if (lst[i].Type == 1)
               {
                   ComboBoxData.Add(lst[i].DisplayName);
               }
           }
           
           for (int i = 0; i < lst.Count; i++)
           {
               if (lst[i].Type == 1)
               {
                   await AddClass(lst[i],cm);
               }
           }
       }
    }

    #endregion
        
    #region public methods

    

    /// <summary>
    /// Resolves the id through the class manager and routes it through Role, so the tree search and
    /// SelectedClass lookup run as they do for a typed name. An unknown id leaves everything
    /// unchanged.
    /// </summary>
    public async Task SelectClassAsync(int classId)
    {
        var cm = StateProvider.GetClassManager();
        if (cm != null)
        {
            var c = await cm.GetClassAsync(classId);
            if (c != null)
            {
                Role = c.DisplayName;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
    #endregion
        
    #region private methods

    /// <summary>
    /// Appends each child's name and recurses into it before moving to the next sibling, giving a
    /// pre-order listing of the subtree below c.
    /// </summary>
    private async Task AddClass(Class c, ClassManager cm)
    {
        var lst = await c.GetHierarchyChildClassesAsync(cm, false);
        for (int j = 0; j < lst.Count; j++)
        {
            ComboBoxData.Add(lst[j].DisplayName);
            await AddClass(lst[j],cm);
        }
    }
    #endregion

    /// <summary>
    /// Handles a selection coming from the tree: it stores and forwards the class first, then
    /// updates the combo text only if the name is one of the listed entries.
    /// </summary>
    private async Task ClassTree_SelectionChanged(Class obj)
    {
        SelectedClass = obj;

        if (SelectedClassChanged.HasDelegate)
        {
            await this.SelectedClassChanged.InvokeAsync(obj);
        }
        for (int i = 0; i < ComboBoxData.Count; i++)
        {
            if (ComboBoxData[i] == obj.DisplayName)
            {
                // The finally restores the flag even if the Role setter throws, so later typed
                // input still reaches the tree.
                try
                {
                    _doFindClassByName = false;
                    Role = obj.DisplayName;
                }
                finally
                {
                    _doFindClassByName = true;
                }
                
                _comboBox?.Close();
                break;
            }
        }
    }
    
}
