/*
 * Holds a view's name, primary class filter, loaded objects and column settings. InternalViewName
 * falls back to ViewName while its own value is null, empty or whitespace.
 */
using System.Collections.Generic;

namespace PririDex.SharedComponents.Api.Utils
{
	public class SeltavanView
	{
		public string ViewName = string.Empty;
		public string InternalViewName
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_internalViewName))
				{
					return ViewName;
				}

				return _internalViewName;
			}
			set
			{
				_internalViewName = value;
			}
		}

		private string _internalViewName = string.Empty;
		public string PrimaryClassName = string.Empty;

		public Common.Objects.SeltavanObjects? ViewObjects { get; set; } = default(Common.Objects.SeltavanObjects);

		public List<ColumnSetting> ColumnSettings = new List<ColumnSetting>();

	}
}
