/*
 * Static helpers: a SHA-256 hex digest, quoting a string as an XPath literal, escaping text
 * through both XML and HTML, and building an object whose named fields all hold empty strings.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Web;

namespace PririDex.Common.Objects {

    public class HelpFunctions
    {
        private static Byte[] GetHash(string inputString)
        {
            using (HashAlgorithm algorithm = SHA256.Create())
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters, two per byte
        /// through the X2 format.
        /// </summary>
        public static string GetHashString(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(inputString))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// Uses a quote kind the value does not contain. When it has both kinds, it splits on
        /// double quotes and joins the pieces with concat, putting a single-quoted double quote
        /// between them. For example, a"b'c becomes concat("a", '"', "b'c").
        /// </summary>
        public static string XPathLiteral(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            if (!value.Contains("\""))
                return "\"" + value + "\"";

            if (!value.Contains("'"))
                return "'" + value + "'";

            StringBuilder xpath = new StringBuilder("concat(");
            string[] parts = value.Split('"');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    xpath.Append(", '\"', ");

                xpath.Append('"')
                     .Append(parts[i])
                     .Append('"');
            }

            xpath.Append(")");

            return xpath.ToString();
        }

        /// <summary>
        /// Setting InnerText makes the XML writer escape markup characters, and HtmlEncode then
        /// escapes that result again, so &amp; comes out as &amp;amp;amp;.
        /// </summary>
        public static string XmlEscape(string unescaped)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("root");
            node.InnerText = unescaped;
            return HttpUtility.HtmlEncode(node.InnerXml);
        }

        /// <summary>
        /// Undoes XmlEscape: it parses the text as XML content and then HTML-decodes the inner
        /// text. Text that is not well-formed XML makes the InnerXml assignment throw.
        /// </summary>
        public static string XmlUnescape(string escaped)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("root");
            node.InnerXml = escaped;
            return HttpUtility.HtmlDecode(node.InnerText);
        }

        /// <summary>
        /// Skips null or empty field names. Each value it creates gets the given class name and an
        /// empty string, while ClassId stays 0.
        /// </summary>
        public static SeltavanObject CreateEmptyObject(string className, string[] fields)
        {
            SeltavanObject so = new SeltavanObject();
            List<SeltavanObjectValue> values = new List<SeltavanObjectValue>();
            for (int i = 0; i < fields.Length; i++)
            {
                if (!string.IsNullOrEmpty(fields[i]))
                {
                    SeltavanObjectValue value = new SeltavanObjectValue();
                    value.ClassName = className;
                    value.FieldName = fields[i];
                    value.Value = "";
                    values.Add(value);
                }
            }
            so.Values = values;
            return so;
        }
    }
}
