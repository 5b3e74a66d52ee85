/*
 * Creates XML readers and DOM objects with DTD processing prohibited and no resolver, so input
 * that contains a DOCTYPE throws an XmlException instead of being processed. Create returns a
 * streaming reader that skips whitespace. LoadXmlDocument and ParseXDocument load through settings
 * from CreateDomSettings.
 */
using System.Xml;
using System.Xml.Linq;

namespace PririDex.Common.Helpers
{
    public static class SafeXmlReader
    {
        public static XmlReader Create(TextReader input)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, // blocks XXE
                XmlResolver = null,   // disables external file/URL includes
                IgnoreWhitespace = true
            };

            return XmlReader.Create(input, settings);
        }

        private static XmlReaderSettings CreateDomSettings(bool ignoreWhitespace)
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, // XmlDocument loads DTD info by default and can still touch network/file-backed DOCTYPE handling.
                XmlResolver = null,
                IgnoreWhitespace = ignoreWhitespace
            };
        }

        public static XmlDocument LoadXmlDocument(string xml)
        {
            var document = new XmlDocument
            {
                XmlResolver = null
            };

            using var stringReader = new StringReader(xml);
            // For XmlDocument, whitespace is kept, unlike Create and ParseXDocument, so the text
            // layout survives the load.
            using var xmlReader = XmlReader.Create(stringReader, CreateDomSettings(false));
            document.Load(xmlReader);

            return document;
        }

        public static XmlDocument LoadXmlDocument(Stream xml)
        {
            var document = new XmlDocument
            {
                XmlResolver = null
            };

            // The reader does not close the caller's stream when it is disposed, because
            // CloseInput stays false.
            using var xmlReader = XmlReader.Create(xml, CreateDomSettings(false));
            document.Load(xmlReader);

            return document;
        }

        public static XDocument ParseXDocument(string xml)
        {
            using var stringReader = new StringReader(xml);
            using var xmlReader = XmlReader.Create(stringReader, CreateDomSettings(true));

            return XDocument.Load(xmlReader);
        }
    }
}
