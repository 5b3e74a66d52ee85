/*
 * Detects quick swipes on touch screens and reports their direction through OnSwipe. The wrapper
 * div records where and when the first touch began, then on touch end compares that with the first
 * changed touch. From this it computes horizontal and vertical speeds in pixels per millisecond. A
 * swipe is reported only when at least one speed reaches SwipeThreshold and the two speeds differ
 * by at least VelocityThreshold. While IsActive is false, both handlers ignore touches.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Microsoft.JSInterop;
using PririDex.Common.Infrastructure;
using Microsoft.AspNetCore.Components.Web;

#nullable enable
namespace PririDex.SharedComponents.Controls;

public class SwipeControl : ComponentBase
{

    [Parameter] public string Class { get; set; } = string.Empty;
    [Parameter] public string Style { get; set; } = string.Empty;
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public EventCallback<SwipeEventArgs> OnSwipe { get; set; }
    /// <summary>
    /// Minimum speed on an axis, in CSS pixels per millisecond; at 0.70, a 140 pixel move within
    /// 200 ms qualifies.
    /// </summary>
    [Parameter] public double SwipeThreshold { get; set; } = 0.70;
    /// <summary>
    /// Used as the minimum gap between the horizontal and vertical speeds, which rejects roughly
    /// diagonal moves whose two speeds are close.
    /// </summary>
    [Parameter] public double VelocityThreshold { get; set; } = 0.50;
    [Parameter] public bool IsActive { get; set; } = true;

    /// <summary>
    /// Holds the start touch and its time, written by MainTouchStart and read by MainTouchEnd.
    /// </summary>
    private (TouchPoint, DateTime) _startPoint;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", $"sm-swipe-control {Class}");
        __builder.AddAttribute(2, "style", Style);
        __builder.AddAttribute<TouchEventArgs>(3, "ontouchstart", 
            EventCallback.Factory.Create<TouchEventArgs>(this, MainTouchStart));
        __builder.AddAttribute<TouchEventArgs>(4, "ontouchend", 
            EventCallback.Factory.Create<TouchEventArgs>(this, MainTouchEnd));
        __builder.AddContent(5, ChildContent);
        __builder.CloseElement();
    }

    private void MainTouchStart(TouchEventArgs t)
    {
        if (!IsActive || t.TargetTouches.Length == 0)
        {
            return;
        }

        // Only the first touch on the element is tracked, and any extra fingers are ignored.
        _startPoint.Item1 = t.TargetTouches[0];

        _startPoint.Item2 = DateTime.Now;
    }

    private async Task MainTouchEnd(TouchEventArgs t)
    {
        if (!IsActive || t.ChangedTouches.Length == 0)
        {
            return;
        }

        var endPoint = t.ChangedTouches[0];
        // The difference is start minus end, so a negative diffX means the finger moved right. A
        // negative diffY means it moved down, since client Y grows downward.
        var diffX = _startPoint.Item1.ClientX - endPoint.ClientX;
        var diffY = _startPoint.Item1.ClientY - endPoint.ClientY;
        
        var timeDiff = DateTime.Now - _startPoint.Item2;
        var velocity = Math.Abs(diffX / timeDiff.TotalMilliseconds);
        
        var velocityY = Math.Abs(diffY / timeDiff.TotalMilliseconds);

        var thresold = SwipeThreshold;

        // A zero time span gives infinity for any nonzero distance, so such events are dropped.
        // Zero distance over zero time gives NaN, which fails every comparison below, so nothing
        // is raised.
        if (double.IsInfinity(velocity) || 
            double.IsInfinity(velocityY))
        {
            return;
        }

        if (velocity < thresold && velocityY < thresold)
        {
            return;
        }

        // Example: moving from x 300 to x 100 and from y 200 to y 190 in 200 ms gives speeds of
        // 1.0 and 0.05. The gap of 0.95 passes 0.50, and diffX of 200 is positive, so Left is
        // raised.
        if (Math.Abs(velocity - velocityY) < VelocityThreshold)
        {
            return;
        }
        
        if (velocity >= thresold)
        {
            if (diffX < 0)
            {
                if (OnSwipe.HasDelegate)
                {
                    await OnSwipe.InvokeAsync(new SwipeEventArgs
                    {
                        Direction = SwipeDirection.Right,
                    });
                }
            }
            else
            {
                if (OnSwipe.HasDelegate)
                {
                    await OnSwipe.InvokeAsync(new SwipeEventArgs
                    {
                        Direction = SwipeDirection.Left,
                    });
                }
            }
        }

        // This is checked independently of the horizontal case. For example, speeds of 2.0 and 0.8
        // both reach 0.70 and differ by 1.2, so one gesture raises both a horizontal and a
        // vertical event.
        if (velocityY >= thresold)
        {
            if (diffY < 0)
            {
                if (OnSwipe.HasDelegate)
                {
                    await OnSwipe.InvokeAsync(new SwipeEventArgs
                    {
                        Direction = SwipeDirection.Down,
                    });
                }
            }
            else
            {
                if (OnSwipe.HasDelegate)
                {
                    await OnSwipe.InvokeAsync(new SwipeEventArgs
                    {
                        Direction = SwipeDirection.Up,
                    });
                }
            }
        }
    }

    [Inject] private IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject] private IHelperService HelperService { get; set; } = default!;
    [Inject] private ICameraService CameraService { get; set; } = default!;
    [Inject] private SplashScreenHandler Splash { get; set; } = default!;
    [Inject] private MemoryLogger Logger { get; set; } = default!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject] private ClipboardService ClipboardService { get; set; } = default!;
    [Inject] private BasicObjectManager Bom { get; set; } = default!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
}
