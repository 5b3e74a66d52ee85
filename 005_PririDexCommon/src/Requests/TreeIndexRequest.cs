/*
 * Describes two objects for a tree index, each given by table, column, value and ID, all as
 * strings.
 */
namespace PririDex.Common.Requests;

public class TreeIndexRequest : SeltavanApiRequest
{
	public string Object1Table { get; set; }
	public string Object1Column { get; set; }
	public string Object1Value { get; set; }
	public string Object1Id { get; set; }
	public string Object2Table { get; set; }
	public string Object2Column { get; set; }
	public string Object2Value { get; set; }
	public string Object2Id { get; set; }
}
