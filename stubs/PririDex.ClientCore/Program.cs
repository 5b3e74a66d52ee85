// Stand-in for the product's ClientCore helper program (a Windows host program that is not in this
// repository and is not rebuilt). It takes the server's command line (/XML "<file>", /User=…, /DB …,
// /SignalR …), reads the request document and writes "<file>_Result.xml" beside it. It holds no licence:
// every sign-in is refused with message 249 (no licence), whatever the arguments, settings or environment.
using System.Xml.Linq;

if (args.Any(a => a.Equals("/NOUSER", StringComparison.OrdinalIgnoreCase) || a.Equals("/DDCLEANUP", StringComparison.OrdinalIgnoreCase)))
{
    return; // standby start or drag-drop clean-up: nothing to do here
}
int xmlAt = Array.FindIndex(args, a => a.Equals("/XML", StringComparison.OrdinalIgnoreCase));
string? requestFile = xmlAt >= 0 && xmlAt + 1 < args.Length ? Path.GetFullPath(args[xmlAt + 1]) : null;
if (requestFile == null || !File.Exists(requestFile))
{
    return;
}
string folder = Path.GetDirectoryName(requestFile)!;
XElement? request = null;
try { request = XDocument.Parse(File.ReadAllText(requestFile)).Root; } catch (System.Xml.XmlException) { }

XElement? reply = request?.Name.LocalName switch
{
    "Authenticate" => new XElement("Authenticate",
        new XElement("UserName", (string?)request.Element("UserName") ?? string.Empty),
        new XElement("Error", new XAttribute("MessageId", 249), "Keine Lizenz vorhanden.")),
    "PING" => new XElement("ACK"),
    "SendMail" => SendMail(request, Path.Combine(folder, "Mail")),
    "View" => new XElement("ViewResult", new XElement("ErrorMessage", "Ansichten sind ohne den ClientCore-Helfer nicht verfügbar.")),
    _ => null, // ENDAPP, LOGSTARTUP, ROOTMENUITEMS (no SQL) and every other command: an empty result
};
string resultFile = Path.Combine(folder, Path.GetFileNameWithoutExtension(requestFile) + "_Result.xml");
File.WriteAllText(resultFile + ".tmp", reply?.ToString(SaveOptions.DisableFormatting) ?? string.Empty);
File.Move(resultFile + ".tmp", resultFile, true);

// Writes the mail as a file into the mail folder; Status is OK only when the file was written.
static XElement SendMail(XElement request, string mailFolder)
{
    try
    {
        Directory.CreateDirectory(mailFolder);
        string file = Path.Combine(mailFolder, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N") + ".eml");
        File.WriteAllText(file, "To: " + (string?)request.Element("To") + "\r\nSubject: " + (string?)request.Element("Subject") +
            "\r\nMIME-Version: 1.0\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" + (string?)request.Element("Html"));
        return new XElement("SendMailResult", new XElement("Status", "OK"), new XElement("Message", file));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        return new XElement("SendMailResult", new XElement("Status", "NOT OK"), new XElement("Message", ex.Message));
    }
}
