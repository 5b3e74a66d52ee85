// Drives the Bryntum Scheduler (trial package, installed by the build into ../lib/bryntum-scheduler) for
// BryntumScheduler.razor: one scheduler per container element id, calling back the component's [JSInvokable] methods.
import { Scheduler, PresetManager, DateHelper, StringHelper } from '../lib/bryntum-scheduler/scheduler.module.js';

const lib = new URL('../lib/bryntum-scheduler/', import.meta.url);
const cssReady = Promise.all(['fontawesome/css/fontawesome.css', 'fontawesome/css/solid.css', 'scheduler.css', 'stockholm-light.css']
    .map(file => new Promise((resolve, reject) => document.head.appendChild(Object.assign(document.createElement('link'),
        { rel: 'stylesheet', href: new URL(file, lib).href, onload: resolve, onerror: () => reject(new Error(`${file} not loaded`)) })))));

// SchedulerConfig's default preset: one tick a day under its month.
PresetManager.registerPreset('schichtplanTag', {
    name: 'Schichtplan Tag',
    tickWidth: 60,
    displayDateFormat: 'DD.MM.YYYY HH:mm',
    timeResolution: { unit: 'hour', increment: 1 },
    headers: [{ unit: 'month', dateFormat: 'MMMM YYYY' }, { unit: 'day', dateFormat: 'dd DD.' }]
});

const schedulers = new Map();

// Dates go back to .NET as local time without offset, as the component's DateTimes came.
const iso = date => DateHelper.format(date, 'YYYY-MM-DDTHH:mm:ss');

// Only the component's own menu items are shown (the library's would change data behind .NET's back);
// an item is there when its SchedulerConfig switch is on, and the menu only when it has an item.
function menu(dotNet, info, entries) {
    return ({ items, ...context }) => {
        for (const key in items) items[key] = false;
        for (const [key, show, text, method] of entries)
            if (show) items[key] = { text, onItem: () => dotNet.invokeMethodAsync(method, info(context)) };
        return entries.some(([, show]) => show);
    };
}

export async function init(elementId, dotNet, options) {
    await cssReady;
    const eventInfo = ({ eventRecord, resourceRecord }) => ({ id: eventRecord.id, resourceId: resourceRecord?.id ?? null,
        startDate: iso(eventRecord.startDate), endDate: iso(eventRecord.endDate) });
    const scheduleInfo = ({ resourceRecord, date }) => ({ resourceId: resourceRecord?.id ?? null, date: iso(date) });
    schedulers.set(elementId, new Scheduler({
        appendTo: elementId,
        startDate: options.startDate,
        endDate: options.endDate,
        viewPreset: options.viewPreset,
        tickSize: options.tickWidth,
        rowHeight: options.rowHeight,
        barMargin: options.barMargin,
        infiniteScroll: options.enableInfiniteScroll,
        eventStyle: 'filled',
        fillTicks: true,
        columns: [{ text: options.resourceColumnHeader, field: 'name', width: options.resourceColumnWidth }],
        resourceStore: { fields: ['group'], syncDataOnLoad: true, data: options.resources },
        eventStore: { fields: ['code', 'hours', 'displayCode', 'color', 'foreColor'], syncDataOnLoad: true, data: options.events },
        features: {
            group: 'group',
            eventEdit: false,
            eventDrag: false,
            eventResize: false,
            eventDragCreate: false,
            eventMenu: { processItems: menu(dotNet, eventInfo, [
                ['deleteDeviations', options.showDeleteDeviationsMenuItem, 'Abweichungen löschen', 'OnDeleteDeviationsRequestedJs'],
                ['newDeviation', options.showNewDeviationMenuItem, 'Neue Abweichung', 'OnNewDeviationRequestedJs'],
                ['changeShift', options.showChangeShiftMenuItem, 'Schicht ändern', 'OnChangeShiftRequestedJs']]) },
            scheduleMenu: { processItems: menu(dotNet, scheduleInfo, [
                ['enterShift', options.showEnterShiftMenuItem, 'Schicht eintragen', 'OnEnterShiftRequestedJs']]) }
        },
        eventRenderer({ eventRecord, renderData }) {
            if (eventRecord.color) renderData.eventColor = eventRecord.color;
            if (eventRecord.foreColor) renderData.style = { color: eventRecord.foreColor };
            return StringHelper.encodeHtml(eventRecord.displayCode || eventRecord.name);
        },
        listeners: {
            eventClick: ({ eventRecord }) => dotNet.invokeMethodAsync('OnEventClickedJs', String(eventRecord.id)),
            eventDblClick: ({ eventRecord }) => dotNet.invokeMethodAsync('OnEventDoubleClickedJs', String(eventRecord.id)),
            dateRangeChange: ({ new: range }) => dotNet.invokeMethodAsync('OnDateRangeChangedJs',
                { start: iso(range.startDate), end: iso(range.endDate) })
        }
    }));
}

export function updateData(elementId, resources, events) {
    const scheduler = schedulers.get(elementId);
    scheduler.resourceStore.data = resources;
    scheduler.eventStore.data = events;
}

export function setDateRange(elementId, start, end) {
    schedulers.get(elementId).setTimeSpan(new Date(start), new Date(end), { visibleDate: new Date(start) });
}

// Adds the loaded events that are not shown yet.
export function appendEvents(elementId, events) {
    const store = schedulers.get(elementId).eventStore;
    store.add(events.filter(e => !store.getById(e.id)));
}

export function dispose(elementId) {
    schedulers.get(elementId)?.destroy();
    schedulers.delete(elementId);
}
