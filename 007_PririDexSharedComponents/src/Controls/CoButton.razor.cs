/*
 * Code-behind for a button built on a Telerik button that scales its icon, margins and inline
 * style from the numeric Height and Width. GetIconSizeAsInt maps Height onto one of four icon
 * sizes (16, 24, 32, 48), and GetImageUrl passes that size to MenuLoader to get icon URLs.
 * OnParametersSet calls UpdateUi, so ControlStyle is rebuilt whenever parameters change. Clicks
 * are passed on to the OnClick callback, and FocusAsync uses the Telerik button reference once it
 * is set.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;


namespace PririDex.SharedComponents.Controls;

public partial class CoButton
{
    /// <summary>
    /// Reference to the underlying Telerik button; while it is null, FocusAsync completes at once
    /// without focusing anything.
    /// </summary>
    private TelerikButton? _MainControl;
    private string StyleIdHover => StyleId + ":hover";
    /// <summary>
    /// Example: Width 120 yields "120px".
    /// </summary>
    private string CWidth => (this.Width.ToString() ?? "10") + "px";
    private string CHeight => (this.Height.ToString() ?? "10") + "px";

    [Parameter]
    public TelerikTabStrip? TabRef { get; set; }

    [Parameter]
    public IconPosition ButtonIconPosition { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    [Parameter]
    public int? TabIndex { get; set; }

    protected override void OnParametersSet()
    {
        // Style is rebuilt before the base call, so the new Width and Height are applied on every
        // parameter update.
        UpdateUi();
        base.OnParametersSet();
    }

    private async Task OnClickHandler(MouseEventArgs e)
    {
        await OnClick.InvokeAsync(e);
    }
    private string GetImageUrl(string name)
    {
        string imageUrl = string.Empty;
        int iconSize = GetIconSizeAsInt();
        // The check ignores case because of ToUpper, so "a.ico" and "A.ICO" both use GetImageUrl
        // and every other name uses GetSpecialImageUrl. Both calls receive the size chosen from
        // Height.
        if(name.ToUpper().EndsWith(".ICO"))
        {
            imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, iconSize, name); //do not remove
        }
        else
        {
            imageUrl = MenuLoader.GetSpecialImageUrl(ImageCacheService, StateProvider, iconSize, name); //do not remove
        }

        return imageUrl;
    }

    private string GetRightMargin()
    {
        // A margin only applies when the icon sits on the right and imageBase64 has content.
        // Example: a right icon with Height 30 gives "16px".
        if(ButtonIconPosition != IconPosition.Right)
            return "0px";
        if(string.IsNullOrEmpty(imageBase64))
            return "0px";

        string retVal = "8px";
        //16px height, 16px width
        if(Height >= 26 && Height < 32)
        {
            //24px height, 24px width
            retVal = "16px";
        }
        else if(Height >= 32 && Height < 48)
        {
            //32px height, 32px width
            retVal = "19px";
        }
        else if(Height >= 48)
        {
            //48px height, 48px width
            retVal = "27px";
        }

        return retVal;
    }
    private string GetLeftMargin()
    {
        // Mirrors GetRightMargin for a left icon, with the same Height thresholds and values.
        if(ButtonIconPosition != IconPosition.Left)
            return "0px";
        if(string.IsNullOrEmpty(imageBase64))
            return "0px";

        string retVal = "8px";
        //16px height, 16px width
        if(Height >= 26 && Height < 32)
        {
            //24px height, 24px width
            retVal = "16px";
        }
        else if(Height >= 32 && Height < 48)
        {
            //32px height, 32px width
            retVal = "19px";
        }
        else if(Height >= 48)
        {
            //48px height, 48px width
            retVal = "27px";
        }
        return retVal;
    }
    private string GetIconSize()
    {
        return GetIconSizeAsInt().ToString() + "px";
    }
    private int GetIconSizeAsInt()
    {
        // A Height below 26, including zero or a negative value, keeps 16. Heights 26–31 give 24,
        // 32–47 give 32, and 48 or more give 48. Example: Height 40 gives 32, so GetIconSize
        // returns "32px".
        int retVal = 16;
        //16px height, 16px width
        if(Height >= 26 && Height < 32)
        {
            //24px height, 24px width
            retVal = 24;
        }
        else if(Height >= 32 && Height < 48)
        {
            //32px height, 32px width
            retVal = 32;
        }
        else if(Height >= 48)
        {
            //48px height, 48px width
            retVal = 48;
        }
        return retVal;
    }
    private string GetTextColor()
    {
        // Falls back to the raw Color when GetOptions or GetReadableTextColor returns null.
        return StateProvider.GetOptions()?.GetReadableTextColor(ThemesFactory, Color, null) ?? Color;
    }
    private string GetIconPositionClass()
    {
        // An unlisted IconPosition value falls back to left placement.
        return ButtonIconPosition switch
        {
            IconPosition.Left => "icon-left",
            IconPosition.Right => "icon-right",
            IconPosition.Center => "icon-center",
            _ => "icon-left"
        };
    }
    private string GetTextPositionValue()
    {
        // An unlisted TextPosition value falls back to "flex-start", matching the left default.
        return ButtonTextPosition switch
        {
            TextPosition.Left => "flex-start",
            TextPosition.Right => "flex-end",
            TextPosition.Center => "center",
            _ => "flex-start"
        };
    }

    public Task FocusAsync()
    {
        // The ValueTask from the Telerik button is converted to a Task.
        return _MainControl?.FocusAsync().AsTask() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Public so callers can refresh the style outside a parameter change. Example: Width 100 and
    /// Height 30 give "width:100px; height:30px; margin: 0px;".
    /// </summary>
    public void UpdateUi()
    {
        // Width and Height both get "px" appended.
        ControlStyle = $"width:{Width}px; height:{Height}px; margin: 0px;";
        this.StateHasChanged();
    }
}
