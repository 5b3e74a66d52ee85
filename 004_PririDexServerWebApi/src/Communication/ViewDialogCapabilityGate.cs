/*
 * Turns the bridge's reply to a capabilities query into a ViewDialogCapabilities result. An empty
 * reply or a no-client marker means the bridge is unavailable. Any other reply is parsed as XML
 * with DTDs prohibited, no resolver and a 4096-character cap. It is accepted only as a single
 * VIEWDIALOGCAPABILITIES element with no namespace and no content, carrying exactly four
 * attributes with fixed values. Any mismatch or parse failure is reported as protocol-unsupported,
 * and saving is allowed only when the caller reports the schema ready.
 */
using System.Xml;
using PririDex.Common.DisplaySettings;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Classifies the exact empty capabilities bridge response without accepting other payload shapes.
/// </summary>
internal static class ViewDialogCapabilityGate
{
    internal static ViewDialogCapabilities Evaluate(string? bridgeResponse, bool schemaReady)
    {
        // Whitespace-only replies count as empty. "NOCLIENT" matches in any case after trimming,
        // while "</NOCLIENT>" must match case exactly.
        if (string.IsNullOrWhiteSpace(bridgeResponse) ||
            string.Equals(bridgeResponse.Trim(), "NOCLIENT", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(bridgeResponse.Trim(), "</NOCLIENT>", StringComparison.Ordinal))
        {
            return Unavailable("bridge-unavailable", schemaReady);
        }

        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = true,
                IgnoreComments = true,
                MaxCharactersInDocument = 4096
            };
            using var stringReader = new System.IO.StringReader(bridgeResponse);
            using var xmlReader = XmlReader.Create(stringReader, settings);
            var document = new XmlDocument { XmlResolver = null };
            document.Load(xmlReader);
            var root = document.DocumentElement;
            if (root == null || root.Name != "VIEWDIALOGCAPABILITIES" || root.NamespaceURI.Length != 0 ||
                root.HasChildNodes || root.Attributes.Count != 4)
            {
                return Unavailable("protocol-unsupported", schemaReady);
            }

            // These are exact string comparisons, so values such as "01" or "True" are rejected.
            if (root.GetAttribute("DialogSaveVersion") != "1" ||
                root.GetAttribute("BridgeProtocolVersion") != "1" ||
                root.GetAttribute("AtomicDisplayName") != "true" ||
                root.GetAttribute("ExplicitEmptyTreeLinks") != "true")
            {
                return Unavailable("protocol-unsupported", schemaReady);
            }

            return new ViewDialogCapabilities
            {
                DialogSaveVersion = 1,
                BridgeProtocolVersion = 1,
                AtomicDisplayName = true,
                ExplicitEmptyTreeLinks = true,
                SchemaReady = schemaReady,
                CanSave = schemaReady,
                UnavailableReason = schemaReady ? null : "schema-unavailable"
            };
        }
        catch (XmlException)
        {
            return Unavailable("protocol-unsupported", schemaReady);
        }
        catch (ArgumentException)
        {
            return Unavailable("protocol-unsupported", schemaReady);
        }
    }

    /// <summary>
    /// Protocol fields keep their defaults here, and CanSave is false whatever schemaReady is.
    /// </summary>
    private static ViewDialogCapabilities Unavailable(string reason, bool schemaReady) => new()
    {
        SchemaReady = schemaReady,
        CanSave = false,
        UnavailableReason = reason
    };
}
