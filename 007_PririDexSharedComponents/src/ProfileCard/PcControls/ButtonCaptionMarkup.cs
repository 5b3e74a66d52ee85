/*
 * Turns a button caption into HTML. Captions without the "<html>" prefix are entity-encoded whole.
 * Prefixed ones are scanned tag by tag: text between tags is encoded, only b, i, u and color tags
 * are emitted, and a stack of open tags keeps the output nested. Any other tag is consumed and
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

public static class ButtonCaptionMarkup
{
    const string HtmlPrefix = "<html>";

    /// <summary>
    /// Captures an optional slash, a letter-only name and an optional "=value" up to the next
    /// '&gt;', so "&lt;color=#f00&gt;" yields "", "color" and "#f00".
    /// </summary>
    static readonly Regex TagPattern =
        new(@"<(/?)([a-zA-Z]+)(?:=([^>]*))?>", RegexOptions.CultureInvariant);

    static readonly Regex CssColorPattern =
        new(@"^(#[0-9a-fA-F]{3}|#[0-9a-fA-F]{6}|#[0-9a-fA-F]{8}|[a-zA-Z]{1,30})$", RegexOptions.CultureInvariant);

    static readonly Regex RgbColorPattern =
        new(@"^(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})$", RegexOptions.CultureInvariant);

    public static string ToHtml(string caption)
    {
        // caption must not be null; the prefix check ignores case, so "<HTML>" also enables
        // markup.
        if (!caption.StartsWith(HtmlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return WebUtility.HtmlEncode(caption);
        }

        var markup = caption[HtmlPrefix.Length..];
        var result = new System.Text.StringBuilder();
        var openStack = new List<string>();
        var position = 0;

        foreach (Match match in TagPattern.Matches(markup))
        {
            result.Append(WebUtility.HtmlEncode(markup.Substring(position, match.Index - position)));
            position = match.Index + match.Length;

            var closing = match.Groups[1].Value == "/";
            var tag = match.Groups[2].Value.ToLowerInvariant();

            if (closing)
            {
                // A closing tag also closes every tag opened after its match, so "<b>Hi<i>x</b>y"
                // becomes "<b>Hi<i>x</i></b>y"; a close with no open match is dropped.
                var index = openStack.LastIndexOf(tag);
                if (index < 0)
                {
                    continue;
                }

                while (openStack.Count > index)
                {
                    result.Append(CloseTag(openStack[^1]));
                    openStack.RemoveAt(openStack.Count - 1);
                }

                continue;
            }

            if (tag is "b" or "i" or "u")
            {
                result.Append('<').Append(tag).Append('>');
                openStack.Add(tag);
                continue;
            }

            if (tag == "color")
            {
                var value = ToCssColor(match.Groups[3].Value);
                // A rejected color emits nothing and is not pushed, so its closing tag closes an
                // earlier color or is ignored.
                if (value is not null)
                {
                    result.Append("<span style=\"color:").Append(value).Append("\">");
                    openStack.Add(tag);
                }
            }
        }

        result.Append(WebUtility.HtmlEncode(markup[position..]));

        // Tags still open at the end are closed innermost first.
        for (var i = openStack.Count - 1; i >= 0; i--)
        {
            result.Append(CloseTag(openStack[i]));
        }

        return result.ToString();
    }

    static string CloseTag(string name) => name == "color" ? "</span>" : "</" + name + ">";

    static string ToCssColor(string value)
    {
        value = value.Trim();
        // Accepts #rgb, #rrggbb, #rrggbbaa or a word of up to 30 letters, passed through
        // unchanged.
        if (CssColorPattern.IsMatch(value))
        {
            return value;
        }

        var match = RgbColorPattern.Match(value);
        // "255, 128,0" becomes "rgb(255,128,0)", while a component such as 300 rejects the value.
        if (match.Success &&
            int.Parse(match.Groups[1].Value) <= 255 &&
            int.Parse(match.Groups[2].Value) <= 255 &&
            int.Parse(match.Groups[3].Value) <= 255)
        {
            return $"rgb({match.Groups[1].Value},{match.Groups[2].Value},{match.Groups[3].Value})";
        }

        return null;
    }
}
