/*
 * Adds text-column settings: line wrapping and whether to show a summary as generated observable
 * properties, plus the summary function as a hand-written property that notifies on every set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace PririDex.SharedComponents.DisplaySettings.Columns
{
    public partial class TextColumnProperty : ColumnProperty 
    {
        /// <summary>
        /// Backing field for SumFunc; it sits outside the generator, so the setter below raises the
        /// notification itself.
        /// </summary>
        private SumFuncEnum _sumFunc;

        /// <summary>
        /// Zeilenumbruch anzeigen
        /// </summary>
        [Editable(true)]
        [Display(Name = "Zeilenumbruch anzeigen")]
        [ObservableProperty]
        private bool _multiline = false;

        /// <summary>
        /// Summierung anzeigen
        /// </summary>
        [Editable(true)]
        [Display(Name = "Summierung anzeigen")]
        [ObservableProperty]
        private bool _showSum = false;

        /// <summary>
        /// Funktion
        /// </summary>
        [Editable(true)]
        [Display(Name = "Funktion")]
        [EnumDataType(typeof(SumFuncEnum))]
        public SumFuncEnum SumFunc
        {
            get => _sumFunc;
            set
            {
                _sumFunc = value;
                OnPropertyChanged(nameof(SumFunc));
            }
        }
    }
}
