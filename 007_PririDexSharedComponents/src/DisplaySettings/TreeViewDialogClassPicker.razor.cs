/*
 * Shows a Telerik combo box of classes whose dropdown header also holds a ClassTree, so a class
 * can be picked from the flat list or from the tree. Each parameter update rebuilds the sorted
 * choice list from EligibleClasses. Combo box changes and tree picks both go through
 * RequestSelectionAsync, which checks the id and raises SelectionRequested. The component never
 * assigns SelectedClassId itself, so the shown value only changes when the parent passes a new one
 * back.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Tree;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Telerik.Blazor.Components;
using Telerik.SvgIcons;

using SharedClass = PririDex.Common.Objects.Seltavan.Class;

namespace PririDex.SharedComponents.DisplaySettings;

public class TreeViewDialogClassPicker : ComponentBase
{
    [Inject]
    private IImageCacheService ImageCacheService { get; set; }

    [Inject]
    private IHelperService HelperService { get; set; }

    [Inject]
    private ICameraService CameraService { get; set; }

    [Inject]
    private SplashScreenHandler Splash { get; set; }

    [Inject]
    private MemoryLogger Logger { get; set; }

    [Inject]
    private ThemeFactory ThemesFactory { get; set; }

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject]
    private ClipboardService ClipboardService { get; set; }

    [Inject]
    private BasicObjectManager Bom { get; set; }

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; }

    [Parameter]
    [EditorRequired]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Source of the listed choices and the whitelist that every requested id is checked against.
    /// </summary>
    [Parameter]
    public IReadOnlyCollection<SharedClass> EligibleClasses { get; set; } = [];

    [Parameter]
    public int? SelectedClassId { get; set; }

    /// <summary>
    /// Raised only with ids that passed validation in RequestSelectionAsync.
    /// </summary>
    [Parameter]
    public EventCallback<int> SelectionRequested { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Filled by the reference capture during rendering, so it is null before the first render; the
    /// tree handler guards with ?. for that reason.
    /// </summary>
    private TelerikComboBox<ClassChoice, int?> _comboBox;

    private IReadOnlyList<ClassChoice> _choices = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that Blazor's diffing matches between renders, so
        // they must not be computed or reused.
        builder.OpenComponent<TelerikComboBox<ClassChoice, int?>>(0);
        builder.AddComponentParameter(1, "Id", Id);
        builder.AddComponentParameter(2, "Data", (IEnumerable<ClassChoice>)_choices);
        builder.AddComponentParameter(3, "TextField", "DisplayName");
        builder.AddComponentParameter(4, "ValueField", "ClassId");
        builder.AddComponentParameter(5, "Value", SelectedClassId);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int?>(this, ComboBoxSelectionChanged));
        builder.AddComponentParameter(7, "Placeholder", "Klasse auswählen");
        builder.AddComponentParameter(8, "Filterable", false);
        builder.AddComponentParameter(9, "Enabled", !Disabled);

        // The tree sits in the header so the whole hierarchy can be browsed above the list,
        // scrolling once it passes 300px.
        RenderFragment headerTemplate = header =>
        {
            header.OpenElement(11, "div");
            header.AddAttribute(12, "style", "height: 100%; width: 100%; overflow-y: auto; overflow-x: hidden; max-height: 300px;");
            header.OpenComponent<ClassTree>(13);
            // Tree picks are routed through the same validation as combo box picks.
            header.AddComponentParameter(14, "SelectedClassChanged", EventCallback.Factory.Create<SharedClass>(this, ClassTreeSelectionChanged));
            header.CloseComponent();
            header.CloseElement();
        };
        builder.AddAttribute(10, "HeaderTemplate", headerTemplate);

        RenderFragment<ClassChoice> itemTemplate = context => item =>
        {
            item.AddContent(16, context.DisplayName);
        };
        builder.AddAttribute(15, "ItemTemplate", itemTemplate);

        // Shown when _choices is empty, including when every eligible class has Id 0 or less.
        RenderFragment noDataTemplate = noData =>
        {
            noData.OpenElement(18, "div");
            noData.AddAttribute(19, "class", "no-data-template");
            noData.OpenComponent<TelerikSvgIcon>(20);
            noData.AddComponentParameter(21, "Size", "lg");
            noData.AddComponentParameter(22, "Icon", (ISvgIcon)SvgIcon.FilesError);
            noData.CloseComponent();
            noData.AddMarkupContent(23, "\r\n            ");
            noData.AddMarkupContent(24, "<p>Keine Klasse verfügbar</p>");
            noData.CloseElement();
        };
        builder.AddAttribute(17, "NoDataTemplate", noDataTemplate);

        builder.AddComponentReferenceCapture(25, value => _comboBox = (TelerikComboBox<ClassChoice, int?>)value);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        RebuildChoices();
    }

    internal void RebuildChoices()
    {
        // Example: {5 "Beta"}, {2 "Alpha"}, {7 "Alpha"}, {0 "Zed"} gives (2 Alpha), (7 Alpha), (5
        // Beta); id 0 is dropped, and ThenBy keeps equal names in a fixed order by id.
        _choices = [.. EligibleClasses
            .Where(candidate => candidate.Id > 0)
            .OrderBy(candidate => candidate.DisplayName, System.StringComparer.CurrentCulture)
            .ThenBy(candidate => candidate.Id)
            .Select(candidate => new ClassChoice(candidate.Id, candidate.DisplayName))];
    }

    internal IReadOnlyList<ClassChoice> Choices => _choices;

    internal sealed record ClassChoice(int ClassId, string DisplayName);

    private async Task ClassTreeSelectionChanged(SharedClass candidate)
    {
        if (await RequestSelectionAsync(candidate.Id))
        {
            // Closes only after an accepted pick, so a tree click on an ineligible class leaves
            // the dropdown open.
            _comboBox?.Close();
        }
    }

    private async Task ComboBoxSelectionChanged(int? classId)
    {
        // A null value, as from clearing the box, raises nothing.
        if (classId is int id)
        {
            await RequestSelectionAsync(id);
        }
    }

    private async Task<bool> RequestSelectionAsync(int classId)
    {
        // Checks EligibleClasses directly, so a tree node that is not in the eligible set is
        // rejected.
        if (Disabled || classId <= 0 || !EligibleClasses.Any(item => item.Id == classId))
        {
            return false;
        }

        if (SelectionRequested.HasDelegate)
        {
            await SelectionRequested.InvokeAsync(classId);
        }

        // Reports success even when no listener is attached.
        return true;
    }
}
