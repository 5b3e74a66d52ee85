/*
 * Base class for profile-card value controls that binds a ControlValueModel, keeps the rendering
 * in step with it, and applies required-field and full-text-search highlighting. OnParametersSet
 * moves three event subscriptions (property changes, required checks, bulk-load completion) from
 * the previously bound model to the newly bound one, and DisposeAsyncCore removes them again.
 * Value and update-mode changes arrive through those events and end in a re-render, with display
 * columns reloaded first when a positive integer value has lost its display text. A required check
 * raised by the model clears required state and computes search matches outside update mode, or
 * marks a missing value in update mode.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common.Logging;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Query;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.ProfileCard.Model;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using PririDex.Common.Objects.Delegates;
using Exception = System.Exception;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Partial-Klasse die die Grundlagen einer Value-Control enthält
    /// (z.b. Required/Wertkontrolle)
    /// </summary>
    public abstract class SmBaseValueControl : SmBaseControl
    {

        /// <summary>
        /// The model instance whose events this control is currently subscribed to, kept apart from
        /// the ControlValue parameter so the old instance can be detached when the parent passes a
        /// new one.
        /// </summary>
        private ControlValueModel _controlValue;

        /// <summary>
        /// Makes the cleanup in DisposeAsyncCore run only once, even if disposal is requested
        /// again.
        /// </summary>
        private bool disposedValue;

        [Parameter]
        public EventCallback<ColumnDroppedEventArgs> ColumnDropped { get; set; }

        /// <summary>
        /// Event zur Prüfung ob der Wert OK ist
        /// </summary>
        public event AsyncEventHandler<SmBaseControl> CheckValue;

        /// <summary>
        /// Value des Controls
        /// </summary>
        [Parameter]
        public ControlValueModel ControlValue { get; set; }

        /// <summary>
        /// Unsubscribing before subscribing keeps one set of handlers per model: if the parent
        /// passes the same instance again, its handlers are removed and re-added instead of being
        /// attached twice.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            if (_controlValue != null)
            {

                _controlValue.PropertyChanged -= ControlValue_PropertyChanged;
                _controlValue.CheckRequired -= _controlValue_CheckRequired;
                if (_controlValue.ObjectDataModel != null)
                {
                    // Detaches from the ObjectDataModel that the old value holds at this moment.
                    _controlValue.ObjectDataModel.BulkUpdateCompleted -= OnBulkUpdateCompleted;
                }
            }

            // A null parameter leaves the control unbound, and IsInUpdateMode then reports true.
            _controlValue = ControlValue;

            if (_controlValue != null)
            {
                _controlValue.PropertyChanged += ControlValue_PropertyChanged;
                _controlValue.CheckRequired += _controlValue_CheckRequired;
                if (_controlValue.ObjectDataModel != null)
                {
                    // Wenn das ObjectDataModel einen BulkLoad abschließt,
                    // müssen die Controls neu gerendert werden
                    _controlValue.ObjectDataModel.BulkUpdateCompleted += OnBulkUpdateCompleted;
                }
            }
        }

        private void LogControlValue(ControlValueModel val)
        {
            Log4NetLogger.DebugEnabled("ProfileCard");
        }
        /// <summary>
        /// After each render, pending display columns are loaded and the control renders again; the
        /// following after-render pass checks the flag once more.
        /// </summary>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {

            if (_controlValue?.DisplayColumnsNeedUpdate ?? false)
            {
                await _controlValue.UpdateDisplayColumnsAsync();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Hook for derived controls, awaited before the re-render triggered by an update-mode
        /// change, so state they change here already shows in that render.
        /// </summary>
        protected virtual Task OnUpdateModeChangedAsync(bool isInUpdateMode)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs as async void because PropertyChanged is a synchronous event; the try/catch catches
        /// any exception thrown here and discards it, so it never reaches the code that raised the
        /// event.
        /// </summary>
        private async void ControlValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            try
            {

                // The comparison is against the property name string, so it matches
                // "IsInUpdateMode" raised by any ControlValueModel.
                if (e.PropertyName == nameof(ControlValue.IsInUpdateMode))
                {
                    var isInEditMode = _controlValue?.IsInUpdateMode ?? false;
                    await OnUpdateModeChangedAsync(isInEditMode);

                    await InvokeAsync(StateHasChanged);
                }

                else

                if (e.PropertyName == nameof(ControlValue.Value))
                {
                    // Wenn der Wert geändert wird, den StateHasChanged nur bei
                    // bestimmten Kontrollen oder nach einem Timeout auslösen.
                    // Z.b. TextBox mit Autoupdate, ist beim Tippen $Wert nicht da!
                    // Bei manchen Editoren wird der Wert auch woanders "geholt"
                    // (z.b. ComboBox) und muss am Ende komplett neu gerendert
                    // werden.

                    // Wenn gerade das Objekt BulkLoad macht, dann nicht rendern
                    if (_controlValue?.ObjectDataModel?.IsBulkLoading ?? false)
                    {
                        // Rendering is skipped during a bulk load; OnBulkUpdateCompleted renders
                        // once the load ends.
                        return;
                    }

                    if (_controlValue?.DisplayValues is { Count: > 0 })
                    {

                        var DisplayValue = _controlValue.GetDisplayValue(ControlModel.Control.ProjectionId);
                        // A missing value becomes "-1" and a non-numeric one fails to parse, so
                        // only a positive integer value with an empty display value reloads
                        // columns. For example, Value 42 with a null display value reloads; a null
                        // Value or "abc" only re-renders.
                        if (DisplayValue != null && int.TryParse(_controlValue.Value?.ToString() ?? "-1", out var intValue) && intValue > 0 && DisplayValue.Value == null)
                        {
                            // Der Wert ist da, DisplayValue ist weg, dann geht es einfach nur noch um den StateHasChanged
                            await _controlValue.UpdateDisplayColumnsAsync();
                            await InvokeAsync(StateHasChanged);
                        }
                        else
                        {
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    else
                    {
                        await InvokeAsync(StateHasChanged);
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handler für das Ende eines BulkLoad-Vorgangs im ObjectDataModel
        /// Re-rendert die Control wenn bindings zu DisplayValues vorhanden sind
        /// </summary>
        private async void OnBulkUpdateCompleted()
        {

            // Same reload rule as in ControlValue_PropertyChanged, but the final re-render runs in
            // every case, whether or not display values exist; exceptions are caught and discarded
            // as there.
            try
            {
                if (_controlValue?.DisplayValues is { Count: > 0 })
                {
                    var DisplayValue = _controlValue.GetDisplayValue(ControlModel.Control.ProjectionId);
                    if (DisplayValue != null && int.TryParse(_controlValue.Value?.ToString() ?? "-1", out var intValue)
                        && intValue > 0 && DisplayValue.Value == null)
                    {
                        // Der Wert ist da, DisplayValue ist weg - Werte neu laden
                        await _controlValue.UpdateDisplayColumnsAsync();
                    }
                }

                await InvokeAsync(StateHasChanged);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Prüft die gesetzten Control Value-Eigenschaften ab (z.b. Required)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async Task _controlValue_CheckRequired(object sender, RequiredEventArgs e)
        {

            // The search highlight is reset on every check, so in update mode it always stays off.
            this.ShowSearchMatch = false;

            // Outside update mode required state is always cleared and e.IsRequired reported as
            // false, whatever the control right says.
            if (!IsInUpdateMode)
            {
                // Required Werte löschen, da es nur im Update/Create-Mode
                // relevant wird
                ControlModel.IsRequired = false;
                this.ShowRequiredError = false;
                e.IsRequired = false;

                // The highlight is computed only when the owning profile card carries a full-text
                // query.
                if (ControlModel.ProfileCardPage?.ProfileCard.FullTextQuery != null)
                {
                    this.ShowSearchMatch = CheckFullTextQuery(ControlModel.ProfileCardPage.ProfileCard.FullTextQuery);
                }
                await InvokeAsync(StateHasChanged);

            }
            else
            {

                // CheckValue subscribers run before the required test, so any changes they make to
                // the value are seen by it.
                if (CheckValue != null)
                {
                    await CheckValue.Invoke(this, this);
                }

                // Only the Required right can flag the field; e.IsRequired is how the result goes
                // back to the model that raised the check.
                if (_controlValue != null && GetControlRight() == Common.Objects.ProfileCard.PcRightType.Required)
                {
                    // The empty string counts as missing like null; ControlValueString is null for
                    // negative integer values, so -1 also counts as missing.
                    if (_controlValue.Value == null || string.IsNullOrEmpty(this.ControlValueString))
                    {
                        ShowRequiredError = true;
                        ControlModel.IsRequired = true;
                        e.IsRequired = true;
                    }
                    else
                    {
                        e.IsRequired = false;
                        ControlModel.IsRequired = false;
                        ShowRequiredError = false;
                    }
                }
                else
                {
                    // For any other right e.IsRequired is left as the caller set it; only the
                    // local flags are cleared.
                    ShowRequiredError = false;
                    ControlModel.IsRequired = false;
                }

                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Returns true as soon as one top-level condition matches; a null query or a null
        /// condition list gives false.
        /// </summary>
        private bool CheckFullTextQuery(FullTextQuery? qry)
        {

            if (qry == null)
            {
                return false;
            }

            if (qry.Conditions == null)
            {
                return false;
            }

            for (var i = 0; i < qry.Conditions.Count; i++)
            {

                if (CheckFullTextQuery(qry.Conditions[i]) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Depth-first: nested conditions are searched before this condition's own Word, and an
        /// empty Word still lets children match.
        /// </summary>
        private bool CheckFullTextQuery(FullTextCondition? cnd)
        {

            if (cnd == null)
            {
                return false;
            }

            if (cnd.Conditions != null)
            {
                for (var i = 0; i < cnd.Conditions.Count; i++)
                {
                    if (CheckFullTextQuery(cnd.Conditions[i]) == true)
                    {
                        return true;
                    }
                }
            }

            if (!string.IsNullOrEmpty(cnd.Word))
            {
                if (!string.IsNullOrEmpty(this.ControlValueString))
                {
                    // Quote characters are removed from the word and the match is a
                    // case-insensitive substring test, so the word "\"Berlin\"" matches the text
                    // "berlin-mitte".
                    if (this.ControlValueString.IndexOf(cnd.Word.Replace("\"", ""), StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        return true;
                    }
                }

                // The raw value is also searched, so a match is found even when ControlValueString
                // shows display text instead of the stored value.
                if (this._controlValue?.Value != null)
                {
                    var sVal = this._controlValue.Value.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(sVal))
                    {

                        if (sVal.IndexOf(cnd.Word.Replace("\"", ""), StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }



        /// <summary>
        /// Fehlermeldung wenn das Feld mit Required markiert ist
        /// </summary>
        public string RequiredErrorMessage { get; set; } = "Bitte ausfüllen.";

        /// <summary>
        /// Soll der Suchbegriff hinterlegt werden
        /// </summary>
        public bool ShowSearchMatch { get; set; }

        /// <summary>
        /// The leading space lets the class be appended straight to an existing class list; an
        /// empty string adds nothing.
        /// </summary>
        protected string SearchMatchClass
        {
            get
            {
                if (!ShowSearchMatch)
                {
                    return string.Empty;
                }
                return " sm-fulltext-match";
            }
        }

        /// <summary>
        /// Soll der Fehlermeldungstext angezeigt werden
        /// wenn das Control mit PCRightType.Required versehen ist
        /// und keine Daten enthält.
        /// </summary>
        public bool ShowRequiredError { get; set; }


        /// <summary>
        /// Empty or transparent colours give "transparent"; otherwise the RGB parts are written as
        /// two-digit hex, so R 255, G 128, B 0 becomes "background-color: #FF8000;".
        /// </summary>
        public string GetReadonlyColorCss()
        {

            var sOut = "background-color: ";

            if (ReadonlyBackColor.IsEmpty || ReadonlyBackColor == Color.Transparent)
            {
                sOut += "transparent;";
            }
            else
            {
                sOut += $"#{ReadonlyBackColor.R:X2}{ReadonlyBackColor.G:X2}{ReadonlyBackColor.B:X2};";
            }

            return sOut;
        }

        /// <summary>
        /// Three cases: outside update mode the non-edit colour, in update mode with the Required
        /// right the required fill, otherwise the base class result with addOptions.
        /// </summary>
        public override string GetBackColorCss(string addOptions = "")
        {

            string backColorCss;

            if (!IsInUpdateMode)
            {
                backColorCss = $"background-color: {GetNonEditBackgroundColor()};";
            }
            else
            {
                if (GetControlRight() == Common.Objects.ProfileCard.PcRightType.Required)
                {
                    backColorCss = $"background-color: {GetEditModeFill()};";
                }
                else
                {
                    backColorCss = base.GetBackColorCss(addOptions);
                }
            }
            return backColorCss;
        }



        /// <summary>
        /// Gibt die CSS-Farbe für den Edit-Modus zurück
        /// </summary>
        /// <returns>CSS-Farbe als String</returns>
        protected string GetEditModeFill()
        {

            // For the Required right a theme colour from the state provider's options comes first,
            // then RequiredBackColor, then transparent; other rights use BackColor or transparent.
            if (GetControlRight() == Common.Objects.ProfileCard.PcRightType.Required)
            {

                if (StateProvider != null && ThemeFactory != null)
                {
                    OptionModel? options = StateProvider.GetOptions();
                    if (options != null)
                    {
                        // Trailing semicolons are trimmed because callers such as GetBackColorCss
                        // add their own.
                        return options.GetProfileCardRequired(ThemeFactory).TrimEnd(';');
                    }

                }

                if (!RequiredBackColor.IsEmpty && RequiredBackColor != Color.Transparent)
                {
                    return $"#{RequiredBackColor.R:X2}{RequiredBackColor.G:X2}{RequiredBackColor.B:X2}";
                }

                return "transparent";
            }

            if (!BackColor.IsEmpty && BackColor != Color.Transparent)
            {
                return $"#{BackColor.R:X2}{BackColor.G:X2}{BackColor.B:X2}";
            }

            return "transparent";
        }
        /// <summary>
        /// Farbe der Required-Richtlinie
        /// </summary>
        private Color RequiredBackColor { get; set; } = ColorTranslator.FromWin32(0x00D2D2FF);


        private async Task _controlValue_UpdateModeChanged(object sender, bool? e)
        {
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Gibt zurück ob der Editiermodus aktiv is
        /// </summary>
        public bool IsInUpdateMode
        {
            get
            {
                // With no bound value the control counts as editable; with one it needs both the
                // model's update mode and CanUpdate().
                return (_controlValue == null || (_controlValue.IsInUpdateMode && CanUpdate()));
            }
        }

        /// <summary>
        /// Returns the projection's display text when display values exist, otherwise the raw value
        /// as text; the raw value becomes null when it parses as a negative integer.
        /// </summary>
        public virtual string? ControlValueString
        {
            get
            {

                if (_controlValue != null)
                {
                    // A null value is parsed as "-1" and a non-numeric value leaves intValue at 0,
                    // so "abc" is returned as is while null and "-3" give null.
                    int.TryParse(_controlValue.Value?.ToString() ?? "-1", out var intValue);

                    string? val = null;


                    if (_controlValue.DisplayValues.Count > 0)
                    {
                        var dispVal = _controlValue.GetDisplayValue(ControlModel.Control.ProjectionId);
                        if (dispVal != null)
                        {
                            // When the display entry has no text, the raw value is used without
                            // the negative-integer check.
                            val = dispVal.Value?.ToString() ?? _controlValue.Value?.ToString();
                            LogControlValueString("Wert geholt: " + val, false);
                            return val;
                        }
                        else
                        {
                            val = _controlValue.Value?.ToString();
                            if (intValue < 0)
                            {
                                val = null;
                            }
                            LogControlValueString("Wert geholt: " + val, false);
                            return val;
                        }
                    }
                    else
                    {
                        val = _controlValue.Value?.ToString();
                        if (intValue < 0)
                        {
                            val = null;
                        }
                        LogControlValueString("Wert geholt: " + val, false);
                        return val;
                    }
                }

                LogControlValueString("Es gibt kein ControlValue!", false);
                return null;
            }
            set
            {
                // With display values present, only the projection's display entry is written, and
                // nothing is written if no entry exists for it; the raw Value is set only when
                // there are no display values.
                if (_controlValue != null)
                {

                    if (_controlValue.DisplayValues.Count > 0)
                    {
                        var dispVal = _controlValue.GetDisplayValue(ControlModel.Control.ProjectionId);
                        if (dispVal != null)
                        {
                            dispVal.Value = value;
                        }
                    }
                    else
                    {
                        _controlValue.Value = value;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a single-line title from control id, object class and id, control type, column
        /// and tab page, then appends the message cut to 255 characters with newlines removed;
        /// enter selects DebugEnter, otherwise DebugExit.
        /// </summary>
        private void LogControlValueString(string val, bool enter)
        {
            if (Log4NetLogger.DebugEnabled(typeof(SmMemoChat)))
            {

                string title = "(" + (this.Id ?? "null") + ", ";

                if (ControlModel != null && ControlModel.ProfileCardPage != null)
                {
                    title += "Objekt: " + ControlModel.ProfileCardPage.ProfileCard.ClassId.ToString() + "," + ControlModel.ProfileCardPage.ProfileCard.ObjectId.ToString() + ", ";
                }

                if (ControlModel != null)
                {
                    title += "Typ: " + ControlModel.Control.Type.ToString() + ", ";
                    title += "Column: " + ControlModel.Control.ColumnName + ", ";
                    if (ControlModel.ProfileCardPage != null)
                    {
                        title += "Tab Page: " + ControlModel.ProfileCardPage?.ProfileCardPage.Description;
                    }
                }

                title += "): " + Truncate(val, 255).Replace(Environment.NewLine, string.Empty);
                if (enter)
                {
                    Log4NetLogger.DebugEnter("SmBaseValueControl", title);
                }
                else
                {
                    Log4NetLogger.DebugExit("SmBaseValueControl", title);
                }
            }
        }

        /// <summary>
        /// Null yields the text "null", empty input or a non-positive maxLength yields "", and a
        /// 300-character value is cut to its first 255 characters.
        /// </summary>
        static string Truncate(string value, int maxLength)
        {

            if (value == null)
            {
                return "null";
            }


            if (string.IsNullOrEmpty(value) || maxLength <= 0)
                return string.Empty;

            return value.Length <= maxLength
                    ? value
                    : value.Substring(0, maxLength);
        }

        public DateTime? ControlValueDateTime
        {
            get
            {
                // The cast throws InvalidCastException when Value holds something other than a
                // DateTime or null.
                return (DateTime?)_controlValue?.Value;
            }
            set
            {
                if (_controlValue != null)
                {
                    _controlValue.Value = value;
                }
            }
        }

        /// <summary>
        /// Values whose text parses as an integer are returned as that number, booleans map to 1 or
        /// 0, and anything else, such as "abc", gives null.
        /// </summary>
        public int? ControlValueInt
        {
            get
            {
                if (_controlValue?.Value != null)
                {

                    if (int.TryParse(_controlValue.Value.ToString(), out var intValue))
                    {
                        return intValue;
                    }
                    else
                    {
                        if (_controlValue.Value is bool val)
                        {
                            if (val)
                            {
                                return 1;
                            }
                            else
                            {
                                return 0;
                            }
                        }
                    }
                }

                return null;
            }
            set
            {
                if (_controlValue != null)
                {
                    // The nullable int is stored boxed, so assigning null stores null in Value.
                    _controlValue.Value = value;
                }
            }
        }

        /// <summary>
        /// Removes the same three handlers that OnParametersSet attaches and clears the field, so
        /// later reads behave as unbound; the base disposal is awaited on every call, including
        /// repeated ones.
        /// </summary>
        protected async override ValueTask DisposeAsyncCore(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_controlValue != null)
                    {
                        _controlValue.PropertyChanged -= ControlValue_PropertyChanged;
                        _controlValue.CheckRequired -= _controlValue_CheckRequired;
                        if (_controlValue.ObjectDataModel != null)
                        {
                            _controlValue.ObjectDataModel.BulkUpdateCompleted -= OnBulkUpdateCompleted;
                        }
                        _controlValue = null;
                    }
                }

                disposedValue = true;
            }
            await base.DisposeAsyncCore(disposing);
        }
    }
}
