/*
 * Names a table of one object by ClassId, ObjectId and TableName, which defaults to empty.
 */
namespace PririDex.Common.Requests;

public class TableDataSyncRequest
{
	public string Token { get; set; }
	public int ClassId { get; set; }
	public int ObjectId { get; set; }
	public string TableName { get; set; } = string.Empty;
}
