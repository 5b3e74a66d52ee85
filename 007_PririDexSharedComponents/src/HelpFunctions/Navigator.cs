using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;

namespace PririDex.SharedComponents.HelpFunctions
{
    /// <summary>
    /// Provides utility methods for URL parsing, including session ID extraction and navigation.
    /// </summary>
    public static class Navigator
    {
        /// <summary>
        /// Extracts query data from a URL string.
        /// </summary>
        /// <param name="url">The URL to parse.</param>
        /// <returns>A dictionary containing all extracted query parameters.</returns>
        public static Dictionary<string, string> ExtractQueryData(Uri url)
        {
            // Only the four keys below are ever returned, and each is added at most once, so Add
            // cannot throw on a duplicate. A null url yields an empty dictionary.
            Dictionary<string, string> retVal = new();
            // A sessionId that is not a valid Guid is dropped. An accepted one is stored in the
            // canonical lowercase hyphenated form, so "ABC..." and "{abc...}" both become the same
            // string.
            if (url != null && QueryHelpers.ParseQuery(url.Query).TryGetValue("sessionId", out StringValues sessionValue) 
                && Guid.TryParse(sessionValue, out Guid guid))
            {
                retVal.Add("sessionId", guid.ToString());
            }

            if (url != null && QueryHelpers.ParseQuery(url.Query).TryGetValue("launcher", out StringValues launcher))
            {
                // When the key occurs more than once, StringValues.ToString joins the values with
                // commas, so "?launcher=a&launcher=b" gives "a,b".
                string value = launcher.ToString();
                retVal.Add("launcher", value);
            }

            if (url != null && QueryHelpers.ParseQuery(url.Query).TryGetValue("Funktion", out StringValues function))
            {
                string value = function.ToString();
                retVal.Add("Funktion", value);
            }

            if (url != null && QueryHelpers.ParseQuery(url.Query).TryGetValue("ObjektKey", out StringValues objKey))
            {
                string value = objKey.ToString();
                retVal.Add("ObjektKey", value);
            }

            return retVal;
        }

        /// <summary>
        /// extracts a single query key from the given url
        /// </summary>
        /// <param name="url">the url to the parse</param>
        /// <param name="key">the query key</param>
        /// <returns>the value for the given key or <code>null</code></returns>
        public static string ExtractQueryData(Uri url, string key)
        {
            // Any key outside the four extracted ones always returns null, even if it is present
            // in the url.
            string retVal = null;
            Dictionary<string, string> all = ExtractQueryData(url);
            if (all.TryGetValue(key, out string value))
            {
                retVal = value;
            }

            return retVal;
        }

        /// <summary>
        /// creates a navigate url where the given key will be added unless the url already contains it
        /// </summary>
        /// <param name="url">the url to navigate</param>
        /// <param name="key">the query key to add</param>
        /// <param name="value">the query value</param>
        /// <returns>the query string to navigate to</returns>
        public static string GetNavigateUrl(Uri url, string key, string value)
        {
            Dictionary<string, string> append = new()
            {
                { key, value }
            };

            return GetNavigateUrl(url, append);
        }

        /// <summary>
        /// extracts the path from the given url so all query parameters are removed
        /// </summary>
        /// <param name="url">the url to extract</param>
        /// <returns>the path ending with a slash, without a trailing login segment</returns>
        public static string GetPathUrl(Uri url)
        {
            // AbsolutePath drops the query and fragment. The url must not be null, or this throws.
            string retVal = url.AbsolutePath;
            if (!retVal.EndsWith("/"))
            {
                retVal += "/";
            }

            // The comparison ignores case, but the original casing is kept. For example
            // "/App/Login" becomes "/App/".
            if (retVal.ToLower().EndsWith("/login/"))
            {
                // Only "login/" is removed, and the leading slash stays, so the result still ends
                // with "/".
                retVal = retVal.Substring(0, retVal.Length - "login/".Length);
            }

            return retVal;
        }

        /// <summary>
        /// generates the url to navigate. Also appends optional key-value-pairs
        /// </summary>
        /// <param name="url">the url to use to extract existing query data</param>
        /// <param name="append">optional key-value pairs to add</param>
        /// <returns>the query string, or <code>null</code> when there is no query data</returns>
        public static string GetNavigateUrl(Uri url, Dictionary<string, string> append = null)
        {
            string retVal = null;
            // Only the four recognised keys are carried over. Any other query parameters in the
            // url are lost.
            Dictionary<string, string> data = ExtractQueryData(url);
            if (data.Count > 0)
            {
                retVal = "?";
                foreach (KeyValuePair<string, string> pair in data)
                {
                    // Values are concatenated without URL encoding, so a launcher value containing
                    // '&' or '=' produces a different query.
                    retVal += pair.Key + "=" + pair.Value + "&";
                }

                // Removes the trailing '&' left behind by the loop.
                if (retVal.EndsWith("&"))
                {
                    retVal = retVal.Substring(0, retVal.Length - 1);
                }
            }

            if (append != null && append.Count > 0)
            {
                if (string.IsNullOrEmpty(retVal))
                {
                    retVal = "?";
                }
                else
                {
                    // An '&' is appended before the loop. If every appended key is skipped, the
                    // trailing-'&' trim below removes it again.
                    retVal += "&";
                }

                foreach (KeyValuePair<string, string> pair in append)
                {
                    // Existing query values win: an appended key that is already present is never
                    // overwritten or repeated.
                    if (!data.ContainsKey(pair.Key))
                    {
                        retVal += pair.Key + "=" + pair.Value + "&";
                    }
                }

                if (retVal.EndsWith("&"))
                {
                    retVal = retVal.Substring(0, retVal.Length - 1);
                }

                // This covers the case where nothing was in the query and every appended pair was
                // skipped. A lone "?" becomes an empty string rather than null.
                if (retVal.EndsWith("?"))
                {
                    retVal = retVal.Substring(0, retVal.Length - 1);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Extracts the session ID from a URL query string.
        /// </summary>
        /// <param name="url">The URL to parse.</param>
        /// <returns>The extracted session ID, or <c>null</c> if not found.</returns>
        public static string ExtractSessionId(Uri url)
        {
            return ExtractQueryData(url, "sessionId");
        }

        /// <summary>
        /// Extracts the launcher from a URL query string.
        /// </summary>
        /// <param name="url">The URL to parse.</param>
        /// <returns>The extracted launcher, or <c>null</c> if not found.</returns>
        public static string ExtractLauncher(Uri url)
        {
            return ExtractQueryData(url, "launcher");
        }
    }
}
