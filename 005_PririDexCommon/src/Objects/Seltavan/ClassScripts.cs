namespace PririDex.Common.Objects.Seltavan;

/// <summary>
/// Holds one script text for each class lifecycle event: create, update, delete, check-in,
/// check-out, setting file information and adding as a copy. Most events have before or after
/// variants, and some also have an on variant. Every script defaults to an empty string rather than
/// null.
/// </summary>
public class ClassScripts
{
    public string OnCreate { get; set; } = string.Empty;
    public string BeforeCreate { get; set; } = string.Empty;
    public string AfterCreate { get; set; } = string.Empty;

    public string OnUpdate { get; set; } = string.Empty;
    public string BeforeUpdate { get; set; } = string.Empty;
    public string AfterUpdate { get; set; } = string.Empty;

    public string BeforeDelete { get; set; } = string.Empty;
    public string AfterDelete { get; set; } = string.Empty;

    public string BeforeCheckIn { get; set; } = string.Empty;
    public string AfterCheckIn { get; set; } = string.Empty;

    public string BeforeCheckOut { get; set; } = string.Empty;
    public string AfterCheckOut { get; set; } = string.Empty;

    public string OnSetFileInformation { get; set; } = string.Empty;
    public string OnAddAsCopy { get; set; } = string.Empty;
}
