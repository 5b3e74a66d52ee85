namespace PririDex.SharedComponents.DisplaySettings.View;

using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Darstellungseinstellungen
/// </summary>
public partial class ViewSettings : ObservableObject
{
    #region field
    /// <summary>
    /// Darstellungseinstellungen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Zeilenfilter")]
    [ObservableProperty]
    private bool _showFilter = true;

    /// <summary>
    /// gruppieren
    /// </summary>
    [Editable(true)]
    [Display(Name = "Gruppierung")]
    [ObservableProperty]
    private bool _showGrouping = true;

    /// <summary>
    /// bekannte Anzeigefelder aktivieren / ausschalten
    /// </summary>
    [Editable(true)]
    [Display(Name = "Beschreibenden Namen")]
    [ObservableProperty]
    private bool _showDisplayFields = true;

    /// <summary>
    /// Vater in der Linkliste anzeigen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Vater in Linkliste")]
    [ObservableProperty]
    private bool _showParentInLinkList = true;

    /// <summary>
    /// Klassenicons anzeigen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Klassenicons")]
    [ObservableProperty]
    private bool _showClassIcons = true;

    /// <summary>
    /// Dokumentenstatusicon anzeigen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Dokumentenstatusicon")]
    [ObservableProperty]
    private bool _showDocStatus = true;

    /// <summary>
    /// keine ungültigen Objekte zeigen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Nur gültige Objekte")]
    [ObservableProperty]
    private bool _showOnlyValid = true;

    /// <summary>
    /// nur die Neusten Versionen zeigen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Nur neuste Version")]
    [ObservableProperty]
    private bool _showOnlyNewestVersion = true;

    /// <summary>
    /// letzte Selektion speichern
    /// </summary>
    [Editable(true)]
    [Display(Name = "Letzte Selektion speichern")]
    [ObservableProperty]
    private bool _saveLastSelection = true;

    /// <summary>
    /// GridFilter aktivieren?
    /// </summary>
    [Editable(true)]
    [Display(Name = "Gridfilter")]
    [ObservableProperty]
    private bool _showGridFilter;

    /// <summary>
    /// Natürliche Sortierung verwenden
    /// </summary>
    [Editable(true)]
    [Display(Name = "Natürliche Sortierung")]
    [ObservableProperty]
    private bool _naturalSort = true;

    /// <summary>
    /// Ist das Grid Breitesensitiv
    /// </summary>
    [Editable(true)]
    [Display(Name = "Gridbreite anpassen")]
    [ObservableProperty]
    private bool _autoSizeGrid = true;

    /// <summary>
    /// Soll beim Ablegen die 1.2.2.1 Reihenfolge verwendet werden?
    /// </summary>
    [Editable(true)]
    [Display(Name = "Ablagereihenfolge")]
    [ObservableProperty]
    private bool _ablageReihenfolge = true;

    /// <summary>
    /// Darstellungseinstellungen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Aufgeklappte Ebenen Hauptansicht")]
    [ObservableProperty]
    private int _expandLevel;

    /// <summary>
    /// Darstellungseinstellungen
    /// </summary>
    [Editable(true)]
    [Display(Name = "Aufgeklappte Ebenen Linkliste")]
    [ObservableProperty]
    private int _expandLevelLinkList;
    #endregion field
}
