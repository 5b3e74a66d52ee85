using PririDex.Common.DisplaySettings;

namespace PririDex.Common.Requests;

/// <summary>Loads (ViewName only) or saves the docking layout of a view.</summary>
public class SaveDockingStateRequest : SeltavanApiRequest
{
    public string? ViewName { get; set; }
    public ViewDockState? DockState { get; set; }
}

/// <summary>"OK" or "ERROR", with the loaded layout.</summary>
public class SaveDockingStateResponse
{
    public string? Result { get; set; }
    public ViewDockState? DockState { get; set; }
}

/// <summary>Loads (ViewName only) or saves the planning state of a view, as base64 text.</summary>
public class SavePlanningStateRequest : SeltavanApiRequest
{
    public string? ViewName { get; set; }
    public string? PlanningStateBase64 { get; set; }
}

public class SavePlanningStateResponse
{
    public string? Result { get; set; }
    public string? PlanningStateBase64 { get; set; }
}

/// <summary>Loads (ViewName only) or saves the profile card flyout state of a view, as base64 text.</summary>
public class SaveProfileCardFlyoutStateRequest : SeltavanApiRequest
{
    public string? ViewName { get; set; }
    public string? FlyoutStateBase64 { get; set; }
}

public class SaveProfileCardFlyoutStateResponse
{
    public string? Result { get; set; }
    public string? FlyoutStateBase64 { get; set; }
}

/// <summary>Reads the scheduler settings stored for a view.</summary>
public class SchedulerSettingsRequest : SeltavanApiRequest
{
    public string? ViewName { get; set; }
}
