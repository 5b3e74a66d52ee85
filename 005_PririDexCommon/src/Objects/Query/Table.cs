/*
 * Describes query tables by name and alias, each with typed columns, plus a list of such tables.
 * Each class has a Clone that copies deeply. Cloning a table list clones every table, which clones
 * every column, so the copy shares no Table or Column objects with the source. A null list stays
 * null.
 */
namespace PririDex.Common.Objects.Query;

public class Column
{
    public string? ColumnsName { get; set; }
    public int? ColumnType { get; set; }

    public Column Clone()
    {
        return new Column
        {
            ColumnsName = this.ColumnsName,
            ColumnType = this.ColumnType
        };
    }
}

public class Table
{
    public string? TableName { get; set; }

    public string? Alias { get; set; }

    public List<Column>? Columns { get; set; }

    public Table Clone()
    {
        return new Table
        {
            TableName = this.TableName,
            Alias = this.Alias,
            Columns = this.Columns?
                .Select(c => c.Clone())
                .ToList()
        };
    }
}

public class TableList
{
    public List<Table>? Tables { get; set; }

    public TableList Clone()
    {
        return new TableList
        {
            Tables = this.Tables?
                .Select(t => t.Clone())
                .ToList()
        };
    }

}
