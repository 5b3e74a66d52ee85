/*
 * Sends view changes as change types, object keys and rows of dynamic data.
 */
using PririDex.Common.Enum;

namespace PririDex.Common.Requests;

public class UpdateViewRequest
{
	public ChangeType[] ChangeType { get; set; }
	public List<string> ObjectKeys { get; set; }
	public List<Dictionary<string, dynamic>> Data { get; set; }
}
