namespace PririDex.SharedComponents.DisplaySettings.Columns
{
	/// <summary>
	/// How a date column is grouped. The server reads the stored interval by name (Value, Year,
	/// OutlookDates, Month, Date); the members follow that order.
	/// </summary>
	public enum GroupIntervalEnum
	{
		Value,
		Year,
		OutlookDates,
		Month,
		Date
	}
}
