/*
 * Describes one scheduler entry as an immutable record with fixed camel-case JSON property names.
 */
namespace Schichtplaner.Controls.Models;

using System.Text.Json.Serialization;

/// <summary>
/// The property: target puts each attribute on the generated property, which System.Text.Json
/// reads, so names do not depend on any naming policy; Hours is the only nullable value.
/// </summary>
public sealed record SchedulerEvent(
    [property: JsonPropertyName("id")]          string Id,
    [property: JsonPropertyName("resourceId")]  string ResourceId,
    [property: JsonPropertyName("startDate")]   DateTime StartDate,
    [property: JsonPropertyName("endDate")]     DateTime EndDate,
    [property: JsonPropertyName("code")]        string Code,
    [property: JsonPropertyName("name")]        string Name,
    [property: JsonPropertyName("hours")]       decimal? Hours,
    [property: JsonPropertyName("displayCode")] string DisplayCode,
    [property: JsonPropertyName("color")]       string Color,
    [property: JsonPropertyName("foreColor")]   string ForeColor);
