/*
 * Adds a date/time format choice to the shared column settings, using the same hand-written
 * notifying property pattern as Align.
 */
using System.ComponentModel.DataAnnotations;

namespace PririDex.SharedComponents.DisplaySettings.Columns
{
    public class DateColumnProperty : ColumnProperty
    {
        private DateTimeFormat _dateTimeFormat;

        /// <summary>
        /// Datum/Uhrzeit Format
        /// </summary>
        [Editable(true)]
        [Display(Name = "Datum/Uhrzeit Format")]
        [EnumDataType(typeof(DateTimeFormat))]
        public DateTimeFormat DateTimeFormat
        {
            get => _dateTimeFormat;
            set
            {
                _dateTimeFormat = value;
                // Notifies on each set, even if the format stays the same.
                OnPropertyChanged(nameof(DateTimeFormat));
            }
        }
    }
}
