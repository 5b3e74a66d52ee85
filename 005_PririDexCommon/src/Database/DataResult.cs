namespace PririDex.Common.Database
{
    /// <summary>
    /// Rows read by ConnectionManager.ReadDictionary(Async): one dictionary per row keyed by
    /// column name, the result columns in reader order, and the error that ended the read.
    /// Database NULLs stay DBNull.Value.
    /// </summary>
    public class DataResult
    {
        public List<Dictionary<string, object>>? Data { get; set; }

        public List<Column>? Columns { get; set; }

        /// <summary>Set instead of throwing when the query failed; Data is null then.</summary>
        public Exception? Exception { get; set; }
    }

    /// <summary>One result column of a DataResult: its name and the .NET type the reader reports.</summary>
    public class Column
    {
        public string Name { get; set; } = string.Empty;

        public Type ColType { get; set; } = typeof(object);
    }
}
