// Stand-in for Telerik UI for Blazor: the scheduler, a plain table of time slots per day (and per
// resource when grouped) with the appointments that start in each slot, or a month of days.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class SchedulerEditEventArgs { public object Item { get; set; } public bool IsNew { get; set; } public bool IsCancelled { get; set; } public DateTime Start { get; set; } public DateTime End { get; set; } }
public class SchedulerCreateEventArgs { public object Item { get; set; } }
public class SchedulerUpdateEventArgs { public object Item { get; set; } }
public class SchedulerDeleteEventArgs { public object Item { get; set; } }
public class SchedulerItemClickEventArgs { public object Item { get; set; } public EventArgs EventArgs { get; set; } }

/// <summary>One time slot: its span and the resource values of the column it is in.</summary>
public class SchedulerSlotTemplateContext
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDay { get; set; }
    public List<KeyValuePair<string, object>> Resources { get; set; } = new();
}

internal interface ISchedulerHost
{
    void AddView(SchedulerViewBase view);
    void AddResource(SchedulerResource resource);
    void SetGrouping(SchedulerGroupSettings settings);
}

public abstract class SchedulerViewBase : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal ISchedulerHost Scheduler { get; set; }
    [Parameter] public DateTime StartTime { get; set; } = DateTime.Today.AddHours(8);
    /// <summary>
    /// WorkDayStart and WorkDayEnd are not read here, while in Telerik they set the working hours
    /// that the view marks.
    /// </summary>
    [Parameter] public DateTime WorkDayStart { get; set; }
    [Parameter] public DateTime WorkDayEnd { get; set; }
    [Parameter] public RenderFragment<SchedulerSlotTemplateContext> SlotTemplate { get; set; }
    [Parameter] public RenderFragment<DateTime> DateHeaderTemplate { get; set; }

    internal abstract SchedulerView Kind { get; }
    internal virtual int Days => 1;

    protected override void OnInitialized() => Scheduler?.AddView(this);
    protected override void BuildRenderTree(RenderTreeBuilder builder) { }
}

public class SchedulerDayView : SchedulerViewBase { internal override SchedulerView Kind => SchedulerView.Day; }
public class SchedulerWeekView : SchedulerViewBase { internal override SchedulerView Kind => SchedulerView.Week; internal override int Days => 7; }
public class SchedulerMonthView : SchedulerViewBase { internal override SchedulerView Kind => SchedulerView.Month; internal override int Days => 42; }
public class SchedulerMultiDayView : SchedulerViewBase
{
    [Parameter] public int NumberOfDays { get; set; } = 2;
    internal override SchedulerView Kind => SchedulerView.MultiDay;
    internal override int Days => NumberOfDays;
}

/// <summary>Values items are grouped by: Field of the items, matched against ValueField of Data.</summary>
public class SchedulerResource : ComponentBase
{
    /// <summary>Parameters this stand-in does not use.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }
    [CascadingParameter] internal ISchedulerHost Scheduler { get; set; }
    [Parameter] public string Field { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public System.Collections.IEnumerable Data { get; set; }
    [Parameter] public string TextField { get; set; } = "Text";
    [Parameter] public string ValueField { get; set; } = "Value";

    protected override void OnInitialized() => Scheduler?.AddResource(this);
}

public class SchedulerGroupSettings : ComponentBase
{
    [CascadingParameter] internal ISchedulerHost Scheduler { get; set; }
    [Parameter] public List<string> Resources { get; set; }
    /// <summary>
    /// Orientation is not read here, so grouped resources always become extra columns for each day,
    /// while Telerik can also group them vertically as rows.
    /// </summary>
    [Parameter] public SchedulerGroupOrientation Orientation { get; set; }

    protected override void OnParametersSet() => Scheduler?.SetGrouping(this);
}

public class SchedulerToolBarCustomTool : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

public class SchedulerToolBarSpacerTool : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "k-spacer");
        b.AddAttribute(2, "style", "flex:1 1 auto");
        b.CloseElement();
    }
}

internal interface ISchedulerNavigation
{
    Task NavigateAsync(int direction);
    Task SetDateAsync(DateTime date);
    Task SetViewAsync(SchedulerView view);
    DateTime CurrentDate { get; }
    IEnumerable<SchedulerView> ViewKinds { get; }
    SchedulerView CurrentView { get; }
}

public class SchedulerToolBarNavigationTool : ComponentBase
{
    [CascadingParameter] internal ISchedulerNavigation Navigation { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Navigation == null) return;
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "k-scheduler-navigation");
        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "k-button");
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => Navigation.SetDateAsync(DateTime.Today)));
        b.AddContent(6, "Heute");
        b.CloseElement();
        b.OpenElement(7, "button");
        b.AddAttribute(8, "type", "button");
        b.AddAttribute(9, "class", "k-button");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, () => Navigation.NavigateAsync(-1)));
        b.AddContent(11, "‹");
        b.CloseElement();
        b.OpenElement(12, "button");
        b.AddAttribute(13, "type", "button");
        b.AddAttribute(14, "class", "k-button");
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create(this, () => Navigation.NavigateAsync(1)));
        b.AddContent(16, "›");
        b.CloseElement();
        b.CloseElement();
    }
}

public class SchedulerToolBarCalendarTool : ComponentBase
{
    [CascadingParameter] internal ISchedulerNavigation Navigation { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Navigation == null) return;
        b.OpenElement(0, "input");
        b.AddAttribute(1, "type", "date");
        b.AddAttribute(2, "value", Navigation.CurrentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            DateTime.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? Navigation.SetDateAsync(d) : Task.CompletedTask));
        b.CloseElement();
    }
}

public class SchedulerToolBarViewsTool : ComponentBase
{
    [CascadingParameter] internal ISchedulerNavigation Navigation { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Navigation == null) return;
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "k-scheduler-views");
        foreach (SchedulerView view in Navigation.ViewKinds)
        {
            b.OpenElement(2, "button");
            b.AddAttribute(3, "type", "button");
            b.AddAttribute(4, "class", "k-button" + (view == Navigation.CurrentView ? " k-selected" : ""));
            b.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => Navigation.SetViewAsync(view)));
            b.AddContent(6, view.ToString());
            b.CloseElement();
        }
        b.CloseElement();
    }
}

public class TelerikScheduler<TItem> : TelerikComponentBase, ISchedulerHost, ISchedulerNavigation
{
    [Parameter] public IEnumerable<TItem> Data { get; set; }
    [Parameter] public DateTime Date { get; set; } = DateTime.Today;
    [Parameter] public EventCallback<DateTime> DateChanged { get; set; }
    [Parameter] public SchedulerView View { get; set; }
    [Parameter] public EventCallback<SchedulerView> ViewChanged { get; set; }
    [Parameter] public string StartField { get; set; } = "Start";
    [Parameter] public string EndField { get; set; } = "End";
    [Parameter] public string DescriptionField { get; set; } = "Description";
    const string TitleField = "Title", IsAllDayField = "IsAllDay";
    [Parameter] public bool AllowCreate { get; set; }
    [Parameter] public bool AllowUpdate { get; set; }
    [Parameter] public bool AllowDelete { get; set; }
    [Parameter] public RenderFragment<object> ItemTemplate { get; set; }
    [Parameter] public RenderFragment<object> AllDayItemTemplate { get; set; }
    [Parameter] public RenderFragment SchedulerViews { get; set; }
    [Parameter] public RenderFragment SchedulerResources { get; set; }
    [Parameter] public RenderFragment SchedulerSettings { get; set; }
    [Parameter] public RenderFragment SchedulerToolBar { get; set; }
    [Parameter] public EventCallback<SchedulerCreateEventArgs> OnCreate { get; set; }
    [Parameter] public EventCallback<SchedulerUpdateEventArgs> OnUpdate { get; set; }
    [Parameter] public EventCallback<SchedulerDeleteEventArgs> OnDelete { get; set; }
    [Parameter] public EventCallback<SchedulerEditEventArgs> OnEdit { get; set; }
    [Parameter] public EventCallback<SchedulerItemClickEventArgs> OnItemClick { get; set; }

    readonly List<SchedulerViewBase> _views = new();
    readonly List<SchedulerResource> _resources = new();
    SchedulerGroupSettings _grouping;
    readonly List<SchedulerSlotTemplateContext> _slots = new();

    void ISchedulerHost.AddView(SchedulerViewBase view) { _views.Add(view); StateHasChanged(); }
    void ISchedulerHost.AddResource(SchedulerResource resource) { _resources.Add(resource); StateHasChanged(); }
    void ISchedulerHost.SetGrouping(SchedulerGroupSettings settings) { _grouping = settings; StateHasChanged(); }

    DateTime ISchedulerNavigation.CurrentDate => Date;
    IEnumerable<SchedulerView> ISchedulerNavigation.ViewKinds => _views.Select(v => v.Kind).Distinct();
    SchedulerView ISchedulerNavigation.CurrentView => View;

    async Task ISchedulerNavigation.SetDateAsync(DateTime date)
    {
        Date = date;
        await DateChanged.InvokeAsync(date);
    }

    Task ISchedulerNavigation.NavigateAsync(int direction)
    {
        SchedulerViewBase view = CurrentView;
        DateTime next = view?.Kind == SchedulerView.Month ? Date.AddMonths(direction) : Date.AddDays(direction * (view?.Days ?? 1));
        return ((ISchedulerNavigation)this).SetDateAsync(next);
    }

    async Task ISchedulerNavigation.SetViewAsync(SchedulerView view)
    {
        View = view;
        await ViewChanged.InvokeAsync(view);
    }

    SchedulerViewBase CurrentView => _views.FirstOrDefault(v => v.Kind == View) ?? _views.FirstOrDefault();

    public void Rebind() => InvokeAsync(StateHasChanged);

    /// <summary>The slot with the index rendered as data-slot-index on its cell.</summary>
    public SchedulerSlotTemplateContext GetTimeSlotFromDropIndex(string dropIndex) =>
        int.TryParse(dropIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i >= 0 && i < _slots.Count ? _slots[i] : null;

    DateTime StartOf(TItem item) => FieldReader.Read(item, StartField) is DateTime d ? d : DateTime.MinValue;
    DateTime EndOf(TItem item) => FieldReader.Read(item, EndField) is DateTime d ? d : StartOf(item);
    bool IsAllDay(TItem item) => FieldReader.Read(item, IsAllDayField) is true;

    /// <summary>A new item spanning the slot, with the slot's resource values, for OnEdit and OnCreate.</summary>
    TItem NewItem(SchedulerSlotTemplateContext slot)
    {
        TItem item = Activator.CreateInstance<TItem>();
        void Set(string field, object value)
        {
            var p = typeof(TItem).GetProperty(field ?? "");
            if (p == null || !p.CanWrite) return;
            Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            p.SetValue(item, value == null || t.IsInstanceOfType(value) ? value : Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
        }
        Set(StartField, slot.Start);
        Set(EndField, slot.End);
        Set(IsAllDayField, slot.IsAllDay);
        foreach (var resource in slot.Resources) Set(resource.Key, resource.Value);
        return item;
    }

    async Task SlotDoubleClickAsync(SchedulerSlotTemplateContext slot)
    {
        if (!AllowCreate && !OnEdit.HasDelegate) return;
        TItem item = NewItem(slot);
        var args = new SchedulerEditEventArgs { Item = item, IsNew = true, Start = slot.Start, End = slot.End };
        // No edit form opens here, so OnCreate follows right after OnEdit with the item built from
        // the slot and left unchanged, while Telerik first shows its edit form and raises OnCreate
        // on save.
        await OnEdit.InvokeAsync(args);
        if (!args.IsCancelled && AllowCreate) await OnCreate.InvokeAsync(new SchedulerCreateEventArgs { Item = item });
    }

    async Task ItemDoubleClickAsync(TItem item)
    {
        var args = new SchedulerEditEventArgs { Item = item, Start = StartOf(item), End = EndOf(item) };
        // As with new items, no edit form opens, so OnUpdate follows OnEdit with the item
        // unchanged, while Telerik raises it when its edit form is saved.
        await OnEdit.InvokeAsync(args);
        if (!args.IsCancelled && AllowUpdate) await OnUpdate.InvokeAsync(new SchedulerUpdateEventArgs { Item = item });
    }

    /// <summary>The resource columns: every combination of the grouped resources' values.</summary>
    List<List<KeyValuePair<string, object>>> ResourceColumns()
    {
        var columns = new List<List<KeyValuePair<string, object>>> { new() };
        foreach (string name in _grouping?.Resources ?? new List<string>())
        {
            SchedulerResource resource = _resources.FirstOrDefault(r => r.Field == name);
            if (resource?.Data == null) continue;
            var values = resource.Data.Cast<object>().Select(d => new KeyValuePair<string, object>(resource.Field, FieldReader.Read(d, resource.ValueField))).ToList();
            columns = columns.SelectMany(c => values.Select(v => c.Append(v).ToList())).ToList();
        }
        return columns;
    }

    string ResourceText(KeyValuePair<string, object> value)
    {
        SchedulerResource resource = _resources.FirstOrDefault(r => r.Field == value.Key);
        object data = resource?.Data?.Cast<object>().FirstOrDefault(d => Equals(FieldReader.Read(d, resource.ValueField), value.Value));
        return data != null ? FieldReader.Text(data, resource.TextField) : Convert.ToString(value.Value, CultureInfo.CurrentCulture);
    }

    bool InResources(TItem item, List<KeyValuePair<string, object>> resources) =>
        resources.All(r => Equals(Convert.ToString(FieldReader.Read(item, r.Key), CultureInfo.InvariantCulture), Convert.ToString(r.Value, CultureInfo.InvariantCulture)));

    void RenderItem(RenderTreeBuilder b, TItem item)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "k-event");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnItemClick.InvokeAsync(new SchedulerItemClickEventArgs { Item = item, EventArgs = e })));
        b.AddAttribute(3, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ItemDoubleClickAsync(item)));
        b.AddEventStopPropagationAttribute(4, "ondblclick", true);
        RenderFragment<object> template = IsAllDay(item) && AllDayItemTemplate != null ? AllDayItemTemplate : ItemTemplate;
        if (template != null) b.AddContent(5, template(item));
        else b.AddContent(6, FieldReader.Text(item, TitleField));
        if (AllowDelete && template == null)
        {
            b.OpenElement(7, "button");
            b.AddAttribute(8, "type", "button");
            b.AddAttribute(9, "class", "k-button k-event-delete");
            b.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, () => OnDelete.InvokeAsync(new SchedulerDeleteEventArgs { Item = item })));
            b.AddEventStopPropagationAttribute(11, "onclick", true);
            b.AddContent(12, "✕");
            b.CloseElement();
        }
        b.CloseElement();
    }

    void RenderSlot(RenderTreeBuilder b, SchedulerViewBase view, SchedulerSlotTemplateContext slot, IEnumerable<TItem> items)
    {
        _slots.Add(slot);
        b.OpenElement(0, "td");
        b.AddAttribute(1, "class", "k-scheduler-cell");
        b.AddAttribute(2, "data-slot-index", (_slots.Count - 1).ToString(CultureInfo.InvariantCulture));
        b.AddAttribute(3, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SlotDoubleClickAsync(slot)));
        if (view.SlotTemplate != null) b.AddContent(4, view.SlotTemplate(slot));
        foreach (TItem item in items)
        {
            b.OpenRegion(5);
            RenderItem(b, item);
            b.CloseRegion();
        }
        b.CloseElement();
    }

    void RenderDays(RenderTreeBuilder b, SchedulerViewBase view, List<TItem> items)
    {
        int days = view.Days;
        DateTime first = view.Kind == SchedulerView.Week ? Date.Date.AddDays(-(((int)Date.DayOfWeek + 6) % 7)) : Date.Date;
        var columns = ResourceColumns();
        // Hourly slots from the view's StartTime to the end of the day.
        TimeSpan from = view.StartTime.TimeOfDay, to = TimeSpan.FromDays(1);
        // Each slot here is one hour and is not divided, unlike Telerik, whose views set the slot
        // length and divisions through SlotDuration and SlotDivisions.
        TimeSpan step = TimeSpan.FromHours(1);
        b.OpenElement(0, "table");
        b.AddAttribute(1, "class", "k-scheduler-table");
        b.OpenElement(2, "thead");
        b.OpenElement(3, "tr");
        b.OpenElement(4, "th");
        b.CloseElement();
        for (int d = 0; d < days; d++)
            foreach (var resources in columns)
            {
                DateTime day = first.AddDays(d);
                b.OpenElement(5, "th");
                if (view.DateHeaderTemplate != null) b.AddContent(6, view.DateHeaderTemplate(day));
                else b.AddContent(7, day.ToString("ddd dd.MM.", CultureInfo.CurrentCulture));
                if (resources.Count > 0) b.AddContent(8, " " + string.Join(", ", resources.Select(ResourceText)));
                b.CloseElement();
            }
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(9, "tbody");
        b.OpenElement(10, "tr");
        b.AddAttribute(11, "class", "k-scheduler-all-day");
        b.OpenElement(12, "th");
        b.AddContent(13, "Ganztägig");
        b.CloseElement();
        for (int d = 0; d < days; d++)
            foreach (var resources in columns)
            {
                DateTime day = first.AddDays(d);
                var slot = new SchedulerSlotTemplateContext { Start = day, End = day.AddDays(1), IsAllDay = true, Resources = resources };
                b.OpenRegion(14);
                RenderSlot(b, view, slot, items.Where(i => IsAllDay(i) && StartOf(i).Date <= day && EndOf(i) > day && InResources(i, resources)));
                b.CloseRegion();
            }
        b.CloseElement();
        for (TimeSpan t = from; t < to; t += step)
        {
            b.OpenElement(15, "tr");
            b.OpenElement(16, "th");
            b.AddContent(17, DateTime.Today.Add(t).ToString("HH:mm", CultureInfo.CurrentCulture));
            b.CloseElement();
            for (int d = 0; d < days; d++)
                foreach (var resources in columns)
                {
                    DateTime start = first.AddDays(d).Add(t), end = start.Add(step);
                    var slot = new SchedulerSlotTemplateContext { Start = start, End = end, Resources = resources };
                    b.OpenRegion(18);
                    RenderSlot(b, view, slot, items.Where(i => !IsAllDay(i) && StartOf(i) >= start && StartOf(i) < end && InResources(i, resources)));
                    b.CloseRegion();
                }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    void RenderMonth(RenderTreeBuilder b, SchedulerViewBase view, List<TItem> items)
    {
        DateTime firstOfMonth = new(Date.Year, Date.Month, 1);
        DateTime first = firstOfMonth.AddDays(-(((int)firstOfMonth.DayOfWeek + 6) % 7));
        b.OpenElement(0, "table");
        b.AddAttribute(1, "class", "k-scheduler-table k-scheduler-monthview");
        for (int w = 0; w < 6; w++)
        {
            b.OpenElement(2, "tr");
            for (int d = 0; d < 7; d++)
            {
                DateTime day = first.AddDays(w * 7 + d);
                var slot = new SchedulerSlotTemplateContext { Start = day, End = day.AddDays(1), IsAllDay = true };
                b.OpenRegion(3);
                // An item that covers several days shows only on its start day here, unlike
                // Telerik, which draws it across every day it covers.
                RenderSlot(b, view, slot, items.Where(i => StartOf(i).Date == day));
                b.CloseRegion();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        _slots.Clear();
        b.OpenElement(0, "div");
        AddCommon(b, "k-scheduler", "display:flex;flex-direction:column;");
        b.OpenComponent<CascadingValue<ISchedulerHost>>(1);
        b.AddComponentParameter(2, "Value", this);
        b.AddComponentParameter(3, "IsFixed", true);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, SchedulerViews);
            c.AddContent(1, SchedulerResources);
            c.AddContent(2, SchedulerSettings);
        }));
        b.CloseComponent();
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "k-toolbar k-scheduler-toolbar");
        b.AddAttribute(7, "style", "display:flex;align-items:center;gap:.5em;");
        b.OpenComponent<CascadingValue<ISchedulerNavigation>>(8);
        b.AddComponentParameter(9, "Value", this);
        b.AddComponentParameter(10, "ChildContent", SchedulerToolBar ?? (RenderFragment)(t =>
        {
            t.OpenComponent<SchedulerToolBarNavigationTool>(0);
            t.CloseComponent();
            t.OpenComponent<SchedulerToolBarViewsTool>(1);
            t.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "k-scheduler-layout");
        b.AddAttribute(13, "style", "flex:1 1 auto;overflow:auto;");
        SchedulerViewBase view = CurrentView;
        List<TItem> items = (Data ?? Enumerable.Empty<TItem>()).ToList();
        b.OpenRegion(14);
        if (view?.Kind == SchedulerView.Month) RenderMonth(b, view, items);
        else if (view != null) RenderDays(b, view, items);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();
    }
}
