/*
 * Turns lists of Seltavan objects into shapes a grid can use. Each object holds values that carry
 * a class, a field name and a value. The output is ExpandoObject rows or a DataTable shaped by a
 * SeltavanView's column settings, or else a DataSet. That DataSet has a Data table with columns
 * keyed NAME$classId and a Classes table. ConvertToLookupItems reads this DataSet back into combo
 * items, so it relies on the column naming and the Classes table that the async ConvertToDataTable
 * writes. Dates travel as JSON text and pass through DateTimeHelper in both directions.
 */
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.SharedComponents.Api.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Telerik.DataSource.Extensions;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Api.Objects
{
	public class DataConverter
	{
		/// <summary>
		/// Hands the work to the Common helper of the same name; this overload takes no view or
		/// column settings.
		/// </summary>
		public static List<ExpandoObject> ConvertToExObjects(List<Object> dynamicList, System.Threading.CancellationToken cancelToken)
		{
			return PririDex.Common.Helpers.DataConverter.ConvertToExObjects(dynamicList, cancelToken);
		}

		/// <summary>
		/// Each returned row has one member for every column setting: values of matching fields
		/// come from the object, and the others are filled with empty or default values. Column
		/// types are written into gridPropertyTypes with Add, so that dictionary must not already
		/// hold any of the view's column names.
		/// </summary>
		public static List<ExpandoObject> ConvertToExObjects(PririDex.Common.Objects.SeltavanObjects viewData, SeltavanView view, ref Dictionary<string, Type> gridPropertyTypes)
		{
			var result = new List<ExpandoObject>();
			var seltavanObjects = viewData;
			Hashtable ht = new Hashtable();

			// Only the first setting for each column name is kept, and settings with a null name
			// are skipped, both in the lookup table and in gridPropertyTypes.
			for (int step = 0; step < view.ColumnSettings.Count; step++)
			{
				var curKey = view.ColumnSettings[step].ColumnName;
				if (curKey != null && !ht.ContainsKey(curKey))
				{
					ht.Add(curKey, view.ColumnSettings[step]);
					gridPropertyTypes.Add(curKey, view.ColumnSettings[step].ColumnType);
				}
			}

			// Null data yields an empty list, though gridPropertyTypes has already been filled by
			// then.
			if (seltavanObjects != null)
			{
				var lst = seltavanObjects.Objects.ToList();
				//eine Objektreihe
				for (int i = 0; i < lst.Count; i++)
				{
					var vals = lst[i].Values.ToList();
					ExpandoObject tableRow = new ExpandoObject();
					List<string> keys = new List<string>();

					// Daten der Reihe
					for (int j = 0; j < vals.Count; j++)
					{
						// When a primary class is set, values of other classes in the same object
						// are ignored; when none is set, every value counts.
						if (string.IsNullOrEmpty(view.PrimaryClassName) || vals[j].ClassName == view.PrimaryClassName)
						{
							ColumnSetting? colSet = null;

							var internalColName = vals[j].FieldName;
							if (internalColName != null)
							{
								if (ht.ContainsKey(internalColName))
								{
									colSet = (ColumnSetting)ht[internalColName];
									if (colSet != null)
									{
										internalColName = colSet.ColumnName;
									}
								}
							}

							// The lookup key is the column name itself, so this holds whenever the
							// field name has a column setting.
							if (colSet != null && vals[j].FieldName == internalColName)
							{
								var fieldName = vals[j].FieldName ?? string.Empty;
								// Id fields become ints whatever their column type; a null value
								// parses as "0", giving 0.
								if (fieldName == "CLASS_ID" || fieldName == "OBJECT_ID")
								{
									keys.Add(fieldName);
									tableRow.TryAdd(fieldName, int.Parse(vals[j].Value?.ToString() ?? "0"));
								}
								else if (colSet.ColumnType == typeof(string))
								{
									keys.Add(fieldName);
									if (vals[j].Value == null || string.IsNullOrEmpty(vals[j].Value?.ToString()))
									{
										tableRow.TryAdd(fieldName, string.Empty);
									}
									else
									{
										tableRow.TryAdd(fieldName, vals[j].Value?.ToString());
									}
								}
								else if (colSet.ColumnType == typeof(System.DateTime))
								{
									keys.Add(fieldName);
									// An empty or unparseable value gives DateTime.MinValue,
									// whereas a date column with no value at all gets null in the
									// fill step.
									var dt = DateTimeHelper.GetDateTimeFromJSON(vals[j].Value?.ToString() ?? string.Empty);
									if (dt != null)
									{
										tableRow.TryAdd(fieldName, (DateTime)dt);
									}
									else
									{
										tableRow.TryAdd(fieldName, DateTime.MinValue);
									}
								}
							}
						}
					}

					// Leere Spalten füllen.
					for (int j = 0; j < view.ColumnSettings.Count; j++)
					{
						if (!keys.Contains(view.ColumnSettings[j].ColumnName))
						{
							var cname = view.ColumnSettings[j].ColumnName ?? string.Empty;

							if (view.ColumnSettings[j].ColumnType == typeof(string))
							{
								tableRow.TryAdd(cname, string.Empty);
							}
							else if (view.ColumnSettings[j].ColumnType == typeof(System.DateTime))
							{
								tableRow.TryAdd(cname, (DateTime?)null);
							}
							else
							{
								// For example, an int column whose field holds 7 still ends up
								// with this default, because only ids, strings and dates are
								// copied above.
								tableRow.TryAdd(cname, view.ColumnSettings[j].ColumnType.DefaultValue());
							}
						}
					}

					result.Add(tableRow);
				}
			}

			return result;
		}

		/// <summary>
		/// Expects the Data and Classes tables that ConvertToDataTable(SeltavanObjects,
		/// ClassManager) produces; columns are named NAME$classId. Only the first class row is
		/// used. A missing table or required column gives an empty list.
		/// </summary>
		public static List<PririDex.SharedComponents.ProfileCard.Model.LookupComboItemModel> ConvertToLookupItems(System.Data.DataSet? ds, PririDex.Common.Objects.Seltavan.ClassManager cm)
		{
			List<PririDex.SharedComponents.ProfileCard.Model.LookupComboItemModel> result = new List<ProfileCard.Model.LookupComboItemModel>();

			if(ds == null)
			{
				return result;
			}

			// Both tables must exist; otherwise the empty list is returned.
			if(ds != null && ds.Tables.Contains("Classes") && ds.Tables.Contains("Data"))
			{
				var cl = ds.Tables["Classes"];
				var tb = ds.Tables["Data"];

				if (cl != null && tb != null)
				{
					if (cl.Rows.Count > 0)
					{
						// CLASS_ID must be stored as int, which is how the async
						// ConvertToDataTable types it. With class 42 the columns read are
						// OBJECT_ID$42, DESCRIPTION$42, TDM_NAME$42 and, when present,
						// TDM_IMAGE$42.
						var cid = (int)cl.Rows[0]["CLASS_ID"];
						string colOid = "OBJECT_ID$" + cid.ToString();
						string colD = "DESCRIPTION$" + cid.ToString();
						string colImg = "TDM_IMAGE$" + cid.ToString();
						string colTDM_NAME = "TDM_NAME$" + cid.ToString();
						
						if(tb.Columns.Contains(colOid) && tb.Columns.Contains(colD) && tb.Columns.Contains(colTDM_NAME))
						{
							for (int i = 0; i < tb.Rows.Count; i++) 
							{
								// Rows of other classes have no object id in this class's column.
								if (tb.Rows[i][colOid] == DBNull.Value)
								{
									continue;
								}
								PririDex.SharedComponents.ProfileCard.Model.LookupComboItemModel c = new ProfileCard.Model.LookupComboItemModel();
								// The id is parsed from text, so any numeric column type works.
								c.Id = int.Parse(tb.Rows[i][colOid].ToString() ?? "0");
								// A null description or name leaves the model's initial value in
								// place.
								if (tb.Rows[i][colD] != DBNull.Value)
								{
									c.DisplayText = tb.Rows[i][colD].ToString() ?? string.Empty;
								}
								if (tb.Rows[i][colTDM_NAME] != DBNull.Value)
								{
									c.KeyText = tb.Rows[i][colTDM_NAME].ToString() ?? string.Empty;
								}
								// The image column is optional, unlike the id, description and
								// name columns checked above.
								if (tb.Columns.Contains(colImg))
								{
									if (tb.Rows[i][colImg] != DBNull.Value)
									{
										c.Image = tb.Rows[i][colImg].ToString() ?? string.Empty;
									}
								}
								result.Add(c);
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Builds a DataSet named Data. It holds a Data table with one column per distinct class
		/// field and one row per object, and a Classes table with one row per class met. Class
		/// definitions come from cm, awaited once for each value and again for each column. Returns
		/// null when no class was resolved or no row was added.
		/// </summary>
		public static async Task<System.Data.DataSet> ConvertToDataTable(PririDex.Common.Objects.SeltavanObjects? seltavanObjects, PririDex.Common.Objects.Seltavan.ClassManager cm)
		{
			System.Data.DataSet ds = null;
			System.Data.DataTable result = new System.Data.DataTable();
			var objs = seltavanObjects;
			result.TableName = "Data";

			if (objs != null)
			{
				Dictionary<int, PririDex.Common.Objects.Seltavan.Class> classes = new Dictionary<int, Common.Objects.Seltavan.Class>();
				var lst = objs.Objects.ToList();
				List<Dictionary<string, object?>> lstData = new List<Dictionary<string, object?>>();
				Dictionary<string, Type> fields = new Dictionary<string, Type>();

				// 1.) Die Datenreihen in Dictionarys umwandeln
				//eine Objektreihe
				for (int i = 0; i < lst.Count; i++)
				{
					var vals = lst[i].Values.ToList();
					Dictionary<string, object?> hData = new Dictionary<string, object?>();

					try
					{
						// Daten der Reihe
						string colName = string.Empty;
						PririDex.Common.Objects.Seltavan.Class cls = null;
						object? val = null;

						for (int j = 0; j < vals.Count; j++)
						{
							// Values whose class id cm cannot resolve are dropped.
							cls = await cm.GetClassAsync(vals[j].ClassId);
							if (cls != null)
							{
								classes.TryAdd(cls.Id, cls);

								for (int c = 0; c < cls.Columns.Count; c++)
								{
									colName = cls.Columns[c].Name;

									// A value is kept only when its field name is a column of its
									// class.
									if (vals[j].FieldName == colName)
									{
										val = null;

										// For example, DESCRIPTION of class 42 becomes
										// DESCRIPTION$42, so fields with the same name in
										// different classes get separate columns.
										string key = colName + "$" + cls.Id.ToString();

										if (vals[j].FieldName == "CLASS_ID" || vals[j].FieldName == "OBJECT_ID")
										{
											val = int.Parse(vals[j].Value?.ToString() ?? "0");
										}
										else if (cls.Columns[c].GetInternalColumnType() == typeof(string))
										{
											val = vals[j].Value;
										}
										else if (cls.Columns[c].GetInternalColumnType() == typeof(System.DateTime))
										{
											// Null dates, ints and longs become DBNull. An
											// unparseable date leaves val null, which step 3 also
											// turns into DBNull; unparseable ints and longs become
											// DBNull directly.
											if(vals[j].Value == null)
											{
												val = System.DBNull.Value;
											}
											else
											{
												var dt = DateTimeHelper.GetDateTimeFromJSON(vals[j].Value?.ToString() ?? string.Empty);
												if (dt != null)
												{
													val = (DateTime)dt;
												}
											}
											
										}
										else if (cls.Columns[c].GetInternalColumnType() == typeof(int))
										{
											if(vals[j].Value == null)
											{
												val = System.DBNull.Value;
											}
											else
											{
												int itry = 0;
												if(int.TryParse(vals[j].Value?.ToString(), out itry))
												{
													val = itry;
												}
												else
												{
													val = System.DBNull.Value;
												}
											}
										}
										else if (cls.Columns[c].GetInternalColumnType() == typeof(long))
										{
											if (vals[j].Value == null)
											{
												val = System.DBNull.Value;
											}
											else
											{
												long lob = 0;
												if (long.TryParse(vals[j].Value?.ToString(), out lob))
												{
													val = lob;
												}
												else
												{
													val = System.DBNull.Value;
												}
											}
										}
										else
										{
											val = vals[j].Value;
										}

										// The first type seen for a key fixes the column type; a
										// null type gives an object column.
										var tpe = cls.Columns[c].GetInternalColumnType();
										if (tpe != null)
										{
											fields.TryAdd(key, tpe);
										}
										else
										{
											fields.TryAdd(key, typeof(object));
										}

										hData.TryAdd(key, val);
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						var messageError = ex.Message;
					}

					lstData.Add(hData);
				}

				// Columns follow the order in which keys were first met across all objects.
				List<string> columns = fields.Keys.ToList();

				// 2.) Datentabelle hernehmen und die Spalten hinzufügen
				for (int g = 0; g < columns.Count; g++)
				{
					DataColumn col = result.Columns.Add(columns[g], fields[columns[g]]);

					// Splits the key back into field and class id to find the caption, e.g.
					// DESCRIPTION$42 gives field DESCRIPTION of class 42.
					string internalColName = columns[g].Split('$')[0];
					int cid = int.Parse(columns[g].Split('$')[1]);

					var cls = await cm.GetClassAsync(cid);
					if (cls != null)
					{
						var clsCol = cls.GetColumn(internalColName);
						if (clsCol != null)
						{
							// Only the caption takes the display name; the column name stays the
							// key, which ConvertToLookupItems relies on.
							col.Caption = clsCol.DisplayName;
						}
					}
				}

				// 3.) Mit den dictionarys die Datentabelle füllen
				for (int g = 0; g < lstData.Count; g++)
				{
					try
					{
						// Cells follow column order; keys missing from an object's dictionary, and
						// null values, become DBNull.
						object[] row = new object[result.Columns.Count];

						for (int c = 0; c < columns.Count; c++)
						{
							if (lstData[g].ContainsKey(columns[c]))
							{
								var val = lstData[g][columns[c]];
								if (val == null)
								{
									row[c] = DBNull.Value;
								}
								else
								{
									row[c] = val;
								}
							}
							else
							{
								row[c] = System.DBNull.Value;
							}
						}

						result.Rows.Add(row);
					}
					catch (Exception ex)
					{
						var message = ex.Message;
					}
				}

				// 4.) lstData löschen
				lstData.Clear();

				// 5.) Klassen prüfen, wenn mindestens eine Klasse vorhanden, dann
				if (classes.Any() && result.Rows.Count > 0)
				{

					ds = new DataSet("Data");
					ds.Tables.Add(result);

					// Lists the id and name of each class met; ConvertToLookupItems reads its
					// first row.
					result = new System.Data.DataTable("Classes");
					result.Columns.Add("CLASS_ID", typeof(int));
					result.Columns.Add("CLASS_NAME", typeof(string));

					var cvals = classes.Keys.ToList();
					for (int step = 0; step < cvals.Count; step++)
					{
						var ce = classes[cvals[step]];
						result.Rows.Add(ce.Id, ce.Name);
					}

					ds.Tables.Add(result);
				}
			}

			return ds;
		}
		/// <summary>
		/// Builds a table named Tabelle with one column per column setting, in settings order, and
		/// one row per object. Duplicate column names throw from Columns.Add, and a null name
		/// becomes an empty name.
		/// </summary>
		public static System.Data.DataTable ConvertToDataTable(PririDex.Common.Objects.SeltavanObjects viewData, SeltavanView view)
		{
			System.Data.DataTable result = new System.Data.DataTable();
			PririDex.Common.Objects.SeltavanObjects seltavanObjects = viewData;

			result.TableName = "Tabelle";
			Hashtable ht = new Hashtable();

			for (int step = 0; step < view.ColumnSettings.Count; step++)
			{
				string curKey = view.ColumnSettings[step].ColumnName ?? string.Empty;

				result.Columns.Add(curKey, view.ColumnSettings[step].ColumnType);
				if (result.Columns.Contains(curKey))
				{
					var nc = result.Columns[curKey];
					if (nc != null)
					{
						nc.DefaultValue = null;
					}

				}

				if (!ht.ContainsKey(curKey))
				{
					ht.Add(curKey, view.ColumnSettings[step]);
				}
			}

			if (seltavanObjects != null)
			{
				var lst = seltavanObjects.Objects.ToList();
				//eine Objektreihe
				for (int i = 0; i < lst.Count; i++)
				{
					var vals = lst[i].Values.ToList();
					// Cells that no value fills stay null in the array passed to Rows.Add.
					object?[] curRow = new object?[result.Columns.Count];

					// Daten der Reihe
					for (int j = 0; j < vals.Count; j++)
					{
						// Every value is checked against every column, so the work grows with
						// values times columns.
						for (int g = 0; g < result.Columns.Count; g++)
						{
							if (string.IsNullOrEmpty(view.PrimaryClassName) || vals[j].ClassName == view.PrimaryClassName)
							{
								ColumnSetting? colSet = null;
								string internalColName = result.Columns[g].ColumnName;

								if (ht.ContainsKey(result.Columns[g].ColumnName))
								{
									colSet = (ColumnSetting)ht[result.Columns[g].ColumnName];
									if (colSet != null)
									{
										internalColName = colSet.ColumnName;
									}
								}

								if (colSet != null && vals[j].FieldName == internalColName)
								{
									if (vals[j].FieldName == "CLASS_ID" || vals[j].FieldName == "OBJECT_ID")
									{
										curRow[g] = int.Parse(vals[j].Value?.ToString() ?? "0");
									}
									else if (colSet.ColumnType == typeof(string))
									{
										// Null string values become DBNull.
										curRow[g] = vals[j].Value ?? System.DBNull.Value;
									}
									else if (colSet.ColumnType == typeof(System.DateTime))
									{
										// An unparseable date leaves the cell unset, and columns
										// of other types receive no values apart from ids.
										var dt = DateTimeHelper.GetDateTimeFromJSON(vals[j].Value?.ToString() ?? string.Empty);
										if (dt != null)
										{
											curRow[g] = (DateTime)dt;
										}
									}

								}
							}
						}
					}

					result.Rows.Add(curRow);
				}
			}

			return result;
		}
	}

	public class DateTimeHelper
	{
		/// <summary>
		/// Wraps the text in a small JSON object and lets System.Text.Json read it into Date, so it
		/// accepts the ISO 8601 form JsonSerializer writes. Empty or null text gives null, and text
		/// that is not such a date makes Deserialize throw a JsonException.
		/// </summary>
		public static System.DateTime? GetDateTimeFromJSON(string dateTime)
		{
			if (string.IsNullOrEmpty(dateTime))
			{
				return null;
			}

			return JsonSerializer.Deserialize<DateTimeHelper>("{ \"Date\" : \"XXX\" }".Replace("XXX", dateTime ?? string.Empty))?.Date;
		}

		/// <summary>
		/// Writes the date as System.Text.Json does and strips the quotes, giving text that
		/// GetDateTimeFromJSON can read back.
		/// </summary>
		public static string GetDateTimeToJSON(System.DateTime dt)
		{
			return JsonSerializer.Serialize(dt).Replace("\"", "");
		}


		/// <summary>
		/// Target property for the JSON wrapper in GetDateTimeFromJSON.
		/// </summary>
		public System.DateTime Date { get; set; }
	}
}
