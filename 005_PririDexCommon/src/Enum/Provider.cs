namespace PririDex.Common.Enum
{
    /// <summary>
    /// Provider type for database connection settings
    /// </summary>
    public enum Provider
    {
        /// <summary>Oracle</summary>
        ORACLE = 1,
        /// <summary>SqlClient</summary>
        SQLSERVER = 2,
        /// <summary>OleDb</summary>
        OLEDB = 3,
        /// <summary>Odbc</summary>
        ODBC = 4,
    }
}
