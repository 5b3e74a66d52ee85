/*
 * Describes an update for one object key or several keys, with a job ID, a job name and the
 * changed columns.
 */
namespace PririDex.Common.Requests;

public class UpdateModeRequest
{
	public string ObjectKey { get; set; }
	public bool? Update { get; set; }
	public List<string> MultiUpdate { get; set; }
	public string JobId{ get; set; }
	public string JobName{ get; set; }
	public List<string> ChangedColumns { get; set; }
}
