using System.Xml;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Detects <c>&lt;Authenticate&gt;&lt;Error MessageId=... &gt;</c> in an XML response and
/// classifies it. <see cref="IsLicenseMessageId"/> flags the two messages that mean the
/// license was refused (88 and 249).
/// </summary>
public static class AuthenticateError
{
    public static bool TryParse(XmlDocument doc, out string message, out int messageId)
    {
        message = string.Empty;
        messageId = 0;
        var node = doc.SelectSingleNode("Authenticate/Error");
        if (node == null || string.IsNullOrWhiteSpace(node.InnerText))
            return false;
        message = node.InnerText;
        if (int.TryParse((node as XmlElement)?.GetAttribute("MessageId"), out var id))
            messageId = id;
        return true;
    }

    public static bool IsLicenseMessageId(int messageId) => messageId == 249 || messageId == 88;

    public static void ThrowIfPresent(XmlDocument doc)
    {
        if (!TryParse(doc, out var msg, out var id)) return;
        if (IsLicenseMessageId(id)) throw new LicenseRefusedException(msg, id);
        throw new Exception(msg);
    }
}
