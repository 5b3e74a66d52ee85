using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Communication;

/// <summary>Stores the tree settings of one view for the token's user.</summary>
public class SaveTreeSettingsRequest : SeltavanApiRequest
{
    public TreeSetting? TreeSetting { get; set; }
}

/// <summary>The save reports its outcome through the envelope's status code and message.</summary>
public class SaveTreeSettingsResponse
{
}

/// <summary>Reads the tree settings of a view (and class) for the token's user.</summary>
public class LoadTreeSettingsRequest : SeltavanApiRequest
{
    public string? ViewName { get; set; }
    public int? ClassId { get; set; }
}

public class LoadTreeSettingsResponse
{
    public TreeSetting TreeSetting { get; set; } = new();
}
