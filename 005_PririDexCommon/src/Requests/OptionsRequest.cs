using PririDex.Common.Models.DisplaySettings;

namespace PririDex.Common.Requests;

/// <summary>The user's options to read (GetOptions) or to store (SetOptions).</summary>
public class OptionsRequest : SeltavanApiRequest
{
    public OptionModel? Options { get; set; }
}

/// <summary>Answers with the request, its Options filled from the store.</summary>
public class OptionsResponse
{
    public OptionsRequest? Request { get; set; }
}
