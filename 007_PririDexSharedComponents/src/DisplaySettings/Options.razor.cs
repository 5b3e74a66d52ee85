/*
 * Renders a settings dialog as a hand-built Blazor render tree: a Telerik tab strip supplies only
 * the five tab headers, and five panels below it each hold a TelerikForm bound to the option model
 * that `StateProvider.GetOptions()` returns. Every editor is a small RenderFragment factory that
 * shows the current model value and writes changes straight back into that model through a setter
 * lambda, so the dialog keeps no copy of the settings. The selected tab colour is never edited
 * directly: a slider picks a lighten or darken percent, which is applied to the inactive tab
 * colour and stored as a hex value, and a remembered percent keeps the slider from drifting on
 * round trips. Switching tabs only changes which panel is visible; all panels stay rendered. A
 * separate helper converts a typed column description into the string codes of a grid view column.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Sentry;
using PririDex.SharedComponents.DisplaySettings.Columns;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Has no `.razor` markup; `BuildRenderTree` is overridden and builds all output in C#.
/// </summary>
public class Options : ComponentBase
{
    [Parameter]
    public string ViewName { get; set; } = null!;

    [Parameter]
    public string ViewQuery { get; set; } = string.Empty;

    [Parameter]
    public Common.Objects.Seltavan.Class? ChildClass { get; set; }

    [Parameter]
    public Common.Objects.Seltavan.Class? ParentClass { get; set; }

    /// <summary>
    /// These two ids are also written as CSS selectors in StyleMarkup, so a change here must be
    /// made there too.
    /// </summary>
    private string _listBoxId = "first-listbox";
    private string _connectedListBoxId = "connected-listbox";

    [Inject]
    private Common.Identity.IAccountManagement StateProvider { get; set; } = null!;

    private IEnumerable<GridColumnModel> UnUsedItems { get; set; } = [];

    private IEnumerable<GridColumnModel> SelectedUnUsedItems { get; set; } = [];

    private IEnumerable<GridColumnModel> UsedItems { get; set; } = [];

    private IEnumerable<GridColumnModel> SelectedUsedItems { get; set; } = [];


    [Inject]
    private Common.Icons.IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private Infrastructure.Service.IHelperService? HelperService { get; set; }

    [Inject]
    private Infrastructure.Service.ICameraService CameraService { get; set; } = null!;

    [Inject]
    private SharedComponents.Loading.SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private Common.Logging.MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private SharedComponents.Services.ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Parameter]
    public EventCallback<GridViewSettingsChangedEventArgs> GridViewSettingsChanged { get; set; }

    #region TabControl
    /// <summary>
    /// `AddTabPanel` reads this field directly to choose which panel to show, so the index and the
    /// panel order must agree.
    /// </summary>
    private int _activeTabIndex;

    /// <summary>
    /// The position of each id is its tab index and its panel index in BuildRenderTree (0 general
    /// through 4 tree view). Each id is also used as the tab title, so reordering or renaming has
    /// to be done in both places.
    /// </summary>
    private static readonly string[] TabIds = ["Allgemein", "Profilkarte", "Grideinstellungen", "Linkliste", "TreeView"];

    private int ActiveTabIndex
    {
        get => _activeTabIndex;
        // The tab strip reports changes through ActiveTabId. StateHasChanged makes the panel
        // styles re-render so the newly chosen panel is shown.
        set
        {
            _activeTabIndex = value;
            StateHasChanged();
        }
    }

    private string ActiveTabId
    {
        // Converts the numeric index into the id the tab strip expects, using the shared
        // TabStripTabIds helper over TabIds.
        get => Controls.TabStripTabIds.IdAt(TabIds, ActiveTabIndex);
        set
        {
            // An id not found in TabIds gives a negative index and is ignored, so the active tab
            // stays where it was.
            var i = Controls.TabStripTabIds.IndexOf(TabIds, value);
            if (i >= 0)
            {
                ActiveTabIndex = i;
            }
        }
    }

    /// <summary>
    /// Evaluated again on every access, so each editor, the shade logic and the forms all go
    /// through `GetOptions()` rather than holding a copy.
    /// </summary>
    private Common.Models.DisplaySettings.OptionModel ColumnProperty => StateProvider.GetOptions();

    #endregion

    #region Tab controls

    /// <summary>
    /// Slider bounds and seed for the selected tab shade. Negative values darken and positive
    /// values lighten the inactive colour. 18 is used when no percent can be derived from the
    /// stored colour.
    /// </summary>
    private const int DefaultSelectedShadePercent = 18;
    private const int MinSelectedShadePercent = -50;
    private const int MaxSelectedShadePercent = 50;

    /// <summary>
    /// Falls back to a fixed colour when there is no model or the model returns no effective
    /// inactive colour. All shade calculations use this value as their base.
    /// </summary>
    private string EffectiveInactiveColor =>
        ColumnProperty?.GetEffectiveTabInactiveColor(StateProvider) ?? "#A0B1C8";

    /// <summary>
    /// A stored selected colour that normalizes as hex wins. Otherwise the colour is derived from
    /// the base. Example: with no stored colour and the slider at +18, the swatch shows the
    /// inactive colour lightened by 18 percent.
    /// </summary>
    private string EffectiveSelectedColor =>
        Common.DisplaySettings.ThemeColorPolicy.TryNormalizeHex(ColumnProperty?.TabSelectedColor, out var selected)
            ? selected
            : Common.DisplaySettings.ThemeColorPolicy.Lighten(EffectiveInactiveColor, SelectedShadePercent);

    /// <summary>
    /// Last percent chosen via the slider. This is the only place a shade percent is
    /// <b>read</b>: the selected colour in the settings only ever stores its result. Deriving
    /// the percent back from the stored colour again and again lets a couple of lost 8-bit
    /// roundings drift the slider (one bit shifts more than two percent), so the applied
    /// colour is preferred as long as the stored colour still belongs to this shade.
    /// </summary>
    private int? _chosenShadePercent;

    /// <summary>
    /// Slider position: the percent used for the selected colour, seeded from the colour
    /// that is already stored and clamped to the slider range.
    /// </summary>
    private int SelectedShadePercent
    {
        get
        {
            // Both values are read once, so the match check and the estimate use the same base and
            // stored colour.
            string inactive = EffectiveInactiveColor;
            string? stored = ColumnProperty?.TabSelectedColor;

            // Example: the user drags to +20, and the setter stores Lighten(inactive, 20). On the
            // next render the stored hex equals that result, so 20 is returned exactly instead of
            // an estimate that rounding might put at 19 or 21. If the inactive colour or the
            // stored colour changed some other way, the comparison fails and the estimate is used.
            if (_chosenShadePercent is int chosen
                && Common.DisplaySettings.ThemeColorPolicy.TryNormalizeHex(stored, out string storedHex)
                && storedHex == Common.DisplaySettings.ThemeColorPolicy.Lighten(inactive, chosen))
            {
                return chosen;
            }

            // Derives the percent from the stored colour relative to the base, with the default
            // and the slider bounds passed so the result fits the slider.
            return Common.DisplaySettings.ThemeColorPolicy.EstimateLightenPercent(
                inactive,
                stored,
                DefaultSelectedShadePercent,
                MinSelectedShadePercent,
                MaxSelectedShadePercent);
        }
        set
        {
            // The percent is recorded before the colour is written, so the next getter call finds
            // a matching stored colour and returns this exact value.
            _chosenShadePercent = value;
            // Without a model, only the percent is remembered and nothing is stored.
            if (ColumnProperty is not null)
            {
                ColumnProperty.TabSelectedColor =
                    Common.DisplaySettings.ThemeColorPolicy.Lighten(EffectiveInactiveColor, value);
            }
        }
    }

    /// <summary>
    /// Changing the inactive colour must not move the selected one: the current shade is kept
    /// and re-applied on the new base. An empty value means "use the theme default", so the
    /// selected colour has to be cleared alongside it, otherwise it would be shaded from the
    /// default and end up further away from its own base than the user intended.
    /// </summary>
    private void OnTabInactiveColorChanged(string value)
    {
        // Without a model there is nothing to update, and the shade getter would only estimate
        // from the fallback colour.
        if (ColumnProperty is null)
        {
            return;
        }

        // The shade must be read before TabInactiveColor changes, because the getter compares the
        // stored colour against the current base. After the change, that comparison would no
        // longer match and the percent would be estimated from the wrong base.
        int keptShade = SelectedShadePercent;
        _chosenShadePercent = keptShade;

        // Written before the selected colour, so EffectiveInactiveColor in the next statement is
        // computed from the new value.
        ColumnProperty.TabInactiveColor = value;
        ColumnProperty.TabSelectedColor = string.IsNullOrWhiteSpace(value)
            ? null
            : Common.DisplaySettings.ThemeColorPolicy.Lighten(EffectiveInactiveColor, keptShade);
    }

    /// <summary>Treffer-Anzeige-Farbe; Standard ist #FFB300.</summary>
    private string SearchDisplayColorValue
    {
        get
        {
            string? c = ColumnProperty?.SearchDisplayColor;
            // A blank value and the literal "(Leer)" (matched case-sensitively) both show the
            // default colour. Any other string is passed through unchanged, even if it is not a
            // valid colour.
            return string.IsNullOrWhiteSpace(c) || string.Equals(c, "(Leer)", StringComparison.Ordinal) ? "#FFB300" : c;
        }
        set
        {
            // Without a model, the picked value is dropped.
            if (ColumnProperty is not null)
            {
                ColumnProperty.SearchDisplayColor = value;
            }
        }
    }


    #endregion

    #region ListBox with draggable items

    private Dictionary<string, Common.Objects.GridViewColumn> _columns = [];

    /// <summary>
    /// Each list box accepts drops only from the other one, so items can move between the two lists
    /// but not within one through these sources.
    /// </summary>
    private List<string> ListBoxDropSources => [_connectedListBoxId];

    private List<string> ConnectedListBoxDropSources => [_listBoxId];

    #endregion

    /// <summary>
    /// Copies a typed column description into the string fields of a grid view column. Booleans
    /// become "1" or "0", and enums become the decimal text of their integer value. For example, an
    /// Align enum member whose value is 2 becomes "2".
    /// </summary>
    private void SaveChangesToColumn(Columns.ColumnProperty col, Common.Objects.GridViewColumn gvc)
    {
        gvc.Display = col.UserDisplayName;

        gvc.Width = col.Width.ToString();
        gvc.HideWhenGrouped = col.HideWhenGrouped ? "1" : "0";

        gvc.TextAlign = ((int)col.Align).ToString();

        gvc.GroupInterval = ((int)col.GroupInterval).ToString();
        gvc.AutoSizeColumn = col.AutoSize ? "1" : "0";

        // Lookup format codes: IconAndText gives "1", Icon gives "2", and any other value gives
        // "0". This check does not depend on the date or text branch below.
        if (col is LookupColumnProperty lcp)
        {
            if (lcp.LookupFormat == LookupIconEnum.IconAndText)
            {
                gvc.IndicatorColor = "1";
            }
            else if (lcp.LookupFormat == LookupIconEnum.Icon)
            {
                gvc.IndicatorColor = "2";
            }
            else
            {
                gvc.IndicatorColor = "0";
            }
        }

        // A date column never receives the text settings (MultiLine, SumColumn, AggFunc), because
        // the two branches exclude each other.
        if (col is DateColumnProperty dcp)
        {
            try
            {
                // Finds the enum field whose name matches the chosen format, so that its
                // DescriptionAttribute can be read.
                string[] names = Enum.GetNames(typeof(DateTimeFormat));
                Type x = typeof(DateTimeFormat);
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] == dcp.DateTimeFormat.ToString())
                    {
                        System.Reflection.FieldInfo? fi = x.GetField(names[i]);
                        if (fi is not null)
                        {
                            // A field without a DescriptionAttribute, or any other exception in
                            // this block, ends in the empty catch. gvc.DateTimeFormat then keeps
                            // its previous value.
                            System.ComponentModel.DescriptionAttribute dna = (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(System.ComponentModel.DescriptionAttribute))!;

                            // Only descriptions starting with "Format:" carry a pattern. The slice
                            // skips those 7 characters, so "Format:X" stores "X". A description
                            // without the prefix leaves the format unchanged and the loop
                            // continues.
                            if (dna.Description.StartsWith("Format:"))
                            {
                                gvc.DateTimeFormat = dna.Description[7..];
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        else if (col is TextColumnProperty tcp)
        {
            gvc.MultiLine = tcp.Multiline ? "1" : "0";
            gvc.SumColumn = tcp.ShowSum ? "1" : "0";

            // The aggregate function is stored as the integer value of the SumFunc enum, the same
            // way as Align and GroupInterval.
            gvc.AggFunc = ((int)tcp.SumFunc).ToString();
        }
    }

    private void SaveChangesToColumn()
    {
    }

    #region Layout

    /// <summary>
    /// Emitted at the start of every render. The two id selectors match _listBoxId and
    /// _connectedListBoxId. The tab strip's own content area is collapsed because panel content is
    /// rendered below the strip rather than inside it.
    /// </summary>
    private const string StyleMarkup = """
        <style>
            .k-listbox {
            height: 500px;
            }

            #first-listbox {
            width: 270px;
            }

            #connected-listbox {
            margin-left: 0.6em;
            width: 270px;
            }

            .demo-section label {
            margin-bottom: 5px;
            font-weight: bold;
            display: inline-block;
            }


            .k-form-label {
            width: 40% !important;
            }


            .container {
            display: flex;
            justify-content: space-between;
            }

            .listboxes {
            display: flex;
            }

            .form-container {
            width: 500px;
            }

            .container .k-tabstrip-top > .k-content,
            .container .k-tabstrip-top > .k-tabstrip-content {
                visibility: collapse
            }

            .container .k-form-legend {
                visibility: hidden
            }

            .option-iconsize .k-dropdownlist {
                width: min-content;
            }

            /* Telerik focuses the color editor while the popup still slides in. With overflow: hidden the browser
               scrolls the animation container to that focused editor, so a popup that flips above its picker jumps
               and seems to open and close twice. overflow: clip clips the same way but cannot be scrolled. */
            .k-animation-container:has(.k-colorpicker-popup) {
                overflow: clip !important;
            }

        </style>
        """;

    /// <summary>
    /// The doubled backslash becomes a single CSS escape in the variable name. The width fills the
    /// row next to the label, which StyleMarkup sets to 40 percent.
    /// </summary>
    private const string FontFieldWrapStyle = "width: calc(60% - var(--kendo-spacing-2\\.5, .625rem));";

    /// <summary>
    /// Shown as a tooltip on both the label and the editor of settings that are kept only on the
    /// current device.
    /// </summary>
    private const string LocalOnlyTitle = "Nur auf diesem Gerät gespeichert";

    /// <summary>
    /// Sequence numbers are fixed literals so the Blazor diff can match frames between renders. The
    /// panels below have their own nested numbering through regions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, StyleMarkup);
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "container");
        builder.AddMarkupContent(3, "<div class=\"listboxes\"></div>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "optionstab");
        builder.AddAttribute(8, "style", "height: 40px; width: 100%;");
        builder.OpenComponent<TelerikTabStrip>(9);
        builder.AddComponentParameter(10, "Class", "sm-windowtab sm-accent-tabs");
        builder.AddComponentParameter(11, "OverflowMode", TabStripOverflowMode.Scroll);
        builder.AddComponentParameter(12, "Width", "100%");
        builder.AddComponentParameter(13, "TabPosition", TabPosition.Top);
        // Tab content is not persisted because the tabs have no content of their own. The panels
        // are rendered after the strip.
        builder.AddComponentParameter(14, "PersistTabContent", false);
        builder.AddComponentParameter(15, "ActiveTabId", ActiveTabId);
        // Two-way binding: the strip reports the newly clicked id, and the ActiveTabId setter
        // turns it into an index and triggers a re-render.
        builder.AddComponentParameter(16, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, value => ActiveTabId = value));
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)RenderTabs);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "style");
        // The third argument is the panel's tab index and must equal the position of the same id
        // in TabIds. Only the matching panel gets an empty style; all others get the hidden style.
        AddTabPanel(builder, 20, 0, "display: none;", FormGroupContent("Allgemein", RenderGeneralItems));
        AddTabPanel(builder, 21, 1, "display: none;", FormGroupContent("Profilkarte", RenderProfileCardItems));
        AddTabPanel(builder, 22, 2, "display: none; ", FormGroupContent("Grideinstellungen", RenderGridItems));
        AddTabPanel(builder, 23, 3, "display: none;", FormGroupContent("Linkliste", RenderLinkListItems));
        AddTabPanel(builder, 24, 4, "display: none;", FormGroupContent("TreeView", RenderTreeViewItems));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Every tab is emitted with sequence 0 inside the loop, so SetKey on the tab id is what lets
    /// the diff keep each tab matched to its own entry.
    /// </summary>
    private static void RenderTabs(RenderTreeBuilder builder)
    {
        foreach (string tabId in TabIds)
        {
            builder.OpenComponent<TabStripTab>(0);
            builder.AddComponentParameter(1, "Title", tabId);
            builder.AddComponentParameter(2, "Id", tabId);
            builder.AddComponentParameter(3, "Disabled", false);
            builder.AddComponentParameter(4, "Visible", true);
            builder.SetKey(tabId);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// OpenRegion gives each panel its own sequence space, so the inner numbers can start at 0 in
    /// every panel. Hidden panels are still fully rendered, only styled out of view.
    /// </summary>
    private void AddTabPanel(RenderTreeBuilder builder, int sequence, int tabIndex, string hiddenStyle, RenderFragment formItems)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", _activeTabIndex == tabIndex ? "" : hiddenStyle);
        builder.OpenComponent<TelerikForm>(2);
        // All five forms are bound to the same model object, so an edit in one panel is visible to
        // the others without copying.
        builder.AddComponentParameter(3, "Model", ColumnProperty);
        builder.AddComponentParameter(4, "Orientation", FormOrientation.Horizontal);
        builder.AddComponentParameter(5, "FormItems", formItems);
        // An empty FormButtons fragment is passed; changes go straight into the model, so the form
        // has no buttons to show.
        builder.AddComponentParameter(6, "FormButtons", (RenderFragment)(_ => { }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The child items are added only when the model is present. This guard lets the item renderers
    /// below read ColumnProperty's members without their own null checks.
    /// </summary>
    private RenderFragment FormGroupContent(string labelText, RenderFragment items) => builder =>
    {
        builder.OpenComponent<FormGroup>(0);
        builder.AddComponentParameter(1, "LabelText", labelText);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(inner =>
        {
            if (ColumnProperty is not null)
            {
                inner.AddContent(0, items);
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Each item pairs a FormItem field name with a custom template. The editor receives the value
    /// read at render time and a setter that writes into the model.
    /// </summary>
    private void RenderGeneralItems(RenderTreeBuilder builder)
    {
        AddFormItem(builder, 0, "PrimaryColor", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Allgemeines Farbschema",
                ColorPickerEditor(null, ColumnProperty.PrimaryColor, v => ColumnProperty.PrimaryColor = v, () => ColumnProperty.PrimaryColor)));

        AddFormItem(builder, 1, "Theme", null, FormEditorType.TextBox,
            LabeledField(null, "Theme", ThemeChooserEditor()));

        AddFormItem(builder, 2, "ShowVersions", null, FormEditorType.CheckBox,
            LabeledField(null, "Versionen anzeigen",
                CheckBoxEditor(ColumnProperty.ShowVersions, v => ColumnProperty.ShowVersions = v, () => ColumnProperty.ShowVersions)));

        AddFormItem(builder, 3, "HorizontalView", null, FormEditorType.CheckBox,
            LabeledField(null, "Hauptansicht horizontal",
                CheckBoxEditor(ColumnProperty.HorizontalView, v => ColumnProperty.HorizontalView = v, () => ColumnProperty.HorizontalView)));

        AddFormItem(builder, 4, "CopyLinks", null, FormEditorType.CheckBox,
            LabeledField(null, "Beim übernehmen Links immer kopieren",
                CheckBoxEditor(ColumnProperty.CopyLinks, v => ColumnProperty.CopyLinks = v, () => ColumnProperty.CopyLinks)));

        AddFormItem(builder, 5, "MarkUnreadObjects", null, FormEditorType.CheckBox,
            LabeledField(null, "Ungelesene Objekte markieren",
                CheckBoxEditor(ColumnProperty.MarkUnreadObjects, v => ColumnProperty.MarkUnreadObjects = v, () => ColumnProperty.MarkUnreadObjects)));

        AddFormItem(builder, 6, "SaveLastView", null, FormEditorType.CheckBox,
            LabeledField(null, "Letzen geöffneten View als Standard",
                CheckBoxEditor(ColumnProperty.SaveLastView, v => ColumnProperty.SaveLastView = v, () => ColumnProperty.SaveLastView)));

        AddFormItem(builder, 7, "GeneralFont", null, FormEditorType.TextBox,
            LabeledField(null, "Schriftart",
                FontSelectorEditor(ColumnProperty.GeneralFont, v => ColumnProperty.GeneralFont = v),
                wrapStyle: FontFieldWrapStyle));

        AddFormItem(builder, 8, "GeneralBackgroundColor", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Hintergrundfarbe",
                ColorPickerEditor(null, ColumnProperty.GeneralBackgroundColor, v => ColumnProperty.GeneralBackgroundColor = v, () => ColumnProperty.GeneralBackgroundColor)));

        AddFormItem(builder, 9, "GeneralFontColor", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Schriftfarbe",
                ColorPickerEditor(null, ColumnProperty.GeneralFontColor, v => ColumnProperty.GeneralFontColor = v, () => ColumnProperty.GeneralFontColor)));

        AddFormItem(builder, 10, "TabPageFont", null, FormEditorType.TextBox,
            LabeledField(null, "Tabreiter",
                FontSelectorEditor(ColumnProperty.TabPageFont, v => ColumnProperty.TabPageFont = v),
                wrapStyle: FontFieldWrapStyle));

        AddFormItem(builder, 11, "SplitterColor", null, FormEditorType.TextBox,
            LabeledField(null, "Splitter Farbe",
                ColorPickerEditor(null, ColumnProperty.SplitterColor, v => ColumnProperty.SplitterColor = v, () => ColumnProperty.SplitterColor)));

        // Routed through OnTabInactiveColorChanged rather than a plain setter, so the selected tab
        // colour keeps its shade on the new base.
        AddFormItem(builder, 12, "TabInactiveColor", "option-tab-inactive-color", FormEditorType.TextBox,
            LabeledField("TabInactiveColor", "Tabreiter Farbe",
                ColorPickerEditor("TabInactiveColor", ColumnProperty.TabInactiveColor, OnTabInactiveColorChanged, () => ColumnProperty.TabInactiveColor)));

        // Uses the shade slider instead of a colour picker, so the selected colour is always
        // derived from the inactive colour.
        AddFormItem(builder, 13, "TabSelectedColor", "option-tab-selected-color", FormEditorType.TextBox,
            LabeledField(null, "Tabreiter Farbe (selektiert)", SelectedShadeEditor()));

        AddFormItem(builder, 14, "KopfleisteColor", "option-kopfleiste-color", FormEditorType.TextBox,
            LabeledField("KopfleisteColor", "Kopfleiste Farbe",
                ColorPickerEditor("KopfleisteColor", ColumnProperty.KopfleisteColor, v => ColumnProperty.KopfleisteColor = v, () => ColumnProperty.KopfleisteColor)));

        AddFormItem(builder, 15, "DebugMode", null, FormEditorType.CheckBox,
            LabeledField(null, "Debug Modus",
                CheckBoxEditor(ColumnProperty.DebugMode, v => ColumnProperty.DebugMode = v, () => ColumnProperty.DebugMode),
                title: LocalOnlyTitle));

        AddFormItem(builder, 16, "ShowProfileCard", null, FormEditorType.CheckBox,
            LabeledField(null, "Profilkarte anzeigen",
                CheckBoxEditor(ColumnProperty.ShowProfileCard, v => ColumnProperty.ShowProfileCard = v, () => ColumnProperty.ShowProfileCard),
                title: LocalOnlyTitle));
    }

    private void RenderProfileCardItems(RenderTreeBuilder builder)
    {
        AddFormItem(builder, 0, "ReadOnlyFieldColor", null, FormEditorType.TextBox,
            LabeledField("ReadOnlyFieldColor", "Schreibschutz Farbe",
                ColorPickerEditor("ReadOnlyFieldColor", ColumnProperty.ReadOnlyFieldColor, v => ColumnProperty.ReadOnlyFieldColor = v, () => ColumnProperty.ReadOnlyFieldColor)));

        AddFormItem(builder, 1, "RequiredFieldColor", null, FormEditorType.TextBox,
            LabeledField("RequiredFieldColor", "Mussfeld Farbe",
                ColorPickerEditor("RequiredFieldColor", ColumnProperty.RequiredFieldColor, v => ColumnProperty.RequiredFieldColor = v, () => ColumnProperty.RequiredFieldColor)));

        AddFormItem(builder, 2, "NonEditFieldColor", null, FormEditorType.TextBox,
            LabeledField("NonEditFieldColor", "Ansichtsfarbe",
                ColorPickerEditor("NonEditFieldColor", ColumnProperty.NonEditFieldColor, v => ColumnProperty.NonEditFieldColor = v, () => ColumnProperty.NonEditFieldColor)));

        AddFormItem(builder, 3, "PcLinkTabColor", null, FormEditorType.TextBox,
            LabeledField("NonEditFieldColor", "Linkfarbe",
                ColorPickerEditor("NonEditFieldColor", ColumnProperty.PcLinkTabColor, v => ColumnProperty.PcLinkTabColor = v, () => ColumnProperty.PcLinkTabColor)));

        AddFormItem(builder, 4, "ProfileCardColor1", null, FormEditorType.TextBox,
            LabeledField("ProfileCardColor1", "Farbe 1",
                ColorPickerEditor("ProfileCardColor1", ColumnProperty.ProfileCardColor1, v => ColumnProperty.ProfileCardColor1 = v, () => ColumnProperty.ProfileCardColor1)));

        // The second colour appears only when a gradient other than "0" is entered. Because every
        // editor callback re-renders this component, typing a gradient shows or hides this row at
        // once.
        if (ColumnProperty.ProfileCardGradient != "0" && !string.IsNullOrWhiteSpace(ColumnProperty.ProfileCardGradient))
        {
            AddFormItem(builder, 5, "ProfileCardColor2", null, FormEditorType.TextBox,
                LabeledField("ProfileCardColor2", "Farbe 2",
                    ColorPickerEditor("ProfileCardColor2", ColumnProperty.ProfileCardColor2, v => ColumnProperty.ProfileCardColor2 = v, () => ColumnProperty.ProfileCardColor2)));
        }

        AddFormItem(builder, 6, "ProfileCardGradient", null, FormEditorType.TextBox,
            LabeledField("ProfileCardGradient", "Gradient (Grad)",
                TextBoxEditor("ProfileCardGradient", ColumnProperty.ProfileCardGradient, v => ColumnProperty.ProfileCardGradient = v, () => ColumnProperty.ProfileCardGradient)));

        // No editor type or template is passed, so the form chooses its default editor for this
        // field.
        AddFormItem(builder, 7, "SearchDisplayMode", "option-searchdisplaymode");

        AddFormItem(builder, 8, "SearchDisplayColor", null, FormEditorType.TextBox,
            LabeledField("SearchDisplayColor", "Suchtreffer-Farbe",
                ColorPickerEditor("SearchDisplayColor", SearchDisplayColorValue, v => SearchDisplayColorValue = v, () => SearchDisplayColorValue, RenderSearchColorViews)));
    }

    private void RenderGridItems(RenderTreeBuilder builder)
    {
        AddFormItem(builder, 0, "GridAlternatingColor1", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Hintergrundfarbe 1",
                ColorPickerEditor(null, ColumnProperty.GridAlternatingColor1, v => ColumnProperty.GridAlternatingColor1 = v, () => ColumnProperty.GridAlternatingColor1)));

        AddFormItem(builder, 1, "GridAlternatingColor2", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Hintergrundfarbe 2",
                ColorPickerEditor(null, ColumnProperty.GridAlternatingColor2, v => ColumnProperty.GridAlternatingColor2 = v, () => ColumnProperty.GridAlternatingColor2)));

        AddFormItem(builder, 2, "GridSelectionColor", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Selektionsfarbe",
                ColorPickerEditor(null, ColumnProperty.GridSelectionColor, v => ColumnProperty.GridSelectionColor = v, () => ColumnProperty.GridSelectionColor)));

        AddFormItem(builder, 3, "GridHoverColor", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Farbe Maus Selektion",
                ColorPickerEditor(null, ColumnProperty.GridHoverColor, v => ColumnProperty.GridHoverColor = v, () => ColumnProperty.GridHoverColor)));

        // Like the other items without a template, the form's default editor is used. The class
        // lets StyleMarkup shrink its dropdown to its content.
        AddFormItem(builder, 4, "IconSize", "option-iconsize");

        AddFormItem(builder, 5, "GridFont", null, FormEditorType.TextBox,
            LabeledField("GridFont", "Schriftart",
                FontSelectorEditor(ColumnProperty.GridFont, v => ColumnProperty.GridFont = v),
                wrapStyle: FontFieldWrapStyle));

        AddFormItem(builder, 6, "FontColor", null, FormEditorType.TextBox,
            LabeledField("primaryColor", "Textfarbe",
                ColorPickerEditor(null, ColumnProperty.FontColor, v => ColumnProperty.FontColor = v, () => ColumnProperty.FontColor)));

        AddFormItem(builder, 7, "GridPaging", null, FormEditorType.TextBox,
            LabeledField("GridPaging", "Zeilenanzahl",
                TextBoxEditor("GridPaging", ColumnProperty.GridPaging, v => ColumnProperty.GridPaging = v, () => ColumnProperty.GridPaging)));
    }

    private void RenderLinkListItems(RenderTreeBuilder builder)
    {
        AddFormItem(builder, 0, "LinkListTabTextStyle", "option-tabtextstyle");
        // The class is reused from the icon-size items, so the same dropdown width rule applies
        // here.
        AddFormItem(builder, 1, "LinkListShowHierachicalLinks", "option-iconsize");
    }

    private void RenderTreeViewItems(RenderTreeBuilder builder)
    {
        AddFormItem(builder, 0, "TreeFont", null, FormEditorType.TextBox,
            LabeledField("TreeFont", "Schriftart",
                FontSelectorEditor(ColumnProperty.TreeFont, v => ColumnProperty.TreeFont = v),
                wrapStyle: FontFieldWrapStyle));

        AddFormItem(builder, 1, "TreeBackColor", null, FormEditorType.TextBox,
            LabeledField("TreeBackColor", "Hintergrundfarbe",
                ColorPickerEditor(null, ColumnProperty.TreeBackColor, v => ColumnProperty.TreeBackColor = v, () => ColumnProperty.TreeBackColor)));

        AddFormItem(builder, 2, "TreeFontColor", null, FormEditorType.TextBox,
            LabeledField("TreeFontColor", "Schriftfarbe",
                ColorPickerEditor(null, ColumnProperty.TreeFontColor, v => ColumnProperty.TreeFontColor = v, () => ColumnProperty.TreeFontColor)));

        // The class is reused from the icon-size items, so the same dropdown width rule applies
        // here.
        AddFormItem(builder, 3, "TreeIconSize", "option-iconsize");
    }

    /// <summary>
    /// Optional parameters are added only when given. Each keeps a fixed sequence number, so
    /// leaving one out does not shift the others. The region isolates these numbers from sibling
    /// items.
    /// </summary>
    private static void AddFormItem(RenderTreeBuilder builder, int sequence, string field, string? cssClass = null, FormEditorType? editorType = null, RenderFragment? template = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FormItem>(0);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(1, "Class", cssClass);
        }
        builder.AddComponentParameter(2, "Field", field);
        if (editorType is not null)
        {
            builder.AddComponentParameter(3, "EditorType", editorType);
        }
        if (template is not null)
        {
            builder.AddComponentParameter(4, "Template", template);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Produces a label plus an editor wrapper in the layout the horizontal Telerik form uses. The
    /// optional title is put on both elements so the tooltip appears over the whole row.
    /// </summary>
    private static RenderFragment LabeledField(string? labelFor, string label, RenderFragment editor, string? title = null, string? wrapStyle = null) => builder =>
    {
        builder.OpenElement(0, "label");
        if (labelFor is not null)
        {
            builder.AddAttribute(1, "for", labelFor);
        }
        builder.AddAttribute(2, "class", "k-label k-form-label");
        if (title is not null)
        {
            builder.AddAttribute(3, "title", title);
        }
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "k-form-field-wrap");
        if (wrapStyle is not null)
        {
            builder.AddAttribute(7, "style", wrapStyle);
        }
        if (title is not null)
        {
            builder.AddAttribute(8, "title", title);
        }
        builder.AddContent(9, editor);
        builder.CloseElement();
    };

    /// <summary>
    /// The callback is created with this component as receiver, so after each change Blazor
    /// re-renders the dialog and every derived display (swatch, conditional rows) updates. The
    /// value expression gives the form the identity of the bound field.
    /// </summary>
    private RenderFragment ColorPickerEditor(string? id, string value, Action<string> setValue, Expression<Func<string>> valueExpression, RenderFragment? views = null) => builder =>
    {
        builder.OpenComponent<TelerikColorPicker>(0);
        builder.AddComponentParameter(1, "ValueFormat", ColorFormat.Hex);
        if (id is not null)
        {
            builder.AddComponentParameter(2, "Id", id);
        }
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(5, "ValueExpression", valueExpression);
        if (views is not null)
        {
            builder.AddComponentParameter(6, "ColorPickerViews", views);
        }
        builder.CloseComponent();
    };

    /// <summary>
    /// Search colours offer a gradient view without an opacity editor, so picked values stay plain
    /// hex, plus a palette view.
    /// </summary>
    private static void RenderSearchColorViews(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ColorPickerGradientView>(0);
        builder.AddComponentParameter(1, "Format", ColorFormat.Hex);
        builder.AddComponentParameter(2, "ShowOpacityEditor", false);
        builder.CloseComponent();
        builder.OpenComponent<ColorPickerPaletteView>(3);
        builder.CloseComponent();
    }

    /// <summary>
    /// Unlike the other editors, no value expression is passed, so the form has no field identity
    /// for the font editors.
    /// </summary>
    private RenderFragment FontSelectorEditor(string value, Action<string> setValue) => builder =>
    {
        builder.OpenComponent<FontSelector>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
    };

    /// <summary>
    /// Uses the project's checkbox wrapper with the same value, callback and expression pattern as
    /// the other editors.
    /// </summary>
    private RenderFragment CheckBoxEditor(bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression) => builder =>
    {
        builder.OpenComponent<Controls.SmTelerikCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
        builder.AddComponentParameter(3, "ValueExpression", valueExpression);
        builder.CloseComponent();
    };

    private RenderFragment TextBoxEditor(string id, string value, Action<string> setValue, Expression<Func<string>> valueExpression) => builder =>
    {
        builder.OpenComponent<TelerikTextBox>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
    };

    /// <summary>
    /// The theme name is written straight into the model. Nothing here applies the theme; only the
    /// stored value changes.
    /// </summary>
    private RenderFragment ThemeChooserEditor() => builder =>
    {
        builder.OpenComponent<Controls.ThemeChooser>(0);
        builder.AddComponentParameter(1, "Value", ColumnProperty.Theme);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ColumnProperty.Theme = value));
        builder.CloseComponent();
    };

    /// <summary>
    /// A row with three parts: a slider bound to SelectedShadePercent, a swatch painted with
    /// EffectiveSelectedColor, and a signed percent label.
    /// </summary>
    private RenderFragment SelectedShadeEditor() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "option-tab-selected-row");

        builder.OpenComponent<TelerikSlider<int>>(2);
        builder.AddComponentParameter(3, "Class", "option-tab-selected-slider");
        builder.AddComponentParameter(4, "AriaLabel", "Tabreiter Farbe (selektiert): Aufhellung (+) oder Abdunklung (-) der Tabreiter Farbe in Prozent");
        builder.AddComponentParameter(5, "Min", MinSelectedShadePercent);
        builder.AddComponentParameter(6, "Max", MaxSelectedShadePercent);
        builder.AddComponentParameter(7, "SmallStep", 1);
        builder.AddComponentParameter(8, "LargeStep", 10);
        builder.AddComponentParameter(9, "ShowButtons", false);
        builder.AddComponentParameter(10, "TickPosition", SliderTickPosition.None);
        builder.AddComponentParameter(11, "Width", "180px");
        // Both the value and the change callback go through SelectedShadePercent. Dragging
        // therefore both stores the new colour and records the exact percent.
        builder.AddComponentParameter(12, "Value", SelectedShadePercent);
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<int>(this, value => SelectedShadePercent = value));
        builder.AddComponentParameter(14, "ValueExpression", (Expression<Func<int>>)(() => SelectedShadePercent));
        builder.CloseComponent();

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "option-tab-selected-swatch");
        // The swatch shows the colour as stored, or as derived when none is stored, so it matches
        // what the tabs use.
        builder.AddAttribute(17, "style", "background-color: " + EffectiveSelectedColor + ";");
        builder.CloseElement();

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "option-tab-selected-value");
        // The format adds a sign: 18 shows "+18 %", -7 shows "-7 %", and 0 shows "0 %".
        builder.AddContent(20, $"{SelectedShadePercent:+0;-0;0} %");
        builder.CloseElement();

        builder.CloseElement();
    };

    #endregion
}
