using Markdig;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Extensions.GenericAttributes;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Converts CommonMark-compatible Markdown to normalized HTML for tooltips.
/// Raw HTML is not emitted as markup.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// Scheme comparison ignores case, so "HTTPS:" also passes.
    /// </summary>
    private static readonly string[] AllowedLinkSchemes = ["http", "https", "mailto"];
    private static readonly MarkdownPipeline Pipeline = CreatePipeline();

    private static MarkdownPipeline CreatePipeline()
    {
        var builder = new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml();
        // Removes the {.class #id} attribute syntax so Markdown text cannot set element
        // attributes.
        builder.Extensions.TryRemove<GenericAttributesExtension>();
        return builder.Build();
    }

    public static string ToHtml(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return string.Empty;

        var document = Markdown.Parse(markdown, Pipeline);

        // Unwrap images and links whose destination is not an absolute
        // http, https or mailto address.
        foreach (var link in document.Descendants<LinkInline>().ToList())
        {
            if (link.IsImage || !IsAllowedLink(link.Url))
                link.ReplaceBy(new ContainerInline(), true);
        }

        foreach (var autolink in document.Descendants<AutolinkInline>().ToList())
        {
            // Email autolinks are kept without a scheme check; other autolinks with a disallowed
            // scheme become plain text.
            if (!autolink.IsEmail && !IsAllowedLink(autolink.Url))
                autolink.ReplaceBy(new LiteralInline(autolink.Url), true);
        }

        // Clear the attributes added by the parser extensions so only the
        // tooltip stylesheet controls appearance.
        foreach (var element in document.Descendants().ToList())
        {
            element.TryGetAttributes()?.Properties?.Clear();
        }

        return Markdown.ToHtml(document, Pipeline);
    }

    private static bool IsAllowedLink(string? url)
    {
        return !string.IsNullOrWhiteSpace(url) &&
            Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) &&
            AllowedLinkSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase);
    }
}
