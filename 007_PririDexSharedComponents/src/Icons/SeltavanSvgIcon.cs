/*
 * Supplies a Telerik SVG icon whose markup comes from a shared XML document of named icons or,
 * when the name is not found there, from an HTTP endpoint. SetSvgIconsXml stores that document in
 * a static field shared by every instance, so it must be set before FindSvgContent can find
 * anything. InitSvg looks the name up first and falls back to the server. It then passes the text
 * through UpdateSvgContent and sets Content, Name and a 32 by 32 ViewBox on the base icon.
 * Failures inside InitSvg, including malformed XML, are logged at debug level and leave Content,
 * Name and ViewBox as they were.
 */
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using System.Xml;
using Telerik.SvgIcons;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Icons
{
    public class SeltavanSvgIcon : SvgIconBase
    {
        /// <summary>
        /// Assigned to the base icon's Name once content has been set.
        /// </summary>
        private readonly string _svgClassName;
        /// <summary>
        /// Holds the text fetched from the server; UpdateSvgContent parses this field rather than
        /// its own argument.
        /// </summary>
        private string _svgContent;
        /// <summary>
        /// Static, so one document serves every instance; passing null makes every later lookup
        /// return null.
        /// </summary>
        private static XmlDocument? _doc;

        public SeltavanSvgIcon(string svgClassName)
        {
            _svgClassName = svgClassName;
        }

        public static void SetSvgIconsXml(XmlDocument? doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Scans only the direct children of the root element, looking for the first one whose name
        /// attribute equals name (ordinal, case-sensitive) and that has at least one child node. A
        /// match with no children is skipped and the scan goes on. Returns the first child node's
        /// inner markup, or its full markup including its own tag when getContent is false. Returns
        /// null when no document is set or nothing matches.
        /// </summary>
        public static string? FindSvgContent(string name, bool getContent = true)
        {
            string content = null;
            if (_doc != null && _doc.DocumentElement != null)
            {
                var list = _doc.DocumentElement.ChildNodes;
                for (int i = 0; i < list.Count; i++)
                {
                    var node = list[i];
                    if (node?.Attributes != null)
                    {
                        if (node.Attributes["name"]?.Value != name)
                        {
                            continue;
                        }

                        if (node.ChildNodes.Count > 0)
                        {
                            var su = node.ChildNodes[0];
                            if (su != null)
                            {
                                if (getContent)
                                {
                                    content = su.InnerXml;
                                    break;
                                }

                                content = su.OuterXml;
                                break;
                            }
                        }
                    }
                }
            }

            return content; 
        }

        /// <summary>
        /// Uses the stored document when it yields non-empty text and asks the server otherwise;
        /// any exception ends the call after being logged.
        /// </summary>
        public async Task InitSvg(IAccountManagement stateProvider, string name)
        {
            try
            {
                string content = FindSvgContent(name);
                if (string.IsNullOrEmpty(content))
                {
                    var http = stateProvider.GetIconHttpClient();
                    // The base address is joined without a separator, so it must end with '/'; the
                    // name is escaped, so "a b" is sent as "a%20b".
                    var url = $"{http.BaseAddress}Datamodel/GetSvgIcon?name={Uri.EscapeDataString(name)}";
                    var result = await http.GetAsync(url);
                    if (result.IsSuccessStatusCode)
                    {
                        // Image is an SVG, embed it directly
                        _svgContent = await result.Content.ReadAsStringAsync();
                        // _svgContent already holds the fetched text here, so this is the text
                        // UpdateSvgContent parses.
                        _svgContent = UpdateSvgContent(_svgContent);
                        Content = _svgContent;
                        Name = _svgClassName;
                        ViewBox = "0 0 32 32";
                    }
                    else
                    {
                        // A failed status leaves the icon's properties unset whatever the response
                        // body contains.
                        var response = await result.Content.ReadAsStringAsync();
                        if (string.IsNullOrEmpty(response))
                        {
                            return;
                        }
                    }
                }
                else
                {
                    // On this path _svgContent is blank unless an earlier InitSvg call on this
                    // instance filled it, in which case UpdateSvgContent parses that earlier text
                    // instead of content.
                    _svgContent = UpdateSvgContent(content);
                    Content = _svgContent;
                    Name = _svgClassName;
                    ViewBox = "0 0 32 32";
                }
            }
            catch (Exception exception)
            {
                Log4NetLogger.Debug(typeof(SeltavanSvgIcon), "InitSvg failed", exception);
            }
        }

       /// <summary>
       /// Parses the _svgContent field, not xml, and sets width and height to 32px on every element
       /// whose local name is svg, whatever its namespace. The result is the inner markup of the
       /// last such element in document order, without that element's own tag. xml is returned
       /// unchanged when the field is blank or holds no svg element. LoadXml throws on malformed
       /// text, and InitSvg catches that exception.
       /// </summary>
       private string UpdateSvgContent(string xml)
        {
            var res = xml;

            if (!string.IsNullOrWhiteSpace(_svgContent))
            {
                var svgDoc = new XmlDocument();
                svgDoc.LoadXml(_svgContent);

                var svgList = svgDoc.SelectNodes("//*[local-name()='svg']");
                if (svgList != null && svgList.Count > 0)
                {
                    foreach (XmlNode node in svgList)
                    {
                        if (node.Attributes != null)
                        {
                            XmlAttribute attr = node.Attributes["width"];
                            if (attr == null)
                            {
                                var widthAttr = svgDoc.CreateAttribute("width");
                                widthAttr.Value = "32px";
                                node.Attributes.Append(widthAttr);
                            }
                            else
                            {
                                attr.Value = "32px";
                            }
                        }

                        if (node.Attributes != null)
                        {
                            XmlAttribute attr = node.Attributes["height"];
                            if (attr == null)
                            {
                                var heightAttr = svgDoc.CreateAttribute("height");
                                heightAttr.Value = "32px";
                                node.Attributes.Append(heightAttr);
                            }
                            else
                            {
                                attr.Value = "32px";
                            }

                        }

                        res = node.InnerXml;
                    }
                 }
            }

            return res;
        }
    }
}
