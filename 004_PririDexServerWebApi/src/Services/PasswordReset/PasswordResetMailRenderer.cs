/*
 * Builds a password-reset email from two template files in a configured folder: a one-line subject
 * and an HTML body whose placeholders are filled with a six-digit code, expiry minutes and a cid:
 * link to an inline logo. Render checks the code, reads each template through ReadTemplate, which
 * enforces existence and a size limit, and returns subject, HTML and content id together.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// LogoCid is the content id the caller attaches the logo under, so the cid: link in Html resolves.
/// </summary>
public sealed record RenderedMail(string Subject, string Html, string LogoCid);

public sealed class PasswordResetMailRenderer
{
    public const string LogoContentId = "logo";
    private const string HtmlFileName = "Anmeldecode.html";
    private const string SubjectFileName = "Subject.txt";
    /// <summary>
    /// 2,097,152 bytes, compared with the file size on disk before reading.
    /// </summary>
    private const long MaxTemplateBytes = 2 * 1024 * 1024;
    private readonly string _templateFolder;

    public PasswordResetMailRenderer(Microsoft.Extensions.Configuration.IConfiguration configuration)
        : this(TemplateFolder(configuration))
    {
    }

    internal PasswordResetMailRenderer(string templateFolder) => _templateFolder = templateFolder;

    public static string TemplateFolder(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // A missing key falls back to ".\\", resolving against the working directory.
        string root = configuration["SeltavanConfiguration:AppPath"] ?? ".\\";
        return Path.Combine(root, "Exec", "Templates", "Email");
    }

    public RenderedMail Render(string code, int expiryMinutes)
    {
        // The null test comes first, so Length is never read on null; "12345a" and "1234567" are
        // rejected.
        if (code is null || code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("The code must be exactly six ASCII digits.", nameof(code));
        }

        // Trimming strips a trailing line break, so only an inner break fails the single-line
        // check.
        string subject = ReadTemplate(SubjectFileName).TrimEnd('\r', '\n').Trim();
        if (subject.Length == 0) { throw new InvalidOperationException("Template Subject.txt is empty."); }
        if (subject.Contains('\r') || subject.Contains('\n'))
        {
            throw new InvalidOperationException("Template Subject.txt must be a single line.");
        }

        string html = ReadTemplate(HtmlFileName);
        // Only {{CODE}} is required; the other placeholders are replaced when present and
        // otherwise ignored.
        if (!html.Contains("{{CODE}}", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Template Anmeldecode.html does not contain the {{CODE}} placeholder.");
        }

        html = html.Replace("{{CODE}}", code, StringComparison.Ordinal)
                   .Replace("{{EXPIRY_MINUTES}}", expiryMinutes.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                   .Replace("{{LOGO_URL}}", "cid:" + LogoContentId, StringComparison.Ordinal);
        return new RenderedMail(subject, html, LogoContentId);
    }

    private string ReadTemplate(string fileName)
    {
        FileInfo info = new(Path.Combine(_templateFolder, fileName));
        if (!info.Exists) { throw new InvalidOperationException($"Template {fileName} was not found."); }
        // Length counts encoded bytes, not characters.
        if (info.Length > MaxTemplateBytes)
        {
            throw new InvalidOperationException($"Template {fileName} is larger than {MaxTemplateBytes} bytes.");
        }

        return File.ReadAllText(info.FullName, Encoding.UTF8);
    }
}
