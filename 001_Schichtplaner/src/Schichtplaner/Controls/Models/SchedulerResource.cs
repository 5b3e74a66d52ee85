namespace Schichtplaner.Controls.Models;

using System.Text.Json.Serialization;

/// <summary>
/// One row of the scheduler (an employee); Group is the team the row is listed under.
/// </summary>
public sealed record SchedulerResource(
    [property: JsonPropertyName("id")]    string Id,
    [property: JsonPropertyName("name")]  string Name,
    [property: JsonPropertyName("group")] string Group);
