/*
 * Settings for loading a named view: a token, an optional start date, optional class and object
 * ids, and column settings that start as an empty array.
 */
using System;

namespace PririDex.Common.Objects.Views
{
    public class ViewSettings
    {
        public string Token { get; set; }
        public string ViewName { get; set; }
        public DateTime? DateFrom { get; set; }
        public int? ClassId { get; set; }
        public int? ObjectId { get; set; }
        public ColumnSettings[] ColumnSettings { get; set; } = Array.Empty<ColumnSettings>();
    }
}
