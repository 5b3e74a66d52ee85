/*
 * Blazor lookup control for a profile card that lets the user pick one entry of a referenced class
 * and stores the entry's integer id as the control value. On initialization it follows the page's
 * class, the bound column and the column's referenced class to load entries, from the server when
 * online or from browser local storage when offline. Layout values such as height, font, colour
 * and decoration are parsed from the control definition on every parameter set and whenever the
 * base class raises UpdateUi. Outside update mode a read-only text box shows the display text of
 * the selected entry; in update mode the drop-down list is shown instead. Focus events run the
 * control's enter and exit scripts through the state provider.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sentry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Api.Objects;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Model;
using Exception = System.Exception;
using static PririDex.Common.Objects.ProfileCard.PcHelpFunctions;
using PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    public partial class SmLookup : SmBaseValueControl, IDisposable
    {
        /// <summary>
        /// Set by the first StartDisposeAsync call so that later calls return at once.
        /// </summary>
        private bool _disposing;
        #region Fields
        
        private ClassManager _classManager = null!;

        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = null!;

        [Inject]
        private IHelperService HelperService { get; set; } = null!;

        [Inject]
        private ICameraService CameraService { get; set; } = null!;

        [Inject]
        private SplashScreenHandler Splash { get; set; } = null!;

        [Inject]
        private MemoryLogger Logger { get; set; } = null!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = null!;

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

        [Inject]
        private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; } = null!;

        [Inject]
        private BasicObjectManager Bom { get; set; } = null!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        /// <summary>
        /// Unique per instance, so styles emitted for this control apply only to its own elements;
        /// "N" gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string StyleId = "SmLookup-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Entries offered by the drop-down; once loaded from the server, index 0 is the "(Leer)"
        /// entry whose Id is null.
        /// </summary>
        private List<LookupComboItemModel> Items { get; set; } = new List<LookupComboItemModel>();

        /// <summary>
        /// Defaults used until Update parses a four-part font definition.
        /// </summary>
        private string FontFamily { get; set; } = "'Tahoma'";
        private string FontSize { get; set; } = "10pt";
        private string Color { get; set; } = HexConverter(System.Drawing.Color.Black);
        private string FontWeight { get; set; } = "normal";
        private string FontStyle { get; set; } = "normal";

        private string TextDecorationLine { get; set; } = "normal";
        /// <summary>
        /// Drop-down shown in update mode, with nullable entries keyed by the nullable int id.
        /// </summary>
        private TelerikDropDownList<LookupComboItemModel?, int?> BaseControl { get; set; } = null!;
        
        private TelerikTextBox BaseTextControl { get; set; } = null!;
        
        private string Height { get; set; } = "20px";

        private bool ShowIcon { get; set; } = true;

        #endregion


        #region Parameter

        /// <summary>
        /// Supplies the HTTP client, the online flag and local storage; when null, no lookup
        /// entries are loaded.
        /// </summary>
        [Parameter]
        public IAccountManagement? StateManagement { get; set; } = null!;
        
        [Parameter]
        public int? TabIndex { get; set; } = null;

        [CascadingParameter(Name = "ProfileCard")]
        public ProfileCard ProfileCard { get; set; } = null!;
        
        [Parameter]
        public int ZIndex { get; set; } = 1;
        
        #endregion

        #region Methods

        #region Picture

        /// <summary>
        /// Builds a data URI, e.g. ("image/png", "abc") gives "data:image/png;base64,abc".
        /// </summary>
        private string GetData(string imageType, string base64)
        {
            string image = "data:" + imageType + ";base64," + base64;
            return image;
        }



        #endregion

        #region Styling

        /// <summary>
        /// Combines the per-instance style class with an alignment class, e.g. "SmLookup-&lt;32
        /// hex&gt; right-textbox"; left alignment leaves only the style id plus a trailing space.
        /// </summary>
        private string GetClass()
        {
            string alignmentClass = "";
            if (this.ControlModel.Control.TextAlign == (int)TextAlign.Center) alignmentClass = "centered-textbox";
            if (this.ControlModel.Control.TextAlign == (int)TextAlign.Right) alignmentClass = "right-textbox";
            
            return this.StyleId + " " + alignmentClass;
        }
        
        /// <summary>
        /// Returns the icon container class only when icons are enabled by the border setting and
        /// the entry has an image.
        /// </summary>
        private string GetShowImageClass(bool hasImage)
        {
            if (this.ShowIcon && hasImage) return "tb-icon-container";
            
            return string.Empty;
        }

        #endregion

        #region Missing

        private async Task DoubleClick() => await this.ControlValue?.OnDoubleClick()!;

        #endregion

        /// <summary>
        /// Manager for the <see cref="PririDex.Common.Objects.Seltavan.Class"/> Entities. (Recommended)
        /// </summary>
        [Parameter]
        public ClassManager ClassManager
        {
            get => this._classManager;
            set => this._classManager = value;
        }
        
        /// <summary>
        /// Text box and drop-down are mutually exclusive: the text box is hidden in update mode and
        /// the drop-down is hidden outside it, by returning " display: none;" for the hidden one.
        /// </summary>
        private string GetControlVisibility(bool isTextBox)
        {
            string returnValue = string.Empty;
            if (isTextBox)
            {
                if (this.IsInUpdateMode) returnValue = " display: none;";
            }
            else
            {
                if (!this.IsInUpdateMode) returnValue = " display: none;";
            }
            

            return returnValue;
        }

        /// <summary>
        /// Signals that a column label has been dropped on this control. Forwarded from the inner <see cref="HoverComponent"/>.
        /// </summary>
        private async Task ColumnDroppedAsync(PririDex.SharedComponents.Controls.ColumnDroppedEventArgs args)
        {
            if (this.ColumnDropped.HasDelegate)
            {
                await this.ColumnDropped.InvokeAsync(args);
            }
        }

        protected override async Task OnInitializedSafeAsync()
        {
            // Subscribed first so layout updates arrive even when the lookup chain below stops
            // early; IDisposable.Dispose and DisposeAsyncCore remove it again.
            this.UpdateUi += this.UpdateUiHandler;
            if (this.ClassManager != null)
            {
                // Any missing model, page or column name leaves Items empty and the drop-down
                // shows no entries.
                if (this.ControlModel != null && this.ControlModel.Control != null && this.ControlModel.ProfileCardPage != null && !string.IsNullOrWhiteSpace(this.ControlModel.Control.ColumnName))
                {

                    // The page's class is resolved first, then the bound column in it, then the
                    // class that column refers to, whose entries become the choices.
                    var data = await this.ClassManager.GetClassAsync(this.ControlModel.ProfileCardPage.ProfileCard.ClassId);
                    if (data != null && this.ClassManager.HasColumn(data, this.ControlModel.Control.ColumnName))
                    {
                        var column = this.ClassManager.GetColumn(data, this.ControlModel.Control.ColumnName);
                        if (column != null)
                        {
                            var lkpClass = await this.ClassManager.GetClassAsync(column.RefClassId);
                            if (lkpClass != null)
                            {
                                #region Neu 21.09.2023
                                // When offline, the entries cached under "Lookup$" plus the
                                // referenced class name (e.g. "Lookup$Country") are used as
                                // stored, without adding an empty entry, and no server request is
                                // made.
                                if (this.StateManagement is { IsOnline: false })
                                {
                                    var localItems = await this.StateManagement.GetLocalStorage().GetItemAsync<List<LookupComboItemModel>>("Lookup$" + lkpClass.Name);
                                    if (localItems != null)
                                    {
                                        this.Items = localItems;
                                    }
                                    return;
                                }
                                #endregion
                                // LookupItems assigns Items itself when the server returns
                                // objects.
                                var items = await LookupItems(string.Empty, lkpClass.Name, lkpClass);
                                if (items != null)
                                {
                                    // put an empty LookupComboItemModel at the top
                                    items.Insert(0, new LookupComboItemModel
                                    {
                                        DisplayText = "(Leer)",
                                        Id = null,
                                        Image = string.Empty,
                                        KeyText = "(Leer)",
                                    });
                                    this.Items = items;
                                }
                            }
                        }
                    }
                }
            }
        }

        private async Task<List<LookupComboItemModel>?> LookupItems(string token, string name, Class lkpClass)
        {
            List<LookupComboItemModel>? result = null;
            // Without the referenced class, account management or state provider nothing is
            // requested and Items stays unchanged.
            if (lkpClass == null || this.StateManagement == null || this.StateProvider == null) return result;
            // The lookup name and token are URL-encoded so names with spaces or ampersands do not
            // break the query string; with no base address the URL starts with "OpenLookup/".
            string urlRequest = this.StateManagement.GetHttpClient().BaseAddress?.ToString() + "OpenLookup/GetLookupByName?lookupName=" + System.Web.HttpUtility.UrlEncode(name) + "&token=" + System.Web.HttpUtility.UrlEncode(StateProvider.GetTokenId());
            SeltavanObjects? data = null;
            // The telemetry span is finished on both the success and the exception path so no span
            // is left open.
            var lookupSpan = ProfileCardTelemetry.StartChild("profilecard.lookup_load", "lookup " + name);
            try
            {
                System.Net.Http.HttpResponseMessage? response = await LookupRequestGate.GetAsync(this.StateManagement.GetHttpClient(), urlRequest);
                ProfileCardTelemetry.Tag(lookupSpan, "http.status_code", ((int)response.StatusCode).ToString());
                // A non-success status leaves data null, so Items is not replaced and the control
                // keeps its previous entries.
                if (response.IsSuccessStatusCode)
                {
                    data = await response.Content.ReadFromJsonAsync<SeltavanObjects>();
                }

                ProfileCardTelemetry.Finish(lookupSpan);
            }
            catch (Exception ex)
            {
                ProfileCardTelemetry.Finish(lookupSpan, ex);
                // serialisation or HTTP failure: leave the lookup empty, but record the failure
                ProfileCardTelemetry.Capture(ex, "SmLookup.LookupItems", classId: lkpClass.Id);
            }

            // An empty object list also leaves Items unchanged; the objects are converted to a
            // data table and then to lookup entries using the class manager.
            if (data != null && data.Objects.Any() && this.ClassManager != null)
            {
                var items = DataConverter.ConvertToLookupItems(await DataConverter.ConvertToDataTable(data, this.ClassManager), ClassManager);
                for (int i = 0; i < items.Count; i++)
                {
                    // SVG paths stay as they are and are drawn by SeltavanImage. Any other image is
                    // swapped for a cached lookup image URL at size 16, which matches the 16px
                    // icons in the markup.
                    if (!string.IsNullOrWhiteSpace(items[i].Image) && !items[i].Image.ToUpper().EndsWith(".SVG"))
                    {
                        string url = MenuLoader.GetLookupImageUrl(this.ImageCacheService, this.StateProvider, 16, lkpClass.Id, true, items[i].KeyText);
                        items[i].Image = url;
                    }
                }

                // put an empty LookupComboItemModel at the top
                items.Insert(0, new LookupComboItemModel
                {
                    DisplayText = "(Leer)",
                    Id = null,
                    Image = string.Empty,
                    KeyText = "(Leer)",
                });
                this.Items = items;
            }

            return result;
        }

        public string ControlTextBoxString
        {
            get
            {
                // Displays the selected entry by a linear search of Items for a matching Id; a
                // null value returns empty before searching, so the "(Leer)" entry is never shown
                // as text.
                int? val = this.ControlValueInt;
                if (!val.HasValue) return string.Empty;
                foreach (LookupComboItemModel item in this.Items)
                {
                    if (item.Id == val) return item.DisplayText;
                }
                return string.Empty;
            }
            // Assignments are discarded; the text is always derived from the current value and
            // Items.
            set { }
        }

        private void Update()
        {
            // Height comes straight from the control definition in pixels, e.g. 22 gives "22px".
            this.Height = this.ControlModel.Control?.Height + "px";
            // The font definition has four comma-separated parts: family, size in points, Win32
            // colour integer and a flag string; any other part count keeps the current font and
            // icon settings.
            var font = this.ControlModel.Control?.Font.Split(",");
            if (font is { Length: 4 })
            {
                // A border line value of 1 turns item icons on; any other value hides them.
                this.ShowIcon = this.ControlModel.Control?.BorderLine == 1;
                this.FontFamily = font[0].Trim();
                this.FontSize = font[1].Trim() + "pt";
                // The third part is a Win32 colour value, so 255 becomes red; a non-numeric part
                // makes Convert.ToInt32 throw.
                this.Color = PcHelpFunctions.HexConverter(ColorTranslator.FromWin32(Convert.ToInt32(font[2])));
                font[3] = font[3].Trim();
                // Flag positions are bold, italic, strike-through and underline, where any
                // character other than 'F' switches the style on; e.g. "TFFT" gives bold, normal
                // style and "underline". Flag strings shorter than four characters keep the
                // previous values.
                if (font[3].Length >= 4)
                {
                    if (font[3][0] != 'F') this.FontWeight = "bold";
                    else this.FontWeight = "normal";

                    if (font[3][1] != 'F') this.FontStyle = "italic";
                    else this.FontStyle = "normal";

                    if (font[3][3] != 'F' && font[3][2] != 'F') this.TextDecorationLine = "underline line-through";
                    else if (font[3][3] != 'F') this.TextDecorationLine = "underline";
                    else if (font[3][2] != 'F') this.TextDecorationLine = "line-through";
                    else this.TextDecorationLine = "normal";

                }
            }
            // Forces a re-render because Update also runs from the UpdateUi event, outside the
            // normal parameter cycle.
            StateHasChanged();
        }

        /// <summary>
        /// Handles the OnParameterSetAsync of the component <see cref="SmLookup"/> and applies the layout of the control.
        /// </summary>
        protected override Task OnParametersSetSafeAsync()
        {
            // Skipped when no control definition is present, so defaults stay in place.
            if (this.ControlModel is { Control: not null })
            {
                this.Update();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// InvokeAsync moves the update onto the renderer's synchronization context, since the
        /// event may be raised from another thread.
        /// </summary>
        private async Task UpdateUiHandler(object? sender, PcControl e) => await InvokeAsync(Update);

        void IDisposable.Dispose()
        {
            // Unsubscribing stops the base class from calling back into a disposed component;
            // removing it again in DisposeAsyncCore has no further effect.
            this.UpdateUi -= this.UpdateUiHandler;
        }

        /// <summary>
        /// In update mode the Delete key clears the selection by setting the value to null; in
        /// read-only mode keys are ignored.
        /// </summary>
        private void KeyPressed(KeyboardEventArgs e)
        {
            if (!IsInUpdateMode) return;
            if (e.Code == "Delete") this.ControlValueInt = null;
        }

        #region Overrides
        private async Task OnExit(FocusEventArgs e)
        {
            // Exit scripts only run in update mode and only when either a specific or a generic
            // exit command is defined.
            if (!IsInUpdateMode) return;
            if (string.IsNullOrEmpty(this.ControlModel.Control.OnExit) && string.IsNullOrEmpty(this.ControlModel.Control.GenericExit)) return;
            string command = string.Empty;
            // The specific OnExit script wins over the generic one; e.g. an empty OnExit with
            // GenericExit "Save" runs "Generik:Save".
            if (!string.IsNullOrEmpty(this.ControlModel.Control.OnExit))
            {
                command = this.ControlModel.Control.OnExit;
            }
            else if (!string.IsNullOrEmpty(this.ControlModel.Control.GenericExit))
            {
                command = "Generik:" + this.ControlModel.Control.GenericExit;
            }

            BasicObject? obj = null;
            // When the card has a data model, the command runs against its basic object; otherwise
            // it runs with the page as origin only.
            if (this.ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
            {
                obj = this.ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            }

            ExecuteScriptArgs args = new ExecuteScriptArgs { Command = command, Origin = this.ControlModel.ProfileCardPage };
            if (obj != null)
            {
                await this.StateProvider!.ExecuteCommandAsync(obj, args);
            }
            else
            {
                await this.StateProvider!.ExecuteCommandAsync(args);
            }
        }

        public async Task StartDisposeAsync()
        {
            // Guarded so repeated calls do no work after the first.
            if (this._disposing) return;
            this._disposing = true;
            // self-references that keep the ProfileCard (and its whole component tree) alive
            this.ProfileCard = null!;
            this.Items.Clear();
            // A failure here means the circuit or renderer has already gone, so it is ignored.
            try { await this.InvokeAsync(StateHasChanged); } catch { /* circuit or renderer already gone */ }
        }

        protected override async ValueTask DisposeAsyncCore(bool disposing)
        {
            // Repeats the cleanup of StartDisposeAsync so it also happens when that method was
            // never called.
            this.UpdateUi -= this.UpdateUiHandler;
            // self-references that kept the ProfileCard (and its whole component tree) alive
            this.ProfileCard = null!;
            this.Items.Clear();
            await base.DisposeAsyncCore(disposing);
        }

        /// <summary>
        /// Overriddes the beheaviour, if the control gets the focus (Gets into Entering mode)
        /// </summary>
        /// <param name="e"></param>
        private async Task OnEnter(FocusEventArgs e)
        {
            // Mirrors OnExit: only in update mode, with OnEnter taking precedence over
            // GenericEnter, which is prefixed with "Generik:".
            if (!IsInUpdateMode) return;
            if (string.IsNullOrEmpty(this.ControlModel.Control.OnEnter) && string.IsNullOrEmpty(this.ControlModel.Control.GenericEnter)) return;
            string command = string.Empty;
            if (!string.IsNullOrEmpty(this.ControlModel.Control.OnEnter))
            {
                command = this.ControlModel.Control.OnEnter;
            }
            else if (!string.IsNullOrEmpty(this.ControlModel.Control.GenericEnter))
            {
                command = "Generik:" + this.ControlModel.Control.GenericEnter;
            }

            BasicObject? obj = null;
            // As on exit, the card's basic object is passed when a data model exists so the script
            // can work on the current record.
            if (this.ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
            {
                obj = this.ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            }

            
            ExecuteScriptArgs args = new ExecuteScriptArgs { Command = command, Origin = this.ControlModel.ProfileCardPage };
            if (obj != null)
            {
                await this.StateProvider!.ExecuteCommandAsync(obj, args);
            }
            else
            {
                await this.StateProvider!.ExecuteCommandAsync(args);
            }
        }

        #endregion
        #endregion
    }
}
