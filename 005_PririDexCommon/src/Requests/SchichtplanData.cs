/*
 * Describes one Schichtplan row: group, name, key, start and end times, shift identifiers and
 * Kuerzel values, text, colors, comment, Abw, OriginalKu and Gebucht. It derives from
 * SeltavanApiRequest, so each row also carries that base type's members. The start member is
 * spelled StarTime, and callers must use that name.
 */
namespace PririDex.Common.Requests;

public class SchichtplanData : SeltavanApiRequest
{
	public string? Gruppe { get; set; }
	public string? Name { get; set; }
	public string? Key { get; set; }
	public DateTime? StarTime { get; set; }
	public DateTime? EndTime { get; set; }
	public string? Schicht { get; set; }
	public string? AzeId { get; set; }
	public string? Kuerzel { get; set; }
	public string? Text { get; set; }
	public string? SchichtKuerzel { get; set; }
	public string? BackColor { get; set; }
	public string? ForeColor { get; set; }
	public string? Comment { get; set; }
	public string? SchichtColor { get; set; }
	public string? Abw { get; set; }
	public string? OriginalKu { get; set; }
	public string? Gebucht { get; set; }

}
