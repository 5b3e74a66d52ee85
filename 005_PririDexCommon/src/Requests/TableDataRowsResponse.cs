/*
 * Returns rows as string-keyed dictionaries; Rows starts as an empty list.
 */
namespace PririDex.Common.Requests;

public class TableDataRowsResponse
{
	public List<Dictionary<string, object>> Rows { get; set; } = [];
}
