using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Core
{
    /// <summary>
    /// Common component base with an auto-assigned Id, CSS helpers and guarded sync and async
    /// disposal.
    /// </summary>
    public abstract class SeltavanComponentBase : SafeComponentBase, IDisposable, IAsyncDisposable
    {
        private bool _isDisposed = false;
        private bool _isAsyncDisposed = false;

        protected override void OnInitialized()
        {
            // Only fills Id when the parent passed none; a given Id is kept.
            if (Id == null)
            {
                Id = Common.Helpers.IdUtility.GetNextId();
            }
            base.OnInitialized();
        }

        /// <summary>
        /// Überschreibbare Erweiterung: Standard Style + optional zusätzliche Styles
        /// </summary>
        protected virtual string StyleNames => Style;
        /// <summary>
        /// Überschreibbare Erweiterung: Standard Klasse + optional zusätzliche Klassen
        /// </summary>
        protected virtual string ClassNames => Class;

        /// <summary>
        /// Erstellt einen String der alle benötigte Styles werden auf Basis der vorgebeben Klassen.
        /// </summary>
        /// <param name="userDefinedCssStyle">Erweiterung zu den Klassen, ist eine zusätzliche Style-Eigenschaft.</param>
        /// <param name="cssStyleList">Liste von Style mit Wertbedingung und Parameter-Liste.</param>
        public static string BuildStyleNames(string userDefinedCssStyle, params (string cssStyle, bool widthCondition)[] cssStyleList)
        {
            // The HashSet drops duplicates, but iteration order is not guaranteed, so the order of
            // the joined output is not fixed.
            var styles = new HashSet<string>();

            // A null or empty list is allowed, and only the user style may remain.
            if (cssStyleList is not null && cssStyleList.Any())
            {
                foreach (var (style, condition) in cssStyleList)
                {
                    if (!string.IsNullOrWhiteSpace(style) && condition)
                    {
                        styles.Add(style);
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(userDefinedCssStyle))
            {
                // The user style is trimmed and added last; an exact duplicate of a conditional
                // style appears only once.
                styles.Add(userDefinedCssStyle.Trim());
            }

            if (styles.Any())
            {
                // Example: ("color:red", true), ("x", false) and user " margin:0 " give
                // "color:red;margin:0" (order not guaranteed).
                return string.Join(';', styles);
            }

            return string.Empty;
        }

        /// <summary>
        /// Erstellt einen String aller benötigte Klassen auf Basis der vorgebeben Klassen.
        /// </summary>
        /// <param name="userDefinedCssClass">Erweiterung zu den Klassen, ist eine zusätzliche Class-Eigenschaft.</param>
        /// <param name="cssClassList">Liste von Klasse mit Wertbedingung und Parameter-Liste.</param>
        public static string BuildClassNames(string userDefinedCssClass, params (string cssClass, bool widthCondition)[] cssClassList)
        {
            var classes = new HashSet<string>();

            if (cssClassList is not null && cssClassList.Any())
            {
                foreach (var (klass, condition) in cssClassList)
                {
                    if (!string.IsNullOrWhiteSpace(klass) && condition)
                    {
                        classes.Add(klass);
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(userDefinedCssClass))
            {
                classes.Add(userDefinedCssClass.Trim());
            }

            if (classes.Any())
            {
                // Classes are joined with spaces. Example: ("active", true) plus user "big" gives
                // "active big" (order not guaranteed).
                return string.Join(" ", classes);
            }

            return string.Empty;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public async ValueTask DisposeAsync()
        {
            try
            {
                // Async cleanup runs first, then the synchronous path with disposing false, so
                // derived Dispose(false) must not release managed objects twice.
                await DisposeAsyncCore(true).ConfigureAwait(false);
                Dispose(disposing: false);
                GC.SuppressFinalize(this);
            }
            catch (ObjectDisposedException)
            {
                // Component is already disposed - expected for some components.
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Guard so repeated Dispose calls do nothing; overrides should check it before
            // releasing resources.
            if (_isDisposed)
                return;

            _isDisposed = true;
        }

        protected virtual ValueTask DisposeAsyncCore(bool disposing)
        {
            // Separate guard from the sync path, so async cleanup runs at most once.
            if (_isAsyncDisposed)
                return ValueTask.CompletedTask;

            _isAsyncDisposed = true;

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The finalizer only runs if neither Dispose nor DisposeAsync completed, since both
        /// suppress it.
        /// </summary>
        ~SeltavanComponentBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Die Eigenschaften dieser Sammlung werden auf die gerenderte HTML-Komponente angewandt.
        /// </summary>
        [Parameter(CaptureUnmatchedValues = true)]
        public Dictionary<string, object> AdditionalAttributes { get; set; }

        /// <summary>
        /// Anwender bestimmte CSS-Klassen.
        /// </summary>
        [Parameter]
        public string Class { get; set; }

        /// <summary>
        /// Referenz auf das HTML-Element, nur nach Rendern verfügbar
        /// </summary>
        public ElementReference Element { get; set; }

        /// <summary>
        /// Eindeutiger Identifier.
        /// </summary>
        [Parameter]
        public string Id { get; set; }

        /// <summary>
        /// Injected by the renderer, so it is not available before the component is attached.
        /// </summary>
        [Inject]
        protected IJSRuntime JsRuntime { get; set; }

        /// <summary>
        /// Anwender bestimmtes CSS-Styling
        /// </summary>
        [Parameter]
        public string Style { get; set; }
    }
}
