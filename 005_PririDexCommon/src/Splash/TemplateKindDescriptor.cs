namespace PririDex.Common.Splash;

/// <summary>One kind of server-provided HTML template, named in lower case ("splash", "wait").</summary>
public sealed class TemplateKindDescriptor
{
    public TemplateKindDescriptor(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public string Name { get; }
}

/// <summary>The template kinds the server serves and the clients cache.</summary>
public static class TemplateKinds
{
    public static TemplateKindDescriptor Splash { get; } = new("splash");
    public static TemplateKindDescriptor Wait { get; } = new("wait");
}

/// <summary>
/// Checks that a template is usable as an HTML page: some text that contains an html or body
/// element. The reason for a rejection names the template kind.
/// </summary>
public static class TemplateValidator
{
    public static bool IsValid(TemplateKindDescriptor kind, string? html, out string? error)
    {
        ArgumentNullException.ThrowIfNull(kind);

        if (string.IsNullOrWhiteSpace(html))
        {
            error = $"The {kind.Name} template is empty.";
            return false;
        }

        if (html.Contains('\0'))
        {
            error = $"The {kind.Name} template contains a NUL character.";
            return false;
        }

        if (html.IndexOf("<html", StringComparison.OrdinalIgnoreCase) < 0
            && html.IndexOf("<body", StringComparison.OrdinalIgnoreCase) < 0)
        {
            error = $"The {kind.Name} template has no html or body element.";
            return false;
        }

        error = null;
        return true;
    }
}
