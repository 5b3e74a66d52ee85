/*
 * Identifies a table column by class id, column name, caption and table name.
 */
namespace PririDex.SharedComponents.Controls;

public sealed record TableDataDropInfo(int ClassId, string ColName, string Caption, string TableName);
