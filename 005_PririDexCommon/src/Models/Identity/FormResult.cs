/*
 * Success flag plus error texts; the array starts empty, not null.
 */
#nullable disable
namespace PririDex.Common.Models.Identity;

public class FormResult
{
    public bool Succeeded { get; set; }
    public string[] ErrorList { get; set; } = [];
}
