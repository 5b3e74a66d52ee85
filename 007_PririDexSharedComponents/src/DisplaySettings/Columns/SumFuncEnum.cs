namespace PririDex.SharedComponents.DisplaySettings.Columns
{
	/// <summary>
	/// The summary function of a text column, in the order the grid's footer lists its aggregates
	/// (Count, Sum, Average).
	/// </summary>
	public enum SumFuncEnum
	{
		Count,
		Sum,
		Average
	}
}
