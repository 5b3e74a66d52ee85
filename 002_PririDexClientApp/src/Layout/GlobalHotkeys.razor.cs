/*
 * Binds keyboard shortcuts for the client app into a HotKeys2 context: entries from the menu
 * registry, merged with default hotkeys, plus two built-in tree-navigation keys. The bindings are
 * rebuilt whenever the registry, the user's class rights or AI-chat availability changes.
 * Grid-scoped Ctrl+A and Ctrl+C are handled by a JavaScript module that calls back into
 * HandleGridHotkey, so those entries appear in the cheat sheet but are never bound here. When two
 * entries share a display label, the earlier one wins. DisposeAsync undoes only the subscriptions
 * the component actually made, then releases the context and the JS module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using PririDex.Common.Hotkeys;
using PririDex.Common.Identity;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Delegates;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Menu;
using Toolbelt.Blazor.HotKeys2;

namespace PririDex.ClientApp.Layout
{
    public class GlobalHotkeys : ComponentBase, IAsyncDisposable
    {
        // Fields

        private const string PickerExcludeSelector = ".k-picker, .k-picker *";

        /// <summary>
        /// Filled by the component reference capture in BuildRenderTree, so it stays null until
        /// that render has happened; callers use ?. for that reason.
        /// </summary>
        private HotkeyCheatSheetWindow? _cheatSheet;
        /// <summary>
        /// If either this or _registry cannot be resolved, the component stays inert: no bindings,
        /// no event subscriptions, no JS module and no cheat sheet.
        /// </summary>
        private HotKeys? _hotKeys;
        private HotkeyRegistry? _registry;
        /// <summary>
        /// Replaced as a whole on every rebuild; the previous context is disposed only after the
        /// new one holds all bindings.
        /// </summary>
        private HotKeysContext? _context;
        /// <summary>
        /// Stays empty until OnInitializedAsync fills it, so AllEntries read earlier lists menu and
        /// default entries only.
        /// </summary>
        private IReadOnlyList<HotkeyEntry> _builtIns = Array.Empty<HotkeyEntry>();
        private IReadOnlyList<HotkeyEntry> _gridScoped = Array.Empty<HotkeyEntry>();
        /// <summary>
        /// These three flags record which events were attached, because OnInitializedAsync can
        /// return before subscribing; DisposeAsync unsubscribes only where a flag is true.
        /// </summary>
        private bool _classRightsUpdateSubscribed;
        private bool _executeCommandSubscribed;
        private bool _aiChatSubscribed;
        /// <summary>
        /// Created on the first render together with _selfRef, which lets the script call
        /// HandleGridHotkey on this instance.
        /// </summary>
        private IJSObjectReference? _gridHotkeysModule;
        private DotNetObjectReference<GlobalHotkeys>? _selfRef;


        // Injected Services

        [Inject]
        private IJSRuntime JsRuntime { get; set; } = default!;

        [Inject]
        private IServiceProvider ServiceProvider { get; set; } = default!;

        [Inject]
        private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; } = default!;

        [Inject]
        private PririDex.Common.Logging.MemoryLoggerConfiguration LoggerConfig { get; set; } = default!;

        [Inject]
        private PririDex.Common.Logging.MemoryLogger Logger { get; set; } = default!;

        [Inject]
        private Microsoft.Extensions.Configuration.IConfiguration Configuration { get; set; } = default!;

        [Inject]
        private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = default!;

        [Inject]
        private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

        [Inject]
        private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindow { get; set; } = default!;

        [Inject]
        private PririDex.Common.Infrastructure.ISyncLocalStorageService LocalStorage { get; set; } = default!;

        [Inject]
        private PririDex.Common.Objects.Language.LanguageResources LngResources { get; set; } = default!;

        [Inject]
        private PririDex.SharedComponents.Services.UserAgentService UserAgentService { get; set; } = default!;

        [Inject]
        private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = default!;

        [Inject]
        private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = default!;

        [Inject]
        private IAccountManagement StateProvider { get; set; } = default!;


        // Protected Interface

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // _hotKeys is assigned before the first await in OnInitializedAsync, so the first
            // render already sees whether the service exists.
            if (_hotKeys != null)
            {
                __builder.OpenComponent<HotkeyCheatSheetWindow>(0);
                __builder.AddComponentReferenceCapture(1, __value => { _cheatSheet = (HotkeyCheatSheetWindow)__value; });
                __builder.CloseComponent();
            }
        }

        /// <summary>
        /// Snapshot of every active shortcut binding (menu entries, built-ins and grid-scoped ones),
        /// as shown in the cheat sheet.
        /// </summary>
        public IReadOnlyList<HotkeyEntry> AllEntries
        {
            get
            {
                // The order of concatenation decides priority: menu and default entries, then
                // built-ins, then grid entries. For example, a menu entry labelled "↑" hides the
                // built-in tree-up entry.
                DefaultHotkeyResolution resolution = ResolveMenuAndDefaults();
                return PreferEarlierShortcuts(resolution.Entries.Concat(_builtIns).Concat(_gridScoped));
            }
        }

        private DefaultHotkeyResolution ResolveMenuAndDefaults()
        {
            // A missing registry yields no menu entries, so only defaults remain.
            IEnumerable<HotkeyEntry> menuEntries = _registry?.Entries ?? Enumerable.Empty<HotkeyEntry>();
            PririDex.Common.Objects.Seltavan.User? user = StateProvider.GetUser();
            bool aiSidebarAllowed = ConfigurationHelper.IsAiChatAllowed;

            // Passes whether the current user may use developer commands and whether the AI
            // sidebar is allowed. The result supplies the Entries to bind and the Displaced list
            // that is logged.
            return DefaultHotkeys.Resolve(menuEntries, DeveloperCommandPolicy.CanUse(user), aiSidebarAllowed);
        }

        protected override async Task OnInitializedAsync()
        {
            // GetService returns null rather than throwing when a service is not registered.
            _hotKeys = ServiceProvider.GetService<HotKeys>();
            _registry = ServiceProvider.GetService<HotkeyRegistry>();

            if (_hotKeys == null || _registry == null)
            {
                return;
            }

            // Built-in, non-menu shortcuts for moving the tree selection.
            _builtIns = new List<HotkeyEntry>
            {
                new HotkeyEntry("Baumauswahl nach oben", "execcommand:std.TreeIndexUp", null,
                    new ShortcutKey(false, false, "ArrowUp", "ArrowUp", ShortcutKeyKind.Code, "↑"), HotkeySource.BuiltIn, null),
                new HotkeyEntry("Baumauswahl nach unten", "execcommand:std.TreeIndexDown", null,
                    new ShortcutKey(false, false, "ArrowDown", "ArrowDown", ShortcutKeyKind.Code, "↓"), HotkeySource.BuiltIn, null),
            };

            // Grid-scoped shortcuts run client-side via gridHotkeys.js, which calls HandleGridHotkey.
            // Their command stays empty, so they are listed but not bound here.
            _gridScoped = new List<HotkeyEntry>
            {
                new HotkeyEntry("Alles im Grid markieren", string.Empty, null,
                    new ShortcutKey(true, false, "a", "KeyA", ShortcutKeyKind.Key, "Strg+A"), HotkeySource.BuiltIn, null),
                new HotkeyEntry("Grid exportieren", string.Empty, null,
                    new ShortcutKey(true, false, "c", "KeyC", ShortcutKeyKind.Key, "Strg+C"), HotkeySource.BuiltIn, null),
            };

            // Each flag is set right after its subscription, so DisposeAsync mirrors exactly what
            // was attached.
            _registry.Changed += OnRegistryChanged;
            StateProvider.OnClassRightsUpdated += OnClassRightsUpdatedAsync;
            _classRightsUpdateSubscribed = true;
            StateProvider.OnExecuteCommand += OnExecuteCommandAsync;
            _executeCommandSubscribed = true;
            ConfigurationHelper.AllowAiChat += OnAiChatAvailabilityChangedAsync;
            _aiChatSubscribed = true;
            // The initial build uses the same path as later rebuilds.
            await RebuildBindingsAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs once. If no HotKeys service exists, the grid script is never attached and grid
            // shortcuts do nothing.
            if (firstRender && _hotKeys != null)
            {
                _selfRef = DotNetObjectReference.Create(this);
                _gridHotkeysModule = await JsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.ClientApp/js/gridHotkeys.js");
                await _gridHotkeysModule.InvokeVoidAsync("attach", _selfRef);
            }

            await base.OnAfterRenderAsync(firstRender);
        }

        [JSInvokable]
        public async Task HandleGridHotkey(string key)
        {
            // Ctrl+A = select all grid rows; Ctrl+C = export the grid.
            string commandKey = key == "a" ? "execcommand:STD.SELECTALL" : "execcommand:STD.EXPORTTO";
            // The comparison is exact and case-sensitive, so any key other than "a" runs the
            // export command.
            await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs() { Command = commandKey });
        }

        private void OnRegistryChanged()
        {
            // Changed is a void event, so the rebuild is started without awaiting it; InvokeAsync
            // runs it on the renderer's synchronization context.
            _ = InvokeAsync(RebuildBindingsAsync);
        }

        private Task OnClassRightsUpdatedAsync(object sender, bool updated)
        {
            // Returning the task lets whoever raises the event await the rebuild.
            return InvokeAsync(RebuildBindingsAsync);
        }

        /// <summary>
        /// Rebuilds the bindings when <see cref="ConfigurationHelper.AllowAiChat"/> fires.
        /// </summary>
        private Task OnAiChatAvailabilityChangedAsync(object sender, string allowed)
        {
            return InvokeAsync(RebuildBindingsAsync);
        }

        private Task OnExecuteCommandAsync(object sender, ExecuteScriptArgs args)
        {
            // Other components can open the cheat sheet by executing this command; every other
            // command is ignored here.
            if (DefaultHotkeys.Is(args.Command, "std.ShowHotkeys"))
            {
                OpenCheatSheet();
            }

            return Task.CompletedTask;
        }

        private async Task RebuildBindingsAsync()
        {
            if (_hotKeys == null || _registry == null)
            {
                return;
            }

            // The old context is kept until the new one is complete and stored.
            HotKeysContext? oldContext = _context;
            HotKeysContext newContext = _hotKeys.CreateContext();
            // Shortcuts do not fire while focus is in text inputs, other inputs, text areas or
            // contenteditable elements, nor inside elements matching PickerExcludeSelector.
            Exclude exclude = Exclude.InputText | Exclude.InputNonText | Exclude.TextArea | Exclude.ContentEditable;

            DefaultHotkeyResolution resolution = ResolveMenuAndDefaults();
            LogShortcutConflicts(resolution);
            // Grid-scoped entries are left out because the script handles them.
            IEnumerable<HotkeyEntry> all = resolution.Entries.Concat(_builtIns);
            foreach (HotkeyEntry entry in PreferEarlierShortcuts(all))
            {
                // Entries with an empty command are listed but never bound.
                if (string.IsNullOrEmpty(entry.Command))
                {
                    continue;
                }

                HotkeyEntry captured = entry;
                // A Code entry matches the physical key and honours both Ctrl and Shift. A Key
                // entry matches the character and honours only Ctrl, so its Shift flag has no
                // effect.
                if (entry.Key.Kind == ShortcutKeyKind.Code)
                {
                    ModCode modCode = (entry.Key.Ctrl ? ModCode.Ctrl : ModCode.None)
                                     | (entry.Key.Shift ? ModCode.Shift : ModCode.None);

                    newContext.Add(modCode, new Code(entry.Key.Code),
                        () => DispatchAsync(captured), new HotKeyOptions() { Description = entry.Text, Exclude = exclude, ExcludeSelector = PickerExcludeSelector });
                }
                else
                {
                    ModKey modKey = entry.Key.Ctrl ? ModKey.Ctrl : ModKey.None;
                    newContext.Add(modKey, new Key(entry.Key.Key),
                        () => DispatchAsync(captured), new HotKeyOptions() { Description = entry.Text, Exclude = exclude, ExcludeSelector = PickerExcludeSelector });
                }
            }

            // The swap happens before disposal, so _context never points to a disposed context.
            _context = newContext;
            if (oldContext != null)
            {
                await oldContext.DisposeAsync();
            }
        }

        /// <summary>
        /// Writes one warning per rebuild, and only when default shortcuts were displaced or the
        /// registry dropped duplicate menu shortcuts.
        /// </summary>
        private void LogShortcutConflicts(DefaultHotkeyResolution resolution)
        {
            IReadOnlyList<string> registryDuplicates = _registry?.DroppedDuplicates ?? Array.Empty<string>();

            if (resolution.Displaced.Count == 0 && registryDuplicates.Count == 0)
            {
                return;
            }

            // An empty list prints "-". For example, two displaced labels A and B and no
            // duplicates give "...: A, B; doppelte Menükürzel: -".
            string message = "Tastenkürzel ohne Wirkung - verdrängte Standardkürzel: "
                             + (resolution.Displaced.Count == 0 ? "-" : string.Join(", ", resolution.Displaced))
                             + "; doppelte Menükürzel: "
                             + (registryDuplicates.Count == 0 ? "-" : string.Join(", ", registryDuplicates));

            Logger.Log(LogLevel.Warning, message, null);
        }

        /// <summary>
        /// HashSet.Add returns false for a label already seen, so the first entry with each
        /// DisplayLabel is kept. The comparison is ordinal, so case matters. ToList runs the filter
        /// immediately with a fresh set on each call.
        /// </summary>
        private static IReadOnlyList<HotkeyEntry> PreferEarlierShortcuts(IEnumerable<HotkeyEntry> entries)
        {
            HashSet<string> claimed = new HashSet<string>(StringComparer.Ordinal);
            return entries.Where(entry => claimed.Add(entry.Key.DisplayLabel)).ToList();
        }

        /// <summary>
        /// Runs a shortcut binding for the captured <see cref="HotkeyEntry"/>.
        /// </summary>
        private async Task DispatchAsync(HotkeyEntry entry)
        {
            // Intercepted before any command is executed, so opening the cheat sheet never reaches
            // StateProvider.
            if (DefaultHotkeys.Is(entry.Command, "std.ShowHotkeys"))
            {
                OpenCheatSheet();
                return;
            }

            // AI chat is opened directly only for built-in entries; a menu entry with the same
            // command goes through the menu branch instead.
            if (entry.Source == HotkeySource.BuiltIn && DefaultHotkeys.Is(entry.Command, "std.AICHAT.HOTKEY"))
            {
                await AiChatWindowContext.RequestChatByHotkeyAsync();
            }
            else if (entry.Source == HotkeySource.Menu)
            {
                // Menu commands carry a MenuItem built from the entry, and a null Script becomes
                // an empty string.
                MenuItem item = new MenuItem() { Text = entry.Text, MenuObject = entry.MenuObject };
                await StateProvider
                    .ExecuteCommandAsync(item, new ExecuteScriptArgs() { Command = entry.Command, Script = entry.Script ?? string.Empty });
            }
            else
            {
                await StateProvider
                    .ExecuteCommandAsync(new ExecuteScriptArgs() { Command = entry.Command });
            }
        }

        private void OpenCheatSheet()
        {
            // Toggles the window with a freshly computed entry list. This does nothing if the
            // cheat sheet has not been rendered.
            _ = InvokeAsync(() => _cheatSheet?.Toggle(AllEntries));
        }

        public async ValueTask DisposeAsync()
        {
            // Changed was subscribed only if initialization got past the null check; removing a
            // handler that was never added has no effect.
            if (_registry != null)
            {
                _registry.Changed -= OnRegistryChanged;
            }

            if (_classRightsUpdateSubscribed)
            {
                StateProvider.OnClassRightsUpdated -= OnClassRightsUpdatedAsync;
                _classRightsUpdateSubscribed = false;
            }

            if (_aiChatSubscribed)
            {
                ConfigurationHelper.AllowAiChat -= OnAiChatAvailabilityChangedAsync;
                _aiChatSubscribed = false;
            }

            if (_executeCommandSubscribed)
            {
                StateProvider.OnExecuteCommand -= OnExecuteCommandAsync;
                _executeCommandSubscribed = false;
            }

            if (_context != null)
            {
                // The context is disposed before the JS module, and it is set to null so a second
                // dispose skips it.
                await _context.DisposeAsync();
                _context = null;
            }

            if (_gridHotkeysModule != null)
            {
                // If the JS runtime is already disconnected, detach and dispose throw
                // JSDisconnectedException. It is swallowed so the rest of the cleanup still runs.
                try
                {
                    await _gridHotkeysModule.InvokeVoidAsync("detach");
                    await _gridHotkeysModule.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                }

                _gridHotkeysModule = null;
            }

            // The reference is released last, after the script was told to detach.
            _selfRef?.Dispose();
            _selfRef = null;
        }
    }
}
