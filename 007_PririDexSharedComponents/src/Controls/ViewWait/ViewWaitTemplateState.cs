using PririDex.Common.Splash;
using System;

namespace PririDex.SharedComponents.Controls.ViewWait
{
    /// <summary>
    /// Immutable snapshot of the wait template; Fail returns a new copy instead of changing this
    /// one.
    /// </summary>
    internal readonly struct ViewWaitTemplateState
    {
        private ViewWaitTemplateState(string? html, bool hasFailed)
        {
            Html = html;
            HasFailed = hasFailed;
        }

        internal string? Html { get; }

        // true, sobald das Laden eines Templates einmal gescheitert ist
        internal bool HasFailed { get; }

        /// <summary>
        /// A failure wins over loaded HTML, and empty or whitespace HTML counts as no template.
        /// </summary>
        internal bool ShouldUseTemplate => !HasFailed && !string.IsNullOrWhiteSpace(Html);

        /// <summary>
        /// Looks up the optional template service; a missing service yields a non-failed state
        /// without HTML.
        /// </summary>
        internal static ViewWaitTemplateState Select(IServiceProvider serviceProvider)
        {
            try
            {
                var service = serviceProvider.GetService(typeof(IWaitTemplateService)) as IWaitTemplateService;
                return new ViewWaitTemplateState(service?.GetActiveTemplateHtml(), hasFailed: false);
            }
            catch
            {
                // A broken or conflicting template class must not break the admin wait window.
                return new ViewWaitTemplateState(null, hasFailed: true);
            }
        }

        /// <summary>
        /// Keeps the HTML but marks the state as failed, so ShouldUseTemplate turns false for good.
        /// </summary>
        internal ViewWaitTemplateState Fail() => new ViewWaitTemplateState(Html, hasFailed: true);

        // Texte mit " ..." am Ende werden um dieses Suffix gekürzt
        internal static string NormalizeText(string text)
        {
            // Ordinal match with the leading space: "Laden ..." becomes "Laden", while "Laden..."
            // stays unchanged. A null text throws.
            const string ExistingDotsSuffix = " ...";

            return text.EndsWith(ExistingDotsSuffix, StringComparison.Ordinal)
                ? text[..^ExistingDotsSuffix.Length]
                : text;
        }
    }
}
