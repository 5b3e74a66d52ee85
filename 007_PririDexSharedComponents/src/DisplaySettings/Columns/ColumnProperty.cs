/*
 * Holds one grid column's display settings as an observable object. Fields marked
 * ObservableProperty become generated properties that raise PropertyChanged, while Align and
 * GroupInterval are written by hand over explicit backing fields. Editable and Display attributes
 * mark which settings a user may change and supply their German labels. Subclasses add settings
 * for particular column types in the same way.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace PririDex.SharedComponents.DisplaySettings.Columns
{
    public partial class ColumnProperty : ObservableObject
    {
        /// <summary>
        /// These backing fields carry no ObservableProperty attribute, so the generator ignores
        /// them and the hand-written setters must raise the notification themselves.
        /// </summary>
        private AlignEnum _align;
        private GroupIntervalEnum _groupInterval;

        /// <summary>
        /// ID
        /// </summary>
        [Editable(false)]
        [ObservableProperty]
        private string _id = string.Empty;

        /// <summary>
        /// Interne Bezeichnung
        /// </summary>
        [Editable(false)]
        [Display(Name = "Interne Bezeichnung")]
        [ObservableProperty]
        private string _columnName = string.Empty;

        /// <summary>
        /// Standard Bezeichnung
        /// </summary>
        [Editable(false)]
        [Display(Name = "Standard Bezeichnung")]
        [ObservableProperty]
        private string _displayName = string.Empty;

        /// <summary>
        /// Anwender Bezeichnung
        /// </summary>
        [Editable(true)]
        [Display(Name = "Anwender Bezeichnung")]
        [ObservableProperty]
        private string _userDisplayName = string.Empty;

        /// <summary>
        /// Ausrichtung
        /// </summary>
        [Editable(true)]
        [Display(Name = "Ausrichtung")]
        [EnumDataType(typeof(AlignEnum))]
        public AlignEnum Align
        {
            get => _align;
            set
            {
                // Raises PropertyChanged on every assignment, even when the value is unchanged,
                // whereas the generated setters compare the old and new values first.
                _align = value;
                OnPropertyChanged(nameof(Align));
            }
        }

        /// <summary>
        /// Breite
        /// </summary>
        [Editable(true)]
        [Display(Name = "Breite")]
        [ObservableProperty]
        private int _width = -2;

        /// <summary>
        /// Spaltenbreite auf Zelleninhalt anpassen
        /// </summary>
        [Editable(true)]
        [Display(Name = "Spaltenbreite anpassen")]
        [ObservableProperty]
        private bool _autoSize = true;

        /// <summary>
        /// Gruppierung ausblenden
        /// </summary>
        [Editable(true)]
        [Display(Name = "Gruppierung ausblenden")]
        [ObservableProperty]
        private bool _hideWhenGrouped = true;

        /// <summary>
        /// Datums Gruppierungsintervall
        /// </summary>
        [Editable(true)]
        [Display(Name = "Gruppierungsintervall")]
        [EnumDataType(typeof(GroupIntervalEnum))]
        public GroupIntervalEnum GroupInterval
        {
            get => _groupInterval;
            set
            {
                // Notifies unconditionally, the same way as Align.
                _groupInterval = value;
                OnPropertyChanged(nameof(GroupInterval));
            }
        }

    }
}
