using PririDex.Common.Observability;
using Sentry;

namespace PririDex.ClientMaui
{
    /// <summary>
    /// Removes credentials from what the client sends to Sentry (events, transactions, breadcrumbs,
    /// structured logs): auth and cookie headers, token query values, JWTs and secret JSON/XML
    /// values in texts, using the shared redaction of <see cref="ClientCoreSentryContract"/>.
    /// </summary>
    internal static class MauiSentryScrubber
    {
        private static readonly string[] CredentialHeaderNames = ["Authorization", "Cookie", "Set-Cookie", "Proxy-Authorization"];

        internal static SentryEvent? ScrubEvent(SentryEvent sentryEvent)
        {
            try
            {
                ScrubRequest(sentryEvent.Request);
                ScrubBreadcrumbs(sentryEvent.Breadcrumbs);
                ScrubExtra(sentryEvent);
                if (sentryEvent.Message is not null)
                {
                    sentryEvent.Message.Message = Redact(sentryEvent.Message.Message);
                    sentryEvent.Message.Formatted = Redact(sentryEvent.Message.Formatted);
                }

                foreach (var exception in sentryEvent.SentryExceptions ?? [])
                {
                    exception.Value = Redact(exception.Value);
                }
            }
            catch (Exception)
            {
                // A payload that cannot be scrubbed loses its request body rather than leaking it.
                sentryEvent.Request.Data = null;
            }

            return sentryEvent;
        }

        internal static SentryTransaction? ScrubTransaction(SentryTransaction transaction)
        {
            try
            {
                ScrubRequest(transaction.Request);
                transaction.Description = Redact(transaction.Description);
                ScrubBreadcrumbs(transaction.Breadcrumbs);
                ScrubExtra(transaction);
                foreach (var span in transaction.Spans)
                {
                    span.Description = Redact(span.Description);
                }
            }
            catch (Exception)
            {
                transaction.Request.Data = null;
            }

            return transaction;
        }

        internal static Breadcrumb? ScrubBreadcrumb(Breadcrumb breadcrumb)
        {
            string? message = Redact(breadcrumb.Message);
            IReadOnlyDictionary<string, string>? data = RedactData(breadcrumb.Data);
            if (string.Equals(message, breadcrumb.Message, StringComparison.Ordinal) && ReferenceEquals(data, breadcrumb.Data))
            {
                return breadcrumb;
            }

            return new Breadcrumb(message ?? string.Empty, breadcrumb.Type ?? string.Empty, data, breadcrumb.Category, breadcrumb.Level);
        }

        /// <summary>A log whose message or template carries credentials is dropped whole.</summary>
        internal static SentryLog? ScrubLog(SentryLog log)
        {
            try
            {
                return ClientCoreSentryContract.ContainsCredentials(log.Message)
                       || ClientCoreSentryContract.ContainsCredentials(log.Template)
                    ? null
                    : log;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string? Redact(string? text) => ClientCoreSentryContract.RedactCredentials(text);

        private static void ScrubRequest(SentryRequest? request)
        {
            if (request is null)
            {
                return;
            }

            foreach (string key in request.Headers.Keys.ToList())
            {
                if (CredentialHeaderNames.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    request.Headers.Remove(key);
                }
                else
                {
                    request.Headers[key] = Redact(request.Headers[key]) ?? string.Empty;
                }
            }

            request.Cookies = null;
            request.Url = Redact(request.Url);
            request.QueryString = Redact(request.QueryString);
            if (request.Data is string body)
            {
                request.Data = Redact(body);
            }
        }

        private static void ScrubBreadcrumbs(IReadOnlyCollection<Breadcrumb> breadcrumbs)
        {
            if (breadcrumbs is not IList<Breadcrumb> mutable)
            {
                return;
            }

            for (int index = 0; index < mutable.Count; index++)
            {
                mutable[index] = ScrubBreadcrumb(mutable[index])!;
            }
        }

        private static void ScrubExtra(IHasExtra target)
        {
            foreach (string key in target.Extra.Keys.ToList())
            {
                if (target.Extra.TryGetValue(key, out object? value) && value is string text)
                {
                    string? scrubbed = Redact(text);
                    if (!string.Equals(scrubbed, text, StringComparison.Ordinal))
                    {
                        target.SetExtra(key, scrubbed);
                    }
                }
            }
        }

        private static IReadOnlyDictionary<string, string>? RedactData(IReadOnlyDictionary<string, string>? data)
        {
            if (data is null)
            {
                return null;
            }

            Dictionary<string, string>? copy = null;
            foreach (var pair in data)
            {
                string value = Redact(pair.Value) ?? string.Empty;
                if (!string.Equals(value, pair.Value, StringComparison.Ordinal))
                {
                    copy ??= new Dictionary<string, string>(data);
                    copy[pair.Key] = value;
                }
            }

            return copy ?? data;
        }
    }
}
