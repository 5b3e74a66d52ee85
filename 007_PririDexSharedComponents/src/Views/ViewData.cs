/*
 * Plain data holder pairing a numeric identifier with a view name.
 */
namespace PririDex.SharedComponents.Views;

public class ViewData
{
    public int         Id    { get; set; }
    public string      Name  { get; set; } = string.Empty;
}
