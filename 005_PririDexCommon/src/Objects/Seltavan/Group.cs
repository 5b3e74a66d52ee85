/*
 * Holds a group's id, -1 by default, its name and a flag.
 */
namespace PririDex.Common.Objects.Seltavan;

public class Group
{
    public int Id { get; set; } = -1;
    public string? Name { get; set; }
    public bool IstMandant { get; set; }
}
