using System.Text;
using PririDex.Common.Database;
using DbColumn = PririDex.Common.Database.Column;

namespace PririDex.Common.Database
{
    /// <summary>One ORDER BY entry SqlViewBuilder records: the column and ASC or DESC.</summary>
    public class ColumnOrder
    {
        public string ColumnName { get; set; } = string.Empty;

        public string SortOrder { get; set; } = "ASC";
    }

    /// <summary>
    /// Orders DataResult rows in memory the way SqlViewBuilder's ORDER BY orders them in SQL:
    /// entry by entry, NULL before any value ascending, numeric-text columns by their number,
    /// other text case-insensitively and, with natural sort, by the same section key as
    /// the server's natural sort SQL (NaturalSortKeySql).
    /// </summary>
    public sealed class DataResultComparer : IComparer<Dictionary<string, object>>
    {
        /// <summary>Number of dot-delimited sections of the natural sort key, as in the SQL key.</summary>
        private const int NaturalSectionCount = 6;

        private readonly List<ColumnOrder> _sortOrder;
        private readonly bool _naturalSort;
        private readonly IReadOnlyDictionary<string, bool>? _numericTextColumns;
        private readonly HashSet<string> _textColumns;

        public DataResultComparer(List<DbColumn> columns, List<ColumnOrder> sortOrder, bool naturalSort, IReadOnlyDictionary<string, bool>? numericTextColumns)
        {
            _sortOrder = sortOrder;
            _naturalSort = naturalSort;
            _numericTextColumns = numericTextColumns;
            _textColumns = new HashSet<string>(columns.Where(c => c.ColType == typeof(string)).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        }

        public int Compare(Dictionary<string, object>? x, Dictionary<string, object>? y)
        {
            foreach (ColumnOrder order in _sortOrder)
            {
                object? a = Value(x, order.ColumnName);
                object? b = Value(y, order.ColumnName);
                int result = CompareValues(order.ColumnName, a, b);
                if (result != 0)
                    return string.Equals(order.SortOrder, "DESC", StringComparison.OrdinalIgnoreCase) ? -result : result;
            }
            return 0;
        }

        private static object? Value(Dictionary<string, object>? row, string column)
            => row != null && row.TryGetValue(column, out object? value) && value is not DBNull ? value : null;

        private int CompareValues(string column, object? a, object? b)
        {
            if (a == null || b == null)
                return a == null ? (b == null ? 0 : -1) : 1;

            if (_numericTextColumns != null && _numericTextColumns.TryGetValue(column, out bool dotDecimal))
                return NumericTextSortValue.Parse(a, dotDecimal).CompareTo(NumericTextSortValue.Parse(b, dotDecimal));

            if (a is string || b is string || _textColumns.Contains(column))
            {
                string sa = Convert.ToString(a) ?? string.Empty;
                string sb = Convert.ToString(b) ?? string.Empty;
                return _naturalSort
                    ? string.Compare(NaturalKey(sa), NaturalKey(sb), StringComparison.OrdinalIgnoreCase)
                    : string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
            }

            if (a.GetType() == b.GetType() && a is IComparable comparable)
                return comparable.CompareTo(b);
            if (a is IConvertible && b is IConvertible)
            {
                try { return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b)); }
                catch (Exception) { }
            }
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The natural sort key of a text: commas read as dots, the first six dot-separated sections,
        /// digit-only sections of up to nine digits right-aligned to ten digits, other sections
        /// prefixed with 'Z'.
        /// </summary>
        internal static string NaturalKey(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            string[] sections = value.Replace(',', '.').Split('.');
            var key = new StringBuilder();
            for (int i = 0; i < sections.Length && i < NaturalSectionCount; i++)
            {
                if (i > 0)
                    key.Append('.');
                string section = sections[i];
                bool digits = section.Length is > 0 and <= 9 && section.All(char.IsAsciiDigit);
                key.Append(digits ? section.PadLeft(10, '0') : "Z" + section);
            }
            return key.ToString();
        }
    }
}
