/*
 * Describes one SchichtplanAbweichung entry with two pairs of time bounds (Begin/End and Von/Bis),
 * label, Kuerzel, colors, several flags, hours, IDs, StartDate and UserId. Every member is
 * nullable, so a missing value stays null rather than taking a type default.
 */
namespace PririDex.Common.Requests;

public class SchichtplanAbweichung
{
	public DateTime? Begin { get; set; }
	public DateTime? End { get; set; }
	public DateTime? Von { get; set; }
	public DateTime? Bis { get; set; }
	public string? Bezeichnung { get; set; }
	public string? Kuerzel { get; set; }
	public bool? Plus { get; set; }
	public string? BackColor { get; set; }
	public string? ForeColor { get; set; }
	public bool? Ganztags { get; set; }
	public string? AbwId { get; set; }
	public string? AzAbwId { get; set; }
	public bool? Anrechnung { get; set; }
	public bool? Urlaub { get; set; }
	public double? Stunden { get; set; }
	public DateTime? StartDate { get; set; }
	public int? UserId { get; set; }
}
