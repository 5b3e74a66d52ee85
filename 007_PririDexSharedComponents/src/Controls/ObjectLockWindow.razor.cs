/*
 * Shows a window with the lock held on one object, named by a class id and an object id.
 * ShowDialog stores both ids, fetches the lock information with the user's URL-encoded token, and
 * makes the window visible only when a result comes back. After each render, if the window is
 * visible but has no lock information, the same request runs again, and a null result hides the
 * window. The accept button hides the window and sets both ids to 0.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using System.Linq.Expressions;
using System.Web;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;

namespace PririDex.SharedComponents.Controls;

public partial class ObjectLockWindow
{
    /// <summary>
    /// Both ids start at -1 and are set to 0 whenever the window is hidden. They go unchanged into
    /// the request path.
    /// </summary>
    private int _ClassId = -1;
    private int _ObjectId = -1;
    private ObjectLockInformation? LockInformation { get; set; } = null;

    private string WidthStyle
    {
        get
        {
            return "100%";
        }
    }

    private string HeightStyle
    {
        get
        {
            return "100%";
        }
    }

    [Inject] private IAccountManagement StateProvider { get; set; }
    [Inject] private IImageCacheService ImageCacheService { get; set; }
    [Inject] private IHelperService HelperService { get; set; }
    [Inject] private ICameraService CameraService { get; set; }
    [Inject] private SplashScreenHandler Splash { get; set; }
    [Inject] private MemoryLogger Logger { get; set; }
    [Inject] private ThemeFactory ThemesFactory { get; set; }
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject] private ClipboardService ClipboardService { get; set; }
    [Inject] private BasicObjectManager Bom { get; set; }
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject] private IJSRuntime Js { get; set; }

    private bool IsVisible { get; set; } = false;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The request runs only while the window is visible and has no lock information, so
        // renders after a successful fetch make no request.
        if(LockInformation == null && IsVisible)
        {
            // For class 3 and object 17 the path is HandleObject/GetObjectLock/3/17?token=
            // followed by the encoded token.
            string fetchUrl = "HandleObject/GetObjectLock/" + _ClassId + "/" + _ObjectId + "?token=" +
                  HttpUtility.UrlEncode(StateProvider.GetTokenId());

            FetchData<ObjectLockInformation> fetchData = new(nameof(ObjectLockInformation));
            LockInformation = await fetchData.FetchDataObjectGet(fetchUrl, null, StateProvider.GetHttpClient());

            if (LockInformation == null)
            {
                _ClassId = 0;
                _ObjectId = 0;
                IsVisible = false;
            }
            
            // A re-render is requested in both branches, so the window either shows the fetched
            // information or disappears.
            await InvokeAsync(StateHasChanged);
        }
        
        await base.OnAfterRenderAsync(firstRender);
    }

    public async Task ShowDialog(int classId, int objectId)
    {
        _ClassId = classId;
        _ObjectId = objectId;

        string fetchUrl = "HandleObject/GetObjectLock/" + _ClassId + "/" + _ObjectId + "?token=" +
                          HttpUtility.UrlEncode(StateProvider.GetTokenId());

        FetchData<ObjectLockInformation> fetchData = new(nameof(ObjectLockInformation));
        LockInformation = await fetchData.FetchDataObjectGet(fetchUrl, null, StateProvider.GetHttpClient());

        // On a null result the window stays hidden, but the ids keep the values passed in.
        if (LockInformation != null)
        {
            IsVisible = true;
            await InvokeAsync(StateHasChanged);
        }
    }
    
    /// <summary>
    /// Only visibility and the ids change here. The lock information field keeps its last value.
    /// </summary>
    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        _ClassId = 0;
        _ObjectId = 0;
        IsVisible = false;
        await InvokeAsync(StateHasChanged);
    }
}
