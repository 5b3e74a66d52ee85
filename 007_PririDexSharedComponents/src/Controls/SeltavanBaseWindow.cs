/*
 * A base window whose visibility setter stores the flag, switches off the account manager's
 * waiting indicator when the window becomes visible, and asks for a re-render.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common.Identity;

namespace PririDex.SharedComponents.Controls;

public class SeltavanBaseWindow : PririDex.SharedComponents.Core.SeltavanComponentBase
{
    [Inject]
    public IAccountManagement StateProvider { get; set; }
    private bool _isVisible;

    public SeltavanBaseWindow(IAccountManagement stateProvider)
    {
    }

    protected SeltavanBaseWindow()
    {
    }

    public virtual bool IsVisible
    {
        get { return _isVisible; }
        set
        {
            _isVisible = value;
            if (StateProvider is not null && _isVisible && StateProvider.ShowWaitingIndicator)
            {
                StateProvider.ShowWaitingIndicator = false;
            }
            // InvokeAsync runs StateHasChanged on the component's dispatcher, so the setter can be
            // called off the render thread; the task is not awaited.
            InvokeAsync(StateHasChanged);
        }
    }
}
