/*
 * Builds and holds one editable shopping-cart row for a grid, converting it to and from the
 * CartRowData contract using a list of column definitions. Standard columns and defined cell
 * values live in the value dictionary inherited from SeltavanItem, while identity, source and
 * display text sit in three separate string dictionaries. FromContract parses invariant-culture
 * strings into typed cell values, and ToContract formats them back, wrapping any type mismatch in
 * CartCellValueException. Picker results, grid edits and increments then change cells in place.
 * Rows compare equal only by a Guid assigned at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Common;

namespace PririDex.SharedComponents.Controls
{
    public sealed class CartRowViewModel : SeltavanItem
    {
        /// <summary>
        /// Key under which RowId is stored in the value dictionary, kept apart from the cart column
        /// keys.
        /// </summary>
        private const string RowIdField = "__CART_ROW_ID";

        public const string StatusField = "Status";
        public const string ListEntryClassIdField = "LIST_ENTRY_CLASS_ID";
        public const string ListEntryObjectIdField = "LIST_ENTRY_OBJECT_ID";
        public const string LinkClassIdField = "LINK_CLASS_ID";
        public const string LinkObjectIdField = "LINK_OBJECT_ID";
        public const string ClassIdField = "CLASS_ID";
        public const string ObjectIdField = "OBJECT_ID";
        public const string BezeichnungField = "Bezeichnung";
        public const string NummerField = "Nummer";

        public const string IntegerEditorField = "IntegerEditor";
        public const string DoubleEditorField = "DoubleEditor";
        public const string DateTimeEditorField = "DateTimeEditor";
        public const string BooleanEditorField = "BooleanEditor";
        public const string TextEditorField = "TextEditor";
        /// <summary>
        /// Number of editor slots per value type: the unnumbered base slot plus the numbered slots
        /// 1 to 7.
        /// </summary>
        public const int EditorSlotsPerType = 8;

        /// <summary>
        /// Plain string copies kept beside the typed cells. IdentityValues drives MatchesIdentity,
        /// SourceValues is the fallback in GetDynamicValue, and DisplayValues takes precedence in
        /// GetDisplayValue.
        /// </summary>
        public Dictionary<string, string> IdentityValues { get; set; } = new();
        public Dictionary<string, string> SourceValues { get; set; } = new();
        public Dictionary<string, string> DisplayValues { get; set; } = new();

        // Cart rows are self-contained and are created without a class manager.
        public CartRowViewModel() : base((PririDex.Common.Objects.Seltavan.ClassManager)null)
        {
            // Each instance gets a fresh Guid, so two rows with identical data are still unequal
            // under Equals.
            RowId = Guid.NewGuid();
            Status = 1;
        }

        /// <summary>Stable in-memory identity; independent from editable cells.</summary>
        public Guid RowId { get => GetValue<Guid>(RowIdField); private set => this[RowIdField] = value; }

        // Standard cart columns, stored in the row's own value dictionary.
        public int Status { get => GetValue<int>(StatusField); set => this[StatusField] = value; }
        /// <summary>
        /// Nullable ids are stored as boxed values and read back through Convert.ToInt32, so a
        /// stored long or numeric string also reads as an int.
        /// </summary>
        public int? ListEntryClassId { get => GetNullableInt(ListEntryClassIdField); set => this[ListEntryClassIdField] = value; }
        public int? ListEntryObjectId { get => GetNullableInt(ListEntryObjectIdField); set => this[ListEntryObjectIdField] = value; }
        public int? LinkClassId { get => GetNullableInt(LinkClassIdField); set => this[LinkClassIdField] = value; }
        public int? LinkObjectId { get => GetNullableInt(LinkObjectIdField); set => this[LinkObjectIdField] = value; }
        public int? ClassId { get => GetNullableInt(ClassIdField); set => this[ClassIdField] = value; }
        public int? ObjectId { get => GetNullableInt(ObjectIdField); set => this[ObjectIdField] = value; }
        public string? Bezeichnung { get => GetNullableString(BezeichnungField); set => this[BezeichnungField] = value; }
        public string? Nummer { get => GetNullableString(NummerField); set => this[NummerField] = value; }

        // Grid-owned editor slots.
        public int? IntegerEditor { get; set; }
        public double? DoubleEditor { get; set; }
        public DateTime? DateTimeEditor { get; set; }
        public bool? BooleanEditor { get; set; }
        public string? TextEditor { get; set; }

        public int? IntegerEditor1 { get; set; }
        public int? IntegerEditor2 { get; set; }
        public int? IntegerEditor3 { get; set; }
        public int? IntegerEditor4 { get; set; }
        public int? IntegerEditor5 { get; set; }
        public int? IntegerEditor6 { get; set; }
        public int? IntegerEditor7 { get; set; }

        public double? DoubleEditor1 { get; set; }
        public double? DoubleEditor2 { get; set; }
        public double? DoubleEditor3 { get; set; }
        public double? DoubleEditor4 { get; set; }
        public double? DoubleEditor5 { get; set; }
        public double? DoubleEditor6 { get; set; }
        public double? DoubleEditor7 { get; set; }

        public DateTime? DateTimeEditor1 { get; set; }
        public DateTime? DateTimeEditor2 { get; set; }
        public DateTime? DateTimeEditor3 { get; set; }
        public DateTime? DateTimeEditor4 { get; set; }
        public DateTime? DateTimeEditor5 { get; set; }
        public DateTime? DateTimeEditor6 { get; set; }
        public DateTime? DateTimeEditor7 { get; set; }

        public bool? BooleanEditor1 { get; set; }
        public bool? BooleanEditor2 { get; set; }
        public bool? BooleanEditor3 { get; set; }
        public bool? BooleanEditor4 { get; set; }
        public bool? BooleanEditor5 { get; set; }
        public bool? BooleanEditor6 { get; set; }
        public bool? BooleanEditor7 { get; set; }

        public string? TextEditor1 { get; set; }
        public string? TextEditor2 { get; set; }
        public string? TextEditor3 { get; set; }
        public string? TextEditor4 { get; set; }
        public string? TextEditor5 { get; set; }
        public string? TextEditor6 { get; set; }
        public string? TextEditor7 { get; set; }

        /// <summary>
        /// Copies the standard columns and the three string dictionaries with ordinal keys, then
        /// stores one typed cell per named definition. A column missing from row.Values is stored
        /// as null. A malformed value lets the parse exception escape, and no model is returned.
        /// </summary>
        public static CartRowViewModel FromContract(
            CartRowData row,
            IReadOnlyList<CartEditColumnDefinition> definitions)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(definitions);

            var model = new CartRowViewModel
            {
                Status = row.Status,
                ListEntryClassId = row.ListEntryClassId,
                ListEntryObjectId = row.ListEntryObjectId,
                LinkClassId = row.LinkClassId,
                LinkObjectId = row.LinkObjectId,
                ClassId = row.ClassId,
                ObjectId = row.ObjectId,
                Bezeichnung = row.Bezeichnung,
                Nummer = row.Nummer,
                DisplayValues = new Dictionary<string, string>(row.DisplayValues, StringComparer.Ordinal),
                SourceValues = new Dictionary<string, string>(row.SourceValues, StringComparer.Ordinal),
                IdentityValues = new Dictionary<string, string>(row.IdentityValues, StringComparer.Ordinal)
            };

            // Definitions with an empty name are skipped. A repeated name is parsed again, and the
            // last definition with that name wins.
            foreach (var definition in definitions)
            {
                if (string.IsNullOrEmpty(definition.ColumnName)) continue;
                row.Values.TryGetValue(definition.ColumnName, out var rawValue);
                model[definition.ColumnName] = ParseInvariantValue(rawValue, definition.ColumnType);
            }
            return model;
        }

        /// <summary>
        /// Reverses FromContract: the standard columns and dictionaries are copied, and each named
        /// definition's cell is formatted to an invariant string. A cell absent from this row is
        /// written as null.
        /// </summary>
        public CartRowData ToContract(IReadOnlyList<CartEditColumnDefinition> definitions)
        {
            ArgumentNullException.ThrowIfNull(definitions);
            var results = new CartRowData
            {
                Status = Status,
                ListEntryClassId = ListEntryClassId,
                ListEntryObjectId = ListEntryObjectId,
                LinkClassId = LinkClassId,
                LinkObjectId = LinkObjectId,
                ClassId = ClassId,
                ObjectId = ObjectId,
                Bezeichnung = Bezeichnung,
                Nummer = Nummer,
                DisplayValues = new Dictionary<string, string>(DisplayValues, StringComparer.Ordinal),
                SourceValues = new Dictionary<string, string>(SourceValues, StringComparer.Ordinal),
                IdentityValues = new Dictionary<string, string>(IdentityValues, StringComparer.Ordinal)
            };

            foreach (var definition in definitions)
            {
                if (string.IsNullOrEmpty(definition.ColumnName)) continue;
                this.TryGetValue(definition.ColumnName, out var value);
                try
                {
                    results.Values[definition.ColumnName] = FormatInvariantValue(value, definition.ColumnType);
                }
                catch (Exception exception)
                {
                    // The message names the column, its declared type and the runtime type that
                    // was held, for example an Integer column holding a long.
                    throw new CartCellValueException(
                        definition.ColumnName,
                        definition.ColumnType,
                        value?.GetType(),
                        exception);
                }
            }

            return results;
        }

        /// <summary>
        /// Adds or overwrites entries as invariant strings and leaves other existing keys alone. A
        /// null value is stored as an empty string.
        /// </summary>
        public void SetIdentityValues(IReadOnlyDictionary<string, object?> identityValues)
        {
            ArgumentNullException.ThrowIfNull(identityValues);
            foreach (var (name, value) in identityValues)
            {
                IdentityValues[name] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// True when every identity value matches, not just one of them. For {A=1, B=2}, a row with
        /// A="1" and B="9" does not match.
        /// </summary>
        public bool MatchesIdentity(IReadOnlyDictionary<string, object?> identityValues)
        {
            ArgumentNullException.ThrowIfNull(identityValues);

            // An empty lookup starts as not matching, so it can only succeed through the Nummer
            // fallback. It never does, because that loop has nothing to compare, so an empty
            // lookup always returns false.
            var allMatch = identityValues.Count > 0;
            foreach (var (name, expected) in identityValues)
            {
                // Values are compared as invariant strings with ordinal comparison, so the int 1
                // matches the stored "1" but a stored "01" does not.
                var actual = Convert.ToString(expected, CultureInfo.InvariantCulture);
                if (!IdentityValues.TryGetValue(name, out var rowActual) ||
                    !string.Equals(actual, rowActual, StringComparison.Ordinal))
                {
                    allMatch = false;
                    break;
                }
            }

            if (allMatch)
            {
                return true;
            }

            // A row with identity values is matched by them alone.
            if (IdentityValues.Count > 0)
            {
                return false;
            }

            // Fallback: compare the expected values against the Nummer column.
            foreach (var expected in identityValues.Values)
            {
                if (string.Equals(Nummer, Convert.ToString(expected, CultureInfo.InvariantCulture), StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the definition's IncrementValue to a numeric cell and reports whether the cell
        /// changed. The result is false for non-numeric columns, a blank increment, a missing or
        /// null current value, or any conversion error.
        /// </summary>
        public bool TryApplyLegacyIncrement(CartEditColumnDefinition definition)
        {
            ArgumentNullException.ThrowIfNull(definition);
            if (string.IsNullOrEmpty(definition.ColumnName) ||
                string.IsNullOrWhiteSpace(definition.IncrementValue) ||
                definition.ColumnType is not (CartEditColumnType.Integer or CartEditColumnType.Double))
            {
                return false;
            }
            if (!this.TryGetValue(definition.ColumnName, out var current) || current is null)
            {
                return false;
            }

            // The assignment is the last step, so an exception from parsing or converting leaves
            // the cell unchanged.
            try
            {
                var increment = ParseInvariantValue(definition.IncrementValue, definition.ColumnType);
                if (increment is null)
                {
                    return false;
                }

                var nextInteger = Convert.ToInt32(increment, CultureInfo.InvariantCulture) +
                                  Convert.ToInt32(current, CultureInfo.InvariantCulture);
                this[definition.ColumnName] = definition.ColumnType == CartEditColumnType.Double
                    ? Convert.ToDouble(nextInteger)
                    : nextInteger;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a declared column type to the nullable CLR type used for its grid column. Text and
        /// any other value fall through to string.
        /// </summary>
        public static Type GetFieldType(CartEditColumnType columnType) => columnType switch
        {
            CartEditColumnType.Integer => typeof(int?),
            CartEditColumnType.Double => typeof(double?),
            CartEditColumnType.DateTime => typeof(DateTime?),
            CartEditColumnType.Boolean => typeof(bool?),
            _ => typeof(string)
        };

        public static string GetEditorField(CartEditColumnType columnType) =>
            GetEditorField(columnType, 0);

        /// <summary>
        /// Returns the grid-owned CLR editor slot for the declared cart value type.
        /// Ordinal zero keeps the historical field names; higher ordinals expose
        /// up to seven additional editable columns of the same type.
        /// </summary>
        public static string GetEditorField(CartEditColumnType columnType, int ordinal)
        {
            // The valid range is 0 to 7. For example, ordinal 8 throws, even though the numbered
            // properties end at 7.
            if (ordinal is < 0 or >= EditorSlotsPerType)
                throw new ArgumentOutOfRangeException(
                    nameof(ordinal),
                    ordinal,
                    $"Cart grids support {EditorSlotsPerType} editable columns per CLR type.");

            var prefix = columnType switch
            {
                CartEditColumnType.Integer => IntegerEditorField,
                CartEditColumnType.Double => DoubleEditorField,
                CartEditColumnType.DateTime => DateTimeEditorField,
                CartEditColumnType.Boolean => BooleanEditorField,
                _ => TextEditorField
            };

            // For example, (Double, 0) gives "DoubleEditor" and (Double, 3) gives "DoubleEditor3".
            return ordinal == 0
                ? prefix
                : prefix + ordinal.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks in the row's value dictionary first, then in SourceValues. A key present with a
        /// null value returns null without falling back to SourceValues.
        /// </summary>
        public object? GetDynamicValue(string columnName)
        {
            if (TryGetValue(columnName, out var value))
            {
                return value;
            }
            return SourceValues.TryGetValue(columnName, out var sourceValue) ? sourceValue : null;
        }

        /// <summary>
        /// Display text set by a picker or the contract takes precedence over the stored cell
        /// value.
        /// </summary>
        public object? GetDisplayValue(string columnName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(columnName);
            return DisplayValues.TryGetValue(columnName, out var value) ? value : GetDynamicValue(columnName);
        }

        public bool HasValue(string columnName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(columnName);
            var value = GetDynamicValue(columnName);
            // True for any non-null, non-DBNull value that is not a string, or for a string with
            // visible characters. For example, 0 and false count as values, while "" and "  " do
            // not.
            return value is not null && value is not DBNull && value is not string text || (value is string textValue && !string.IsNullOrWhiteSpace(textValue));
        }

        /// <summary>
        /// Parses before writing anything, so an invalid picker value throws and leaves both the
        /// cell and its display text unchanged. The raw value and its display text are kept
        /// separately.
        /// </summary>
        public void ApplyValueSelectResult(CartEditColumnDefinition definition, string? value, string displayValue)
        {
            ArgumentNullException.ThrowIfNull(definition);
            if (string.IsNullOrWhiteSpace(definition.ColumnName))
            {
                throw new ArgumentException("A picker result requires a cart column name.", nameof(definition));
            }

            var parsedValue = ParseInvariantValue(value, definition.ColumnType);
            this[definition.ColumnName] = parsedValue;
            DisplayValues[definition.ColumnName] = displayValue;
        }

        /// <summary>
        /// Columns missing from the edited row are left as they are, not cleared.
        /// </summary>
        public void ApplyEditedValuesFrom(CartRowViewModel editedRow, IReadOnlyList<CartEditColumnDefinition> definitions)
        {
            ArgumentNullException.ThrowIfNull(editedRow);
            ArgumentNullException.ThrowIfNull(definitions);

            // Commit only columns edited directly in the grid; picker-backed
            // columns keep the values set through their picker results.
            foreach (var definition in definitions)
            {
                if (string.IsNullOrEmpty(definition.ColumnName) || definition.HasValueSelect)
                {
                    continue;
                }

                if (editedRow.TryGetValue(definition.ColumnName, out var value))
                {
                    this[definition.ColumnName] = value;
                }
            }
        }

        /// <summary>
        /// Identity is RowId alone, so column edits never change equality or the hash code. This
        /// keeps a row findable in hashed collections while it is being edited.
        /// </summary>
        public override bool Equals(object? obj) => obj is CartRowViewModel row && row.RowId == RowId;

        public override int GetHashCode() => RowId.GetHashCode();

        /// <summary>
        /// Returns default(T) when the key is missing or the stored value is of another type. For
        /// example, Status stored as a long reads as 0.
        /// </summary>
        private T GetValue<T>(string field) => this.TryGetValue(field, out var value) && value is T typed ? typed : default!;

        private int? GetNullableInt(string field) =>
            this.TryGetValue(field, out var value) && value is not null
                ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
                : null;

        /// <summary>
        /// A stored non-string value reads as null, not as its text.
        /// </summary>
        private string? GetNullableString(string field) =>
            this.TryGetValue(field, out var value) ? value as string : null;

        /// <summary>
        /// Null, or a blank string in a non-text column, becomes null. Text keeps whitespace
        /// exactly, so "  " stays "  ". Other input must parse, for example "42" as Integer gives
        /// 42, or the parse throws a FormatException.
        /// </summary>
        private static object? ParseInvariantValue(string? value, CartEditColumnType columnType)
        {
            if (value is null || (columnType != CartEditColumnType.Text && string.IsNullOrWhiteSpace(value))) return null;
            return columnType switch
            {
                CartEditColumnType.Integer => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture),
                CartEditColumnType.Double => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture),
                CartEditColumnType.DateTime => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                CartEditColumnType.Boolean => bool.Parse(value),
                _ => value
            };
        }

        /// <summary>
        /// Requires the exact CLR type for the declared column, with no conversion. Doubles use "R"
        /// and dates use "O" so that ParseInvariantValue reads back the same value. Null formats as
        /// null.
        /// </summary>
        private static string? FormatInvariantValue(object? value, CartEditColumnType columnType)
        {
            if (value is null) return null;
            return columnType switch
            {
                CartEditColumnType.Integer when value is int intValue => intValue.ToString(CultureInfo.InvariantCulture),
                CartEditColumnType.Double when value is double doubleValue => doubleValue.ToString("R", CultureInfo.InvariantCulture),
                CartEditColumnType.DateTime when value is DateTime dateTimeValue => dateTimeValue.ToString("O", CultureInfo.InvariantCulture),
                CartEditColumnType.Boolean when value is bool boolValue => boolValue.ToString(CultureInfo.InvariantCulture),
                CartEditColumnType.Text when value is string textValue => textValue,
                _ => throw new InvalidCastException(
                    $"Value type {value.GetType().FullName} does not match declared cart type {columnType}.")
            };
        }
    }

    /// <summary>
    /// Carries the failing column's name, declared type and the runtime type of the value, with the
    /// original error as the inner exception.
    /// </summary>
    public sealed class CartCellValueException : InvalidOperationException
    {
        public CartCellValueException(string columnName, CartEditColumnType columnType, Type? actualType, Exception innerException)
            : base($"The value for cart column '{columnName}' ({columnType}) could not be set from {actualType?.Name ?? "null"}.", innerException)
        {
            ColumnName = columnName;
            ColumnType = columnType;
            ActualType = actualType;
        }

        public string ColumnName { get; }
        public CartEditColumnType ColumnType { get; }
        public Type? ActualType { get; }
    }
}
