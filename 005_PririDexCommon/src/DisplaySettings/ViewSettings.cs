/*
 * Keeps display settings for one named view as attributes in an XML document whose root is a View
 * element tagged with Viewname and Version. Static helpers merge, extract and remove such View
 * elements within a Views collection string. An instance loads its document from given XML text or
 * from the file named by GetViewXmlFileName, and starts a fresh View root when parsing fails or
 * when the stored name or Version does not match. It then finds or creates the GridViewSettings,
 * ViewSettings and ViewStatistic children that the properties read and write, and reading an
 * attribute-backed property adds that attribute with an empty value when it is missing. A static
 * Hashtable caches XML text in MemoryStreams keyed by file path, with the disk file as fallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Collections.Concurrent;

namespace PririDex.Common.DisplaySettings
{
    public class ViewSettings
    {
        #region Cache
        /// <summary>
        /// Maps a file path to the MemoryStream holding its XML text; WriteToStream creates and
        /// replaces entries and StreamDelete drops them.
        /// </summary>
        private static Hashtable _XMLFiles = new Hashtable();
        /// <summary>
        /// Disposes and drops the cached stream first, then deletes the disk file, so StreamExists
        /// turns false only once both are gone; a failed delete is swallowed.
        /// </summary>
        public static void StreamDelete(string file)
        {
            if (_XMLFiles.ContainsKey(file))
            {
                ((MemoryStream)_XMLFiles[file]).Dispose();
                _XMLFiles.Remove(file);
            }
            try
            {
                File.Delete(file);
            }
            catch {}
        }
        /// <summary>
        /// Returns the cached text when the path is cached, otherwise the disk file's text,
        /// otherwise an empty string. The cached stream is copied before reading because disposing
        /// the StreamReader also disposes the stream it reads; reading the copy keeps the cached
        /// stream open for later calls.
        /// </summary>
        public static string StreamRead(string file)
        {
            string strReturn = string.Empty;
            MemoryStream msIn;
            StreamReader tr;
            MemoryStream stream;
            if (_XMLFiles.ContainsKey(file))
            {
                try
                {
                    msIn = (MemoryStream)_XMLFiles[file];
                    // Rewinding is needed because CopyTo copies only from the current position,
                    // and an earlier read leaves the cached stream at its end.
                    msIn.Position = 0;
                    stream = new MemoryStream(0);
                    msIn.CopyTo(stream);
                    stream.Position = 0;

                    tr = new StreamReader(stream);
                    strReturn = tr.ReadToEnd();
                    tr.Close();
                    tr.Dispose();
                    stream.Dispose();
                }
                catch(Exception)
                {
                    // If the cached stream cannot be read, for example after it was disposed, the
                    // disk file is tried instead; a read error there leaves the result empty.
                    if (File.Exists(file))
                    {
                        try
                        {
                            tr = new StreamReader(file);
                            strReturn = tr.ReadToEnd();
                            tr.Close();
                            tr.Dispose();
                        }
                        catch { }
                    }
                }
            }
            else
            {
                // Uncached path: a missing file or a read error gives an empty string.
                if (File.Exists(file))
                {
                    try
                    {
                        tr = new StreamReader(file);
                        strReturn = tr.ReadToEnd();
                        tr.Close();
                        tr.Dispose();
                    }
                    catch { }
                }

            }
            return strReturn;
        }
        /// <summary>
        /// True for a path written only to the cache, even when no file exists on disk.
        /// </summary>
        public static bool StreamExists(string file)
        {
            return _XMLFiles.ContainsKey(file) || File.Exists(file);
        }
        /// <summary>
        /// Stores the XML in a fresh MemoryStream under the path without writing to disk; only if
        /// building the cache entry throws does the catch write the file directly, and an error
        /// there propagates to the caller.
        /// </summary>
        public static void WriteToStream(string file, string xml)
        {
            MemoryStream ms=null;
            try
            {
                if (_XMLFiles.ContainsKey(file))
                {
                    ms = (MemoryStream)_XMLFiles[file];
                    // The old stream is replaced rather than overwritten, so shorter new text
                    // leaves no tail of the old content behind.
                    try { ms.Dispose(); }
                    catch { }
                    ms = new MemoryStream(0);
                    _XMLFiles[file] = ms;
                }
                else
                {
                    ms = new MemoryStream(0);
                    _XMLFiles.Add(file, ms);
                }
                // The writer is flushed but not closed, because closing it would also close ms,
                // the stream kept in the cache; the seek leaves the entry ready for reading.
                StreamWriter sw = new StreamWriter(ms);
                sw.Write(xml);
                sw.Flush();
                ms.Seek(0, SeekOrigin.Begin);
            }
            catch
            {
                StreamWriter sw = new StreamWriter(file);
                sw.Write(xml);
                sw.Close();
                sw.Dispose();
            }

        }
        /// <summary>
        /// Returns a copy of the cached stream positioned at 0, or null when the path is not cached
        /// or copying fails; the disk file is never consulted. The caller owns the copy and can
        /// dispose it without affecting the cache.
        /// </summary>
        public static MemoryStream StreamLoad(string file)
        {
            MemoryStream ms=null;
            MemoryStream msIn;
            MemoryStream stream;
            if (_XMLFiles.ContainsKey(file))
            {
                try
                {
                    msIn = (MemoryStream)_XMLFiles[file];
                    msIn.Position = 0;
                    stream = new MemoryStream(0);
                    msIn.CopyTo(stream);
                    stream.Position = 0;
                    ms = stream;
                }
                catch { }
            }
            return ms;
        }
        #endregion
        #region XML Document
        /// <summary>
        /// Written as the Version attribute of every new View root; LoadViewSettings discards a
        /// stored View whose Version differs, so changing this value drops saved settings on the
        /// next load.
        /// </summary>
        private static string mVersion = "1"; // This Variable will change the XML Output
        /// <summary>
        /// Parses xml in a scratch document and returns a deep copy of its root owned by doc, ready
        /// for AppendChild on a node of doc, since appending a node from another document throws.
        /// Empty or malformed xml throws XmlException to the caller.
        /// </summary>
        private static XmlNode StringToNode(string xml, XmlDocument doc)
        {
            XmlNode nodRet = null;
            XmlDocument dom = new XmlDocument();
            dom.LoadXml(xml);
            nodRet = dom.DocumentElement;
            if (nodRet != null)
            {
                if(nodRet.ParentNode!=null)
                    nodRet.ParentNode.RemoveChild(nodRet);
                nodRet = doc.ImportNode(nodRet, true);
            }
            return nodRet;
        }
        /// <summary>
        /// Serializes a single node by importing a deep copy as the root of a new document, so the
        /// node's own document is not changed.
        /// </summary>
        private static string NodeToString(XmlNode n)
        {
            XmlDocument newDoc=new XmlDocument();
            newDoc.AppendChild(newDoc.ImportNode(n,true));
            return HelpFunctions.ConvertXmlDocToString(newDoc, true);
        }
        /// <summary>
        /// Returns the serialized first View whose Viewname equals sViewName, or an empty string
        /// when the input is blank or no View matches. Input may be a Views collection, a single
        /// View, or any other root whose children are searched directly; malformed input throws
        /// XmlException.
        /// </summary>
        public static string ExtractFromXML(string sInputXML, string sViewName)
        {
            string sRet = "";
            string sFileName2 = sInputXML;
            if (!string.IsNullOrWhiteSpace(sFileName2))
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(sFileName2);
                ArrayList alViewNames;
                XmlNode nod = doc2.DocumentElement;
                int n2;
                XmlAttributeCollection cols;
                XmlAttribute attrib;
                alViewNames = new ArrayList();
                // Normalizes the container: a lone Views root is used as it is, and a bare View
                // root is wrapped in Views and reparsed, so the loop always scans the children of
                // a container. E.g. <View Viewname="A"/> becomes <Views><View
                // Viewname="A"/></Views>.
                if (doc2.ChildNodes.Count == 1 && doc2.ChildNodes[0].Name == "Views")
                {
                    nod = doc2.ChildNodes[0];
                }
                else if (nod.Name == "View")
                {
                    doc2 = new XmlDocument();
                    doc2.LoadXml("<Views>" + sFileName2 + "</Views>");
                    nod = doc2.FirstChild;
                }
                // Wenn Viewname in XML -> Node entfernen.
                for (n2 = 0; n2 < nod.ChildNodes.Count; n2++)
                {
                    XmlNode node = nod.ChildNodes[n2];
                    if (node.Name == "View")
                    {
                        cols = node.Attributes;
                        attrib = cols["Viewname"];
                        // The name match is exact and case-sensitive, View elements without a
                        // Viewname are skipped, and only the first match is taken.
                        if (attrib != null && attrib.Value == sViewName)
                        {
                            nod.RemoveChild(node); // node aus dem XML entfernen                     
                            sRet = NodeToString(node);
                            break;
                        }
                    }
                }
            }
            return sRet;
        }
        /// <summary>
        /// Normalizes like ExtractFromXML, removes the first View named sViewName and returns the
        /// whole document, wrapped in Views when the input was a bare View. When nothing remains it
        /// returns an empty string instead of an empty Views element; e.g. a bare View named A with
        /// sViewName A gives an empty string, while one named B comes back wrapped in Views.
        /// </summary>
        private static string RemoveFromXML(string sInputXML, string sViewName)
        {
            string sRet = "";
            string sFileName2 = sInputXML;
            if (!string.IsNullOrWhiteSpace(sFileName2))
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(sFileName2);
                ArrayList alViewNames;
                XmlNode nod = doc2.DocumentElement;
                int n2;
                XmlAttributeCollection cols;
                XmlAttribute attrib;
                alViewNames = new ArrayList();
                if (doc2.ChildNodes.Count == 1 && doc2.ChildNodes[0].Name == "Views")
                {
                    nod = doc2.ChildNodes[0];
                }
                else if (nod.Name == "View")
                {
                    doc2 = new XmlDocument();
                    doc2.LoadXml("<Views>" + sFileName2 + "</Views>");
                    nod = doc2.FirstChild;
                }
                // Wenn Viewname in XML -> Node entfernen.
                for (n2 = 0; n2 < nod.ChildNodes.Count; n2++)
                {
                    XmlNode node = nod.ChildNodes[n2];
                    if (node.Name == "View")
                    {
                        cols = node.Attributes;
                        attrib = cols["Viewname"];
                        if (attrib != null && attrib.Value == sViewName)
                        {
                            nod.RemoveChild(node); // node aus dem XML entfernen                     
                            break;
                        }
                    }
                }
                // The count includes all child nodes, so a remaining comment also keeps the
                // document from being reported as empty.
                if (nod.ChildNodes.Count == 0)
                    sRet = "";
                else
                    sRet = HelpFunctions.ConvertXmlDocToString(doc2, true);
            }
            return sRet;
        }
        /// <summary>
        /// Reshapes the input into a Views collection: a bare View is wrapped, any other root is
        /// reserialized with its structure unchanged, and blank input is returned as given.
        /// </summary>
        public static string GetViewXML(string sInputXML)
        {
            string sRet = sInputXML;
            if (!string.IsNullOrWhiteSpace(sRet))
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml(sRet);
                ArrayList alViewNames;
                XmlNode nod = doc2.DocumentElement;
                alViewNames = new ArrayList();
                if (doc2.ChildNodes.Count == 1 && doc2.ChildNodes[0].Name == "Views")
                {
                    nod = doc2.ChildNodes[0];
                }
                else if (nod.Name == "View")
                {
                    doc2 = new XmlDocument();
                    doc2.LoadXml("<Views>" + sRet + "</Views>");
                    nod = doc2.DocumentElement;
                }
                sRet = HelpFunctions.ConvertXmlDocToString(doc2, true);
            }
            return sRet;
        }
        /// <summary>
        /// Merges sXmlToAdd, expected to be a View element, into the collection in sInputXML,
        /// replacing every View with the same Viewname, and returns a new Views document ordered by
        /// Viewname. Blank sInputXML returns sXmlToAdd unchanged; malformed XML in either argument
        /// throws XmlException.
        /// </summary>
        public static string AddToXml(string sInputXML, string sXmlToAdd, string sViewName)
        {
            {
                string sFileName = sInputXML;
                if (!string.IsNullOrWhiteSpace(sFileName))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(sFileName);
                    ArrayList alViewNames = new ArrayList();
                    XmlNode nod = doc.DocumentElement;
                    int n;
                    XmlAttributeCollection cols;
                    XmlAttribute attrib;
                    // Same container normalization as ExtractFromXML.
                    if (doc.ChildNodes.Count == 1 && doc.ChildNodes[0].Name == "Views")
                    {
                        nod = doc.ChildNodes[0];
                    }
                    else if (nod.Name == "View")
                    {
                        doc = new XmlDocument();
                        doc.LoadXml("<Views>" + sFileName + "</Views>");
                        nod = doc.DocumentElement;
                    }
                    // Wenn Viewname in XML -> Node entfernen.
                    for (n = 0; n < nod.ChildNodes.Count; n++)
                    {
                        // Unlike the single-match loops above, this pass removes every View named
                        // sViewName, and decrements n so that the sibling sliding into the freed
                        // index is not skipped. It records the names of all other named Views,
                        // duplicates included.
                        XmlNode node = nod.ChildNodes[n];
                        if (node.Name == "View")
                        {
                            cols = node.Attributes;
                            attrib = cols["Viewname"];
                            if (attrib != null && attrib.Value == sViewName)
                            {
                                nod.RemoveChild(node); // node aus dem XML entfernen                     
                                n--; // Index korrigieren
                            }
                            else if (attrib != null)
                            {
                                alViewNames.Add(attrib.Value);
                            }
                        }
                    }
                    // The sorted list fixes the output order; ArrayList.Sort compares the strings
                    // with the default culture-aware comparer. E.g. existing C and A plus new B
                    // give A, B, C.
                    alViewNames.Add(sViewName);
                    alViewNames.Sort();
                    // Den XML String dem neuen Node bekannt machen
                    nod.AppendChild(StringToNode(sXmlToAdd, nod.OwnerDocument));
                    // After the new View is appended, the document is serialized and reloaded, and
                    // the Views are then moved out of the reloaded root one name at a time.
                    sFileName = HelpFunctions.ConvertXmlDocToString(doc, true);
                    //wieder neu Laden und Nodes in die richtige Reihenfolge bringen
                    doc = new XmlDocument();
                    doc.LoadXml(sFileName);
                    nod = doc.DocumentElement;
                    // The result is built in a new document with a fresh Views root. Only Views
                    // found by a name in the list are moved, so non-View children, Views without a
                    // Viewname, and a View whose Viewname is not in the list are left out.
                    XmlDocument doc2 = new XmlDocument();
                    XmlNode node2 = doc2.CreateNode(XmlNodeType.Element, "Views", "");
                    doc2.AppendChild(node2);
                    int n2;
                    for (n = 0; n < alViewNames.Count; n++)
                    {
                        string sViewNameSearch = alViewNames[n].ToString();
                        XmlNode nodFound = null;
                        for (n2 = 0; n2 < nod.ChildNodes.Count; n2++)
                        {
                            XmlNode node = nod.ChildNodes[n2];
                            if (node.Name == "View")
                            {
                                cols = node.Attributes;
                                attrib = cols["Viewname"];
                                if (attrib != null && attrib.Value == sViewNameSearch)
                                {
                                    // Each search takes the first remaining View with the name and
                                    // removes it from the source, so a name listed twice moves two
                                    // different Views instead of the same one twice.
                                    nodFound = node;
                                    nod.RemoveChild(node); // node aus dem XML entfernen  
                                    break;
                                }
                            }
                        }
                        if (nodFound != null)
                        {
                            nodFound = doc2.ImportNode(nodFound, true);
                            node2.AppendChild(nodFound);
                        }
                    }
                    sXmlToAdd = HelpFunctions.ConvertXmlDocToString(doc2, true);
                }
            }
            return sXmlToAdd;
        }
		#endregion
        #region Properties

        /// <summary>
        /// Selects which stored View root is accepted on load and names any new root.
        /// </summary>
        private string _ViewName = string.Empty;
        private int _UserId = -1;
        /// <summary>
        /// True when no matching current-version View was loaded and a fresh document was started;
        /// SaveViewSettings clears it.
        /// </summary>
        private bool _isNew = false;

        /// <summary>
        /// Every attribute is created through this document in SetValueToNodeXml, so all nodes
        /// written to must belong to it.
        /// </summary>
        private XmlDocument _xmlDoc = new XmlDocument();

        private GridViewSettings _GridViewSettings;
        /// <summary>
        /// _ViewSettings carries the display attributes, _ViewStatistic carries ViewCount,
        /// LastViewDate and the entries, and _rootNode is the View element.
        /// </summary>
        private XmlNode _ViewSettings;
        private XmlNode _ViewStatistic;
        private XmlNode _rootNode;

        #endregion
        #region ViewSettings

        /// <summary>
        /// Loads from the file named by GetViewXmlFileName; a blank name starts a new document.
        /// </summary>
        public ViewSettings(string viewName, int UserId)
        {
            _UserId = UserId;
            _ViewName = viewName;
            LoadViewSettings();
        }

        /// <summary>
        /// Loads from the given XML text; empty or unparsable text starts a new document.
        /// </summary>
        public ViewSettings(string viewName, string viewSettingsXML)
        {
            _ViewName = viewName;
            _UserId = int.MinValue;
            LoadViewSettings(viewSettingsXML);
        }

        public bool IsNew()
        {
            return _isNew;
        }

        private void LoadViewSettings()
        {
            LoadViewSettings(string.Empty);
        }

        /// <summary>
        /// Non-empty XML text wins over the file. The loaded document is kept only when its root is
        /// a View with this Viewname and the current Version; otherwise a new View root is created
        /// and _isNew is set. Child nodes are then built by LoadGridViewSettings, and an empty
        /// HorizontalView defaults to FALSE.
        /// </summary>
        private void LoadViewSettings(string viewSettingsXml)
        {
            string filename = GetViewXmlFileName();
            if (!string.IsNullOrEmpty(viewSettingsXml))
            {
                try
                {
                    _xmlDoc = new XmlDocument();
                    _xmlDoc.LoadXml(viewSettingsXml);
                    _isNew = false;
                }
                catch
                {
                    _isNew = true;
                    _xmlDoc = new XmlDocument();
                }
            }
            else
            {
                // A blank name or a missing file starts empty; a file that fails to read or parse
                // is deleted so that the next load starts clean.
                if (string.IsNullOrWhiteSpace(filename) == false)
                {
                    if (File.Exists(filename))
                    {
                        try
                        {
                            _isNew = false;
                            _xmlDoc = new XmlDocument();
                            _xmlDoc.LoadXml(LoadXMLFromFile(filename));
                        }
                        catch
                        {
                            _isNew = true;
                            _xmlDoc = new XmlDocument();
                            try { File.Delete(filename); }
                            catch { } // Fehlerhaft. Löschen!
                        }
                    }
                    else
                    {
                        _isNew = true;
                        _xmlDoc = new XmlDocument();
                    }
                }
                else
                {
                    _isNew = true;
                    _xmlDoc = new XmlDocument();
                }
            }

            // xml mit den parametern holen
            XmlNode node = null;
            // An empty document, whichever fallback produced it, gets a new View root carrying
            // Viewname and Version.
            if (_xmlDoc.ChildNodes.Count == 0)
            {
                node = _xmlDoc.CreateNode(XmlNodeType.Element, "View", "");
                XmlAttribute attr = _xmlDoc.CreateAttribute("Viewname");
                attr.Value = _ViewName;
                node.Attributes.Append(attr);
                _xmlDoc.AppendChild(node); // Die "Ansicht" muss zwingend den obersten Knoten darstellen
                attr = _xmlDoc.CreateAttribute("Version");
                attr.Value = mVersion;
                node.Attributes.Append(attr);
                _rootNode = node;
            }
            else
            {
                // Niemals ein "View"-Node löschen => keine gespeicherten Views mehr vorhanden!
                for (int n = 0; n < _xmlDoc.ChildNodes.Count; n++)
                {
                    // Every branch breaks at the first top-level View, and a document has one root
                    // element, so only the root decides. E.g. root View Viewname=A Version=1 is
                    // kept when loading A; loading B leaves node null; Version=0 resets the
                    // document. A Views root has no top-level View, so it also ends with node
                    // null.
                    XmlNode nod = _xmlDoc.ChildNodes[n];
                    if (nod.Name == "View")
                    {
                        XmlAttributeCollection cols = nod.Attributes;
                        XmlAttribute attr = cols?["Viewname"];
                        if (attr != null && attr.Value == _ViewName)
                        {
                            node = nod;
                            _rootNode = node;
                        }
                        attr = cols?["Version"];
                        if (attr != null && attr.Value == mVersion)
                        {
                            // alles ok, Version stimmt überein!
                            break;
                        }
                        else
                        {
                            node = null;
                            _rootNode = null;
                            // This view is with an old structure, ignore it!
                            _isNew = true;
                            _xmlDoc = new XmlDocument();
                            break;
                        }
                    }
                }
                // Reached when no View matched or when the document was reset for a version
                // mismatch. A new document is started with a new View as its root.
                if (node == null)
                {
                    _isNew = true;
                    _xmlDoc = new XmlDocument();
                    node = _xmlDoc.CreateNode(XmlNodeType.Element, "View", "");
                    XmlAttribute attr = _xmlDoc.CreateAttribute("Viewname");
                    attr.Value = _ViewName;
                    node.Attributes.Append(attr);
                    _xmlDoc.AppendChild(node); // Die "Ansicht" muss zwingend den obersten Knoten darstellen
                    attr = _xmlDoc.CreateAttribute("Version");
                    attr.Value = mVersion;
                    node.Attributes.Append(attr);
                    _rootNode = node;
                }
            }
            // node is non-null on every path here, so LoadGridViewSettings always receives the
            // View element.
            LoadGridViewSettings(node);
            // Reading HorizontalView creates the attribute when it is missing; an empty value is
            // then replaced with FALSE.
            if (string.IsNullOrEmpty(HorizontalView))
            {
                HorizontalView = "FALSE";
            }
        }

        /// <summary>
        /// Finds the first GridViewSettings, ViewSettings and ViewStatistic children of the View
        /// element n, creating GridViewSettings and ViewSettings when absent, and points the
        /// instance fields at them; the GridViewSettings object is built around its element.
        /// </summary>
        private void LoadGridViewSettings(XmlNode n)
        {
            if (_xmlDoc == null) { return; }

            XmlNode node_gridvs = null;
            for (int i = 0; i < n.ChildNodes.Count; i++)
            {
                XmlNode nod = n.ChildNodes[i];
                if (nod.Name == "GridViewSettings")
                {
                    node_gridvs = nod;
                    break;
                }
            }

            if (node_gridvs == null)
            {
                node_gridvs = _xmlDoc.CreateNode(XmlNodeType.Element, "GridViewSettings", "");
                n.AppendChild(node_gridvs);
            }

            _GridViewSettings = new GridViewSettings(node_gridvs);

            XmlNode node = null;
            XmlNode nodViewStatistic = null;
            for (int i = 0; i < n.ChildNodes.Count; i++)
            {
                XmlNode nod = n.ChildNodes[i];
                if (nod.Name == "ViewSettings")
                {
                    node = nod;
                    break;
                }
            }
            for (int i = 0; i < n.ChildNodes.Count; i++)
            {
                XmlNode nod = n.ChildNodes[i];
                if (nod.Name == "ViewStatistic")
                {
                    nodViewStatistic = nod;
                    break;
                }
            }
            // A new ViewSettings first gets every attribute created empty in a fixed order, then
            // each property is assigned to itself, which writes its default. String properties
            // stay empty, while int properties read the blank value as their default and write it
            // back: SplitterPosition and LinkSplitterPosition become -1, ShowLinkListAsGrid
            // becomes 2, and the others become 0. TreeFilter and OpenLinkList have no
            // self-assignment and stay empty.
            if (node == null)
            {
                node = _xmlDoc.CreateNode(XmlNodeType.Element, "ViewSettings", "");
                n.AppendChild(node);
                _ViewSettings = node;
                SetValueToXml("TabPages", string.Empty);
                SetValueToXml("CustomSorting", string.Empty);
                SetValueToXml("Ablagereihenfolge", string.Empty);
                SetValueToXml("SplitterPosition", string.Empty);
                SetValueToXml("LinkSplitterPosition", string.Empty);
                SetValueToXml("ShowLinkListAsGrid", string.Empty);
                SetValueToXml("NewestRevision", string.Empty);
                SetValueToXml("ViewType", string.Empty);
                SetValueToXml("EffectiveDateOnly", string.Empty);
                SetValueToXml("TreeFilter", string.Empty);
                SetValueToXml("ShowClassIcon", string.Empty);
                SetValueToXml("ShowStatusIcon", string.Empty);
                SetValueToXml("HorizontalView", string.Empty);
                SetValueToXml("HopToObject", string.Empty);
                SetValueToXml("ShowParents", string.Empty);
                SetValueToXml("HopObject", string.Empty);
                SetValueToXml("OpenLinkList", string.Empty);
                SetValueToXml("Docking", string.Empty);
                SetValueToXml("GridFilter", string.Empty);
                SetValueToXml("LinkOrder", string.Empty);
                SetValueToXml("TreeviewWithColumns", string.Empty);

                TabPages = TabPages;
                Ablagereihenfolge = Ablagereihenfolge;
                CustomSorting = CustomSorting;
                SplitterPosition = SplitterPosition;
                LinkSplitterPosition = LinkSplitterPosition;
                ShowLinkListAsGrid = ShowLinkListAsGrid;
                NewestRevision = NewestRevision;
                ViewType = ViewType;
                EffectiveDateOnly = EffectiveDateOnly;
                ShowClassIcon = ShowClassIcon;
                ShowStatusIcon = ShowStatusIcon;
                HorizontalView = HorizontalView;
                HopToObject = HopToObject;
                HopObject = HopObject;
                ShowParents = ShowParents;
                Docking = Docking;
                GridFilter = GridFilter;
                LinkOrder = LinkOrder;
                TreeviewWithColumns = TreeviewWithColumns;
            }
            else
            {
                // For an existing ViewSettings the getter results are discarded; the calls only
                // add attributes missing from older documents, each with an empty value.
                _ViewSettings = node;
                GetValueFromNodeXml("TabPages");
                GetValueFromNodeXml("Ablagereihenfolge");
                GetValueFromNodeXml("SplitterPosition");
                GetValueFromNodeXml("LinkSplitterPosition");
                GetValueFromNodeXml("ShowLinkListAsGrid");
                GetValueFromNodeXml("NewestRevision");
                GetValueFromNodeXml("ViewType");
                GetValueFromNodeXml("EffectiveDateOnly");
                GetValueFromNodeXml("TreeFilter");
                GetValueFromNodeXml("ShowClassIcon");
                GetValueFromNodeXml("ShowStatusIcon");
                GetValueFromNodeXml("HorizontalView");
                GetValueFromNodeXml("HopToObject");
                GetValueFromNodeXml("HopObject");
                GetValueFromNodeXml("OpenLinkList");
                GetValueFromNodeXml("Docking");
                GetValueFromNodeXml("GridFilter");
                GetValueFromNodeXml("LinkOrder");
                GetValueFromNodeXml("CustomSorting");
                GetValueFromNodeXml("TreeviewWithColumns");
            }

            // A newly created ViewStatistic element is not attached here; AddNewStatistic attaches
            // it to the View element when it adds an entry, by checking its ParentNode.
            if (nodViewStatistic == null)
            {
                nodViewStatistic = _xmlDoc.CreateNode(XmlNodeType.Element, "ViewStatistic", "");
                n.AppendChild(node);
                _ViewStatistic = nodViewStatistic;
            }
            else
            {
                _ViewStatistic = nodViewStatistic;
            }
        }

        /// <summary>
        /// Each string property reads and writes one attribute of the ViewSettings element; reading
        /// a missing attribute creates it empty and returns an empty string.
        /// </summary>
        public string TabPages
        {
            get
            {
                return GetValueFromNodeXml("TabPages");
            }
            set
            {
                SetValueToXml("TabPages", value);
            }
        }
        public string LinkOrder
        {
            get
            {
                return GetValueFromNodeXml("LinkOrder");
            }
            set
            {
                SetValueToXml("LinkOrder", value);
            }
        }
        public string Docking
        {
            get
            {
                return GetValueFromNodeXml("Docking");
            }
            set
            {
                SetValueToXml("Docking", value);
            }
        }
        public string GridFilter
        {
            get
            {
                return GetValueFromNodeXml("GridFilter");
            }
            set
            {
                SetValueToXml("GridFilter", value);
            }
        }
       
        /// <summary>
        /// Int properties store decimal text; a blank value reads as the default given here, and
        /// GetInt32ValueToXML describes how unparsable text reads.
        /// </summary>
        public int Ablagereihenfolge
        {
            get
            {
                return GetInt32ValueToXML("Ablagereihenfolge", 0);
            }
            set
            {
                SetInt32ValueToXML("Ablagereihenfolge", value);
            }
        }
        public int CustomSorting
        {
            get
            {
                return GetInt32ValueToXML("CustomSorting", 0);
            }
            set
            {
                SetInt32ValueToXML("CustomSorting", value);
            }
        }

        /// <summary>
        /// A blank value reads as -1 here, unlike the 0 default of most int properties.
        /// </summary>
        public int SplitterPosition
        {
            get
            {
                return GetInt32ValueToXML("SplitterPosition", -1);
            }
            set
            {
                SetInt32ValueToXML("SplitterPosition", value);
            }
        }
        public int LinkSplitterPosition
        {
            get
            {
                return GetInt32ValueToXML("LinkSplitterPosition", -1);
            }
            set
            {
                SetInt32ValueToXML("LinkSplitterPosition", value);
            }
        }
        /// <summary>
        /// A blank value reads as 2.
        /// </summary>
        public int ShowLinkListAsGrid
        {
            get
            {
                return GetInt32ValueToXML("ShowLinkListAsGrid", 2);
            }
            set
            {
                SetInt32ValueToXML("ShowLinkListAsGrid", value);
            }
        }

        public int NewestRevision
        {
            get
            {
                return GetInt32ValueToXML("NewestRevision", 0);
            }
            set
            {
                SetInt32ValueToXML("NewestRevision", value);
            }
        }
        public int ViewType
        {
            get
            {
                return GetInt32ValueToXML("ViewType", 0);
            }
            set
            {
                SetInt32ValueToXML("ViewType", value);
            }
        }

        /// <summary>
        /// Another name for ViewType; both read and write the same ViewType attribute.
        /// </summary>
        public int ViewTypeEnum
        {
            get
            {
                return ViewType;
            }
            set
            {
                ViewType = value;
            }
        }
        public int EffectiveDateOnly
        {
            get
            {
                return GetInt32ValueToXML("EffectiveDateOnly", 0);
            }
            set
            {
                SetInt32ValueToXML("EffectiveDateOnly", value);
            }
        }
        public int ShowClassIcon
        {
            get
            {
                return GetInt32ValueToXML("ShowClassIcon", 0);
            }
            set
            {
                SetInt32ValueToXML("ShowClassIcon", value);
            }
        }
        public int ShowStatusIcon
        {
            get
            {
                return GetInt32ValueToXML("ShowStatusIcon", 0);
            }
            set
            {
                SetInt32ValueToXML("ShowStatusIcon", value);
            }
        }
        public string HorizontalView
        {
            get
            {
                return GetValueFromNodeXml("HorizontalView");
            }
            set
            {
                SetValueToXml("HorizontalView", value);
            }
        }
        public string HopToObject
        {
            get
            {
                return GetValueFromNodeXml("HopToObject");
            }
            set
            {
                SetValueToXml("HopToObject", value);
            }
        }
        public int ShowParents
        {
            get
            {
                return GetInt32ValueToXML("ShowParents", 0);
            }
            set
            {
                SetInt32ValueToXML("ShowParents", value);
            }
        }
        public int HopObject
        {
            get
            {
                return GetInt32ValueToXML("HopObject", 0);
            }
            set
            {
                SetInt32ValueToXML("HopObject", value);
            }
        }
        public int TreeviewWithColumns
        {
            get
            {
                return GetInt32ValueToXML("TreeviewWithColumns", 0);
            }
            set
            {
                SetInt32ValueToXML("TreeviewWithColumns", value);
            }
        }

        #endregion
        #region ViewStatistik
        /// <summary>
        /// Stored on the ViewStatistic element rather than on ViewSettings; reads as 0 when that
        /// element is null or the value is blank.
        /// </summary>
        public int ViewCount
        {
            get
            {
                return GetInt32ValueToXML("ViewCount", _ViewStatistic, 0);
            }
            set
            {
                SetInt32ValueToXML("ViewCount", _ViewStatistic, value);
            }
        }

        /// <summary>
        /// Adds one ViewStatisticEntry with the current time to the second, the duration, version
        /// and user, after pruning the oldest entries. ViewCount and LastViewDate are set only
        /// while ViewCount is still 0.
        /// </summary>
        public void AddNewStatistic(double time, string sVersion, string sUserName)
        {
            // Entries are told apart by this text, so two calls within the same second produce a
            // single entry.
            string sTime = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            if (ViewCount == 0)
            {
                ViewCount = 1;
                LastViewDate = DateTime.Now;
            }
            if (_ViewStatistic != null)
            {
                Hashtable ht = new Hashtable();
                for (int n = 0; n < _ViewStatistic.ChildNodes.Count; n++)
                {
                    XmlNode nod = _ViewStatistic.ChildNodes[n];
                    if (nod.Name == "ViewStatisticEntry")
                    {
                        XmlNode node = nod;
                        XmlAttribute attr = node.Attributes?["Time"];
                        DateTime dateTimeTryParseExact;
                        // Entries whose Time fails to parse, or repeats an earlier one, are not
                        // keyed, so they are neither pruned nor checked in the duplicate test
                        // below.
                        if (attr != null && DateTime.TryParseExact(attr.Value, "dd.MM.yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dateTimeTryParseExact) && !ht.ContainsKey(dateTimeTryParseExact))
                        {
                            ht.Add(dateTimeTryParseExact, node);
                        }
                    }
                }
                ArrayList alKeys = new ArrayList(ht.Keys);
                alKeys.Sort();
                // The keys are sorted ascending by time, and the oldest entries are removed, so
                // at most 48 dated entries remain before the new one. E.g. with 50 entries,
                // indexes 0 and 1 go.
                for (int n = 0; n < alKeys.Count - 48; n++)
                {
                    XmlNode node = (XmlNode)ht[alKeys[n]];
                    node.ParentNode?.RemoveChild(node);
                    ht.Remove(alKeys[n]);
                }
                alKeys = new ArrayList(ht.Keys);
                alKeys.Sort();
                bool bAdd = true;
                for (int n = 0; n < alKeys.Count; n++)
                {
                    // The stored Time text and sTime use the same pattern, so a match means an
                    // entry for this second already exists.
                    XmlAttribute attr = ((XmlNode)ht[alKeys[n]]).Attributes?["Time"];
                    if (attr != null && attr.Value == sTime)
                    {
                        bAdd = false;
                        break;
                    }
                }
                ht.Clear();
                alKeys.Clear();

                if (_xmlDoc != null)
                {
                    if (bAdd)
                    {
                        XmlNode node = _xmlDoc.CreateNode(XmlNodeType.Element, "ViewStatisticEntry", "");
                        XmlAttribute attribute = _xmlDoc.CreateAttribute("Time");
                        attribute.Value = sTime;
                        node.Attributes?.Append(attribute);
                        attribute = _xmlDoc.CreateAttribute("Duration");
                        // Four decimals with the current culture's separator, e.g. 1.23456 becomes
                        // 1.2346, or 1,2346 under a culture that uses a comma.
                        attribute.Value = time.ToString("0.0000");
                        node.Attributes?.Append(attribute);
                        attribute = _xmlDoc.CreateAttribute("Version");
                        attribute.Value = sVersion;
                        node.Attributes?.Append(attribute);
                        attribute = _xmlDoc.CreateAttribute("User");
                        attribute.Value = sUserName;
                        node.Attributes?.Append(attribute);
                        try
                        {
                            // A still detached statistic element is attached to the View element,
                            // the parent of _ViewSettings; errors in this step are swallowed.
                            _ViewStatistic.AppendChild(node);
                            if (_ViewStatistic.ParentNode == null)
                                _ViewSettings.ParentNode?.AppendChild(_ViewStatistic); // Statistik-Node an den View-Node anhängen
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the stored text is missing or does not fit the pattern,
        /// and then writes MinValue in that pattern back, so later reads parse it. With no
        /// ViewStatistic element nothing is written.
        /// </summary>
        public DateTime LastViewDate
        {
            get
            {
                DateTime dt = DateTime.MinValue;

                if (DateTime.TryParseExact(GetValueFromNodeXml(_xmlDoc, _ViewStatistic, "LastViewDate"),
                                          "dd.MM.yyyy HH:mm:ss",
                                          null, System.Globalization.DateTimeStyles.None, out dt) == false)
                {
                    // Ungültiges Datum abfangen
                    SetValueToNodeXml(_xmlDoc, _ViewStatistic, "LastViewDate", dt.ToString("dd.MM.yyyy HH:mm:ss"));
                }
                return dt;
            }
            set
            {
                SetValueToNodeXml(_xmlDoc, _ViewStatistic, "LastViewDate", value.ToString("dd.MM.yyyy HH:mm:ss"));
            }
        }
        #endregion
        #region XML-Interface
        /// <summary>
        /// Writes one attribute on the ViewSettings element.
        /// </summary>
        private void SetValueToXml(string sAttribute, string sValue)
        {
            SetValueToNodeXml(_xmlDoc, _ViewSettings, sAttribute, sValue);
        }
        private void SetInt32ValueToXML(string sAttribute, int iValue)
        {
            SetValueToXml(sAttribute, iValue.ToString());
        }
        private void SetInt32ValueToXML(string sAttribute, System.Xml.XmlNode n, int iValue)
        {
            SetValueToNodeXml(_xmlDoc, n, sAttribute, iValue.ToString());
        }
        /// <summary>
        /// A blank or missing value yields idefault, but non-blank text that fails to parse yields
        /// 0, because int.TryParse sets its out argument to 0 on failure. E.g. SplitterPosition
        /// stored as abc reads as 0, not -1.
        /// </summary>
        private int GetInt32ValueToXML(string sAttribute, System.Xml.XmlNode n, int idefault)
        {
            int iRet = idefault;
            string s = GetValueFromNodeXml(_xmlDoc, n, sAttribute);
            if (!string.IsNullOrWhiteSpace(s))
            {
                int.TryParse(s, out iRet);
            }
            return iRet;
        }
        /// <summary>
        /// Same rule as the overload above, applied to the ViewSettings element.
        /// </summary>
        private int GetInt32ValueToXML(string sAttribute, int idefault)
        {
           int iRet = idefault;
           string s = GetValueFromNodeXml(sAttribute);
           if (!string.IsNullOrWhiteSpace(s))
           {
               int.TryParse(s, out iRet);
           }
           return iRet;
        }
        /// <summary>
        /// Overwrites or creates the attribute on node; a null node is ignored and any exception is
        /// swallowed. The attribute is created by doc, so doc must own node, or the Append fails
        /// inside the swallowed try.
        /// </summary>
        public static void SetValueToNodeXml(XmlDocument doc, XmlNode node, string sAttribute, string sValue)
        {
            try
            {
                if (node != null)
                {
                    XmlAttribute attr = node.Attributes?[sAttribute];
                    if (attr != null)
                    {
                        attr.Value = sValue;
                    }
                    else
                    {
                        attr = doc.CreateAttribute(sAttribute);
                        attr.Value = sValue;
                        node.Attributes?.Append(attr);
                    }
                }
            }
            catch { }
        }
        private string GetValueFromNodeXml(string sAttribute)
        {
            return GetValueFromNodeXml(_xmlDoc, _ViewSettings, sAttribute);
        }
        /// <summary>
        /// Returns the attribute text, or an empty string when node is null or lacks the attribute;
        /// a missing attribute is added empty, so reading changes the document.
        /// </summary>
        public static string GetValueFromNodeXml(XmlDocument doc, XmlNode node, string sAttribute)
        {
            string sRet = string.Empty;
            if (node != null)
            {
                XmlAttribute attr = node.Attributes?[sAttribute];
                if (attr != null)
                {
                    sRet = attr.Value;
                }
                else
                {
                    SetValueToNodeXml(doc, node, sAttribute, string.Empty);
                }
            }
            return sRet;
        }

        /// <summary>
        /// Copies the values of known keys into attributes via ToString without parsing, so an int
        /// attribute can receive text that later reads as 0. Absent keys leave their attributes
        /// unchanged, and a null value for a present key throws.
        /// </summary>
        public void SetValues(Hashtable Data)
        {
            if (Data.ContainsKey("TAB_PAGES"))
                TabPages = Data["TAB_PAGES"].ToString();
            if (Data.ContainsKey("USE_ABLAGE_SORT"))
                SetValueToXml("Ablagereihenfolge", Data["USE_ABLAGE_SORT"].ToString());
            if (Data.ContainsKey("CUSTOM_SORT"))
                SetValueToXml("CustomSorting", Data["CUSTOM_SORT"].ToString());
            if (Data.ContainsKey("SPLITTER_POSITION"))
                SetValueToXml("SplitterPosition", Data["SPLITTER_POSITION"].ToString());
            if (Data.ContainsKey("LINK_SPLITTER_POSITION"))
                SetValueToXml("LinkSplitterPosition", Data["LINK_SPLITTER_POSITION"].ToString());
            if (Data.ContainsKey("LINK_SPLITTER_POSITION"))
                SetValueToXml("LinkSplitterPosition", Data["LINK_SPLITTER_POSITION"].ToString());
            if (Data.ContainsKey("SHOW_LINKLIST_AS_GRID"))
                SetValueToXml("ShowLinkListAsGrid", Data["SHOW_LINKLIST_AS_GRID"].ToString());
            if (Data.ContainsKey("OPEN_NODES_LL"))
                SetValueToXml("OpenNodesLL", Data["OPEN_NODES_LL"].ToString());
            if (Data.ContainsKey("NEWEST_REVISION"))
                SetValueToXml("NewestRevision", Data["NEWEST_REVISION"].ToString());
            if (Data.ContainsKey("VIEW_TYPE"))
                SetValueToXml("ViewType", Data["VIEW_TYPE"].ToString());
            if (Data.ContainsKey("EFFECTIVE_DATE_ONLY"))
                SetValueToXml("EffectiveDateOnly", Data["EFFECTIVE_DATE_ONLY"].ToString());
            if (Data.ContainsKey("SHOW_CLASS_ICON"))
                SetValueToXml("ShowClassIcon", Data["SHOW_CLASS_ICON"].ToString());
            if (Data.ContainsKey("SHOW_STATUS_ICON"))
                SetValueToXml("ShowStatusIcon", Data["SHOW_STATUS_ICON"].ToString());
            if (Data.ContainsKey("SHOW_STATUS_ICON"))
                SetValueToXml("ShowStatusIcon", Data["SHOW_STATUS_ICON"].ToString());
            if (Data.ContainsKey("HORIZONTALVIEW"))
                SetValueToXml("HorizontalView", Data["HORIZONTALVIEW"].ToString());
            if (Data.ContainsKey("HOPTOOBJECT"))
                SetValueToXml("HopToObject", Data["HOPTOOBJECT"].ToString());
            if (Data.ContainsKey("HOPOBJECT"))
                SetValueToXml("HopObject", Data["HOPOBJECT"].ToString());
        }

        #endregion
        #region Save / Load

        /// <summary>
        /// Writes the document to the file named by GetViewXmlFileName and clears _isNew;
        /// SaveXMLDocToFile swallows write errors, so _isNew becomes false even when nothing was
        /// written.
        /// </summary>
        public void SaveViewSettings()
        {
            string fileName = GetViewXmlFileName();
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            SaveGridViewSettings();
            SaveXMLDocToFile(_xmlDoc, fileName);
            _isNew = false;
        }
        /// <summary>
        /// Serializes the in-memory document without touching the file.
        /// </summary>
        public string GetViewSettingsXMLSteam()
        {
            return SaveXmlDocToXml(_xmlDoc);
        }
        private void SaveGridViewSettings()
        {
        }

        public string SaveViewSettingsToXml()
        {
            SaveGridViewSettings();
            return SaveXmlDocToXml(_xmlDoc);
        }

        private static string SaveXmlDocToXml(XmlDocument doc)
        {
            return HelpFunctions.ConvertXmlDocToString(doc,true);
        }

        /// <summary>
        /// Serializes before deleting, so a serialization error leaves the old file in place; the
        /// file is then recreated, and every error is swallowed.
        /// </summary>
        private static void SaveXMLDocToFile(XmlDocument doc, string filename)
        {
            try
            {
                string xml = SaveXmlDocToXml(doc);
                if (File.Exists(filename))
                {
                    // vorher löschen
                    File.Delete(filename);
                }
                StreamWriter sw = new StreamWriter(filename, false);
                sw.Write(xml);
                sw.Close();
                sw.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Read errors propagate; LoadViewSettings catches them and deletes the file.
        /// </summary>
        private static string LoadXMLFromFile(string filename)
        {
            string fileData = "";
            if (File.Exists(filename))
            {
                StreamReader sr = new StreamReader(filename);
                fileData = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
            }
            return fileData;
        }
        /// <summary>
        /// Returns what is on disk, not the in-memory document, so unsaved changes are not
        /// included; the result is an empty string when the file is missing.
        /// </summary>
        public string GetViewSettingsXML()
        {
            string fileData = "";
            string filename = GetViewXmlFileName();
            if (File.Exists(filename))
            {
                StreamReader sr = new StreamReader(filename);
                fileData = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
            }
            return fileData;
        }

        public static bool mAllowAdminSettings = true;
        
        #endregion

        /// <summary>
        /// Set by LoadGridViewSettings during construction, around the GridViewSettings element of
        /// the loaded View.
        /// </summary>
        public GridViewSettings GridViewSettings
        {
            get
            {
                return _GridViewSettings;
            }
        }
        #region ViewSettings Helper
        
        private static Hashtable m_ViewSettings = new Hashtable();

        /// <summary>
        /// LoadViewSettings, SaveViewSettings and GetViewSettingsXML all take their path from here;
        /// LoadViewSettings treats a blank name as having no stored file.
        /// </summary>
        private string GetViewXmlFileName()
        {
            return "";
        }
        #endregion
    }
}
