/*
 * Describes one Schichtart by ID, label, Kuerzel and colors, with Von and Bis held as strings, not
 * dates.
 */
namespace PririDex.Common.Requests;

public class SchichtplanSchichtart
{
	public string? SchichtartId { get; set; }
	public string? Bezeichnung { get; set; }
	public string? Kuerzel { get; set; }
	public string? BackColor { get; set; }
	public string? ForeColor { get; set; }
	public string? Von { get; set; }
	public string? Bis { get; set; }
}
