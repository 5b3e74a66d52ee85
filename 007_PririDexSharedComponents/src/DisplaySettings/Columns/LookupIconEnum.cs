namespace PririDex.SharedComponents.DisplaySettings.Columns
{
	/// <summary>
	/// How a lookup column shows its value; stored as the column's indicator value
	/// ("0" text, "1" icon and text, "2" icon).
	/// </summary>
	public enum LookupIconEnum
	{
		Text = 0,
		IconAndText = 1,
		Icon = 2
	}
}
