/*
 * Class rights payload: an admin flag, groups, a token, per-class rights values, and per-class
 * locks that forbid add-as-copy or new-menu actions.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

public class ClassRightsResponse
{
    public bool IsAdmin { get; set; }
    public List<Group> Groups { get; set; }
    public string? Token { get; set; }
    /// <summary>
    /// Rights and ClassLocks start as empty lists, but Groups starts as null.
    /// </summary>
    public List<ClassRightEntry> Rights { get; set; } = new();
    public List<ClassLockEntry> ClassLocks { get; set; } = new();
}

public class ClassRightEntry
{
    public int ClassId { get; set; }
    public int Rights { get; set; }
}

public class ClassLockEntry
{
    public int ClassId { get; set; }
    public bool ForbidAddAsCopy { get; set; }
    public bool ForbidNewMenu { get; set; }
}
