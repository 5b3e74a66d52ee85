/*
 * Describes a table by name, row captions, row count, SumRows numbers and a generic-mappings flag;
 * both lists start empty.
 */
namespace PririDex.Common.Requests;

public class TableDefinitionResponse
{
	public string TableName { get; set; } = string.Empty;
	public List<string> RowCaptions { get; set; } = [];
	public int RowCount { get; set; }
	public List<int> SumRows { get; set; } = [];
	public bool HasGenericMappings { get; set; }
}
