// Stand-in for the Telerik document processing used here: an HTML import into a flow document
// of paragraphs, and a plain-text export of it.
using System.Net;
using System.Text.RegularExpressions;

namespace Telerik.Documents.Flow.Model
{
    /// <summary>A document as a list of paragraphs of plain text.</summary>
    public class FlowDocument
    {
        public List<string> Paragraphs { get; } = new();
    }
}

namespace Telerik.Documents.Flow.FormatProviders.Html
{
    using Telerik.Documents.Flow.Model;

    public class HtmlFormatProvider
    {
        static readonly Regex Skipped = new(@"<(script|style|head)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex LineBreaks = new(@"<br\s*/?>", RegexOptions.IgnoreCase);
        static readonly Regex Blocks = new(@"</?(p|div|li|ul|ol|tr|table|h[1-6]|blockquote|pre)\b[^>]*>", RegexOptions.IgnoreCase);
        static readonly Regex BlankLines = new(@"\n([ \t\r\f]*\n)+");
        static readonly Regex Tags = new(@"<[^>]+>");
        static readonly Regex Spaces = new(@"[ \t\r\f\u00A0]+");

        /// <summary>Reads HTML: a block element starts and ends a paragraph (adjacent blocks give no
        /// empty paragraph), each line break ends one, other tags are dropped, entities decoded and
        /// runs of spaces collapsed. The timeout bounds the regular expressions.</summary>
        public FlowDocument Import(string html, TimeSpan? timeout)
        {
            TimeSpan limit = timeout ?? Regex.InfiniteMatchTimeout;
            string text = Regex.Replace(html ?? string.Empty, Skipped.ToString(), string.Empty, Skipped.Options, limit);
            text = Regex.Replace(text, LineBreaks.ToString(), "\u2028", LineBreaks.Options, limit);
            text = Regex.Replace(text, Blocks.ToString(), "\n", Blocks.Options, limit);
            text = Regex.Replace(text, BlankLines.ToString(), "\n", RegexOptions.None, limit).Replace('\u2028', '\n');
            text = Regex.Replace(text, Tags.ToString(), string.Empty, RegexOptions.None, limit);
            var document = new FlowDocument();
            foreach (string line in text.Split('\n'))
            {
                string paragraph = Regex.Replace(WebUtility.HtmlDecode(line), Spaces.ToString(), " ", RegexOptions.None, limit).Trim();
                document.Paragraphs.Add(paragraph);
            }
            // The first and last block tags leave an empty line at either end.
            while (document.Paragraphs.Count > 0 && document.Paragraphs[0].Length == 0) document.Paragraphs.RemoveAt(0);
            while (document.Paragraphs.Count > 0 && document.Paragraphs[^1].Length == 0) document.Paragraphs.RemoveAt(document.Paragraphs.Count - 1);
            return document;
        }
    }
}

namespace Telerik.Documents.Flow.FormatProviders.Txt
{
    using Telerik.Documents.Flow.Model;

    public class TxtFormatProvider
    {
        /// <summary>The paragraphs, one per line.</summary>
        public string Export(FlowDocument document, TimeSpan? timeout) => string.Join(Environment.NewLine, document.Paragraphs);
    }
}
