/*
 * Serializes a whole XmlDocument to a string through an XmlWriter over a StringBuilder, either
 * compact with a declaration or indented without one.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace PririDex.Common.DisplaySettings
{
    public class HelpFunctions
    {

        /// <summary>
        /// formatted selects two-space indentation, CRLF line breaks and no declaration, with
        /// NewLineHandling.Replace also turning line breaks inside text into CRLF; otherwise output
        /// is unindented and keeps the declaration. Because the target is a StringWriter, any
        /// declaration written names the writer's UTF-16 encoding, not the UTF-8 set here.
        /// </summary>
        public static String ConvertXmlDocToString(XmlDocument doc, bool formatted = false)
        {
            var builder = new StringBuilder();
            using (var sw = new StringWriter(builder))
            {
                XmlWriterSettings settings = null;
                if (formatted)
                {
                    settings = new XmlWriterSettings
                    {
                        Indent = true,
                        IndentChars = "  ",
                        NewLineChars = "\r\n",
                        OmitXmlDeclaration = true,
                        Encoding = System.Text.Encoding.UTF8,
                        NewLineHandling = NewLineHandling.Replace
                    };
                }
                else
                {
                    settings = new XmlWriterSettings
                    {
                        Indent = false,
                        Encoding = System.Text.Encoding.UTF8,
                        OmitXmlDeclaration = false,
                        CloseOutput = false
                    };
                }

                // Writer
                using (var writer = XmlWriter.Create(sw, settings))
                {
                    // Write to a StringBuilder
                    doc.WriteTo(writer);
                    // Flushed before the builder is read, so all buffered output is in the
                    // returned string.
                    writer.Flush();
                }
            }

            return builder.ToString();
        }
    }
}
