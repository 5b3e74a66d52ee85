/*
 * Language data response with a hash string that defaults to empty.
 */
using PririDex.Common.Objects.Language;

namespace PririDex.Common.Requests;

public class GetLanguageDataResponse
{
    public LanguageData? LanguageData { get; set; }
    public string Hash { get; set; } = string.Empty;
}
