/*
 * Converts HTML to plain text by importing it into a Telerik flow document and exporting that as
 * text, each step with a 30-second timeout; the providers are created on each call.
 */
using System;
using Telerik.Documents.Flow.FormatProviders.Html;
using Telerik.Documents.Flow.FormatProviders.Txt;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

public static class MemoHtmlTextConverter
{
    static readonly TimeSpan ConversionTimeout = TimeSpan.FromSeconds(30);

    public static string ToPlainText(string html)
    {
        var htmlProvider = new HtmlFormatProvider();
        var txtProvider = new TxtFormatProvider();

        var document = htmlProvider.Import(html, ConversionTimeout);
        return txtProvider.Export(document, ConversionTimeout);
    }
}
