/*
 * Settings for a search: a token, an optional start date, the search data object and the column
 * settings. The data object and column settings never start as null.
 */
using System;

namespace PririDex.Common.Objects
{
    public class SearchSettings
    {
        public string Token { get; set; }
        public DateTime? DateFrom { get; set; }
        public SeltavanObject searchData { get; set; } = new SeltavanObject();
        public ColumnSettings[] ColumnSettings { get; set; } = Array.Empty<ColumnSettings>();
    }
}
