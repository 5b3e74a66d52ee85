/*
 * Holds a TreeIndexRequest as its only member.
 */
namespace PririDex.Common.Requests;

public class TreeIndexResponse
{
	public TreeIndexRequest Request { get; set; }
}
