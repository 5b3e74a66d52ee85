/*
 * Extends the shared column settings with a lookup icon format, exposed as a hand-written property
 * that raises PropertyChanged on every set.
 */
using System.ComponentModel.DataAnnotations;

namespace PririDex.SharedComponents.DisplaySettings.Columns
{
    public class LookupColumnProperty : ColumnProperty
    {
        private LookupIconEnum _lookupFormat;

        /// <summary>
        /// Lookup Format
        /// </summary>
        [Editable(true)]
        [Display(Name = "Lookup Format")]
        [EnumDataType(typeof(LookupIconEnum))]
        public LookupIconEnum LookupFormat
        {
            get => _lookupFormat;
            set
            {
                _lookupFormat = value;
                // nameof keeps the notified name in step with the property if it is renamed.
                OnPropertyChanged(nameof(LookupFormat));
            }
        }
    }
}
