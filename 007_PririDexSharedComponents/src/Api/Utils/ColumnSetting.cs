/*
 * Describes one grid column: its name, display name, type, visibility and formats, plus class and
 * projection ids that ColumnId and FieldName combine into composed identifiers.
 */
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using System;
using System.Text.Json;

namespace PririDex.SharedComponents.Api.Utils
{
	public class ColumnSetting
	{
		public ColumnSetting(string colName, string displayColumnName, Type columnType, bool visible) { this.ColumnName = colName; this.DisplayColumnName = displayColumnName; this.ColumnType = columnType; this.Visible = visible; }
		public ColumnSetting(string colName, string displayColumnName, Type columnType) : this(colName, displayColumnName, columnType, true)
		{
		}

		public string ColumnId
		{
			get
			{
				// Example: ClassId 12 and FieldName "K12_NAME" give
				// "seltavanGridColumn-12-K12_NAME".
				return "seltavanGridColumn-" + ClassId.ToString() + "-" + FieldName;
			}
		}

		public int ClassId { get; set; } = 0;

		public string ColumnName { get; set; } = string.Empty;

		public string DisplayColumnName { get; set; } = string.Empty;

		public Type ColumnType { get; set; } = typeof(string);

		public bool Visible { get; set; } = true;

		public bool NumberFormatDotDecimal { get; set; } = false;

		public int Width { get; set; } = -2;

		public int ProjectionId { get; set; } = -1;

		public string DateTimeFormat { get; set; } = string.Empty;

		public string NumberFormat { get; set; } = string.Empty;

		public Common.Objects.GridViewColumn SourceColumn { get; set; } = null;

		/// <summary>
		/// Joins its parts in a fixed order: K{ClassId}_ when ClassId is above 0, P{ProjectionId}_
		/// when ProjectionId is above 0, D{format}_ for DateTime columns, and then ColumnName. For
		/// example, ClassId 12, ProjectionId 3 and a string column NAME give K12_P3_NAME, while the
		/// defaults 0 and -1 give just NAME. OBJECT_ID never gets a prefix.
		/// </summary>
		public string FieldName
		{
			get
			{
				if (ColumnName == "OBJECT_ID")
				{
					return ColumnName;
				}

				string colName = string.Empty;
				if (ClassId > 0)
				{
					colName = colName + "K" + ClassId.ToString() + "_";
				}

				if (ProjectionId > 0)
				{
					colName = colName + "P" + ProjectionId.ToString() + "_";
				}		
				
				if(ColumnType == typeof(System.DateTime))
				{
					colName = colName + "D" + GridViewColumn.ConvertFormatToColumnName(DateTimeFormat) + "_";
				}

				colName = colName + ColumnName;

				return colName;
			}
		}

	}
}
