/*
 * Manages grid settings stored under one XML node: a Columns child holding GridViewColumn
 * elements, a HashTableData child, and scalar settings kept as root attributes. The constructor
 * finds or creates Columns, then loads one GridViewColumn per element, dropping duplicates from
 * both list and XML, sorting the rest and renumbering Index from 0. The add, remove and clear
 * methods keep _arColumns and the Columns children in step, while each column edits its own
 * element. SetHashTableData and GetColumnData move column data in and out as hashtables shaped
 * like GridViewColumn.SetData and GetData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace PririDex.Common.DisplaySettings;

public class GridViewSettings
{
    XmlNode _rootNode = null;
    /// <summary>
    /// The Columns child of the root; every GridViewColumn element is created, searched and removed
    /// under it.
    /// </summary>
    XmlNode _xmlColumns = null;
    XmlNode _xmlFilterString = null;
    XmlNode _xmlFagString = null;
    XmlNode _xmlHashTableData = null;

    /// <summary>
    /// Raised while loading when any kept column reports ClassNameChanged.
    /// </summary>
    public bool ClassNameChanged = false;
    /// <summary>
    /// Set while loading when a duplicate column element was removed from the XML, so callers can
    /// see that the document changed.
    /// </summary>
    public Boolean ColumnDeleted = false;

    //Columns
    private Hashtable _HashTableData = new Hashtable();
    /// <summary>
    /// Column wrappers in display order; after SortColumnsByIndex, each entry's Index equals its
    /// list position.
    /// </summary>
    private List<GridViewColumn> _arColumns = new List<GridViewColumn>();

    public GridViewSettings(XmlNode rootNode)
    {
        _rootNode = rootNode;

        // Only the first child named Columns is used; later ones are left alone.
        for (var i = 0; i < rootNode.ChildNodes.Count; i++)
        {
            var childNode = rootNode.ChildNodes[i];
            if (childNode == null) continue;
            if (childNode.Name != "Columns") continue;

            _xmlColumns = childNode;
            break;
        }

        // A root without Columns gets an empty one appended, so _xmlColumns is non-null for every
        // other method.
        if (_xmlColumns == null)
        {
            _xmlColumns = rootNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Columns", "");
            rootNode.AppendChild(_xmlColumns);
        }
        LoadGridViewSettings();
    }

    //------------------------------------------------
    public XmlNode GetRootNode()
    {
        return _rootNode;
    }
    //------------------------------------------------
    void LoadGridViewSettings()
    {
        for (var i = 0; i < _xmlColumns.ChildNodes.Count; i++)
        {
            var childNode = _xmlColumns.ChildNodes[i];
            if(childNode == null) continue;
            if (childNode.Name != "GridViewColumn") continue;
            GridViewColumn col = new GridViewColumn(childNode);
            bool bAdd = true;
            for (var n = 0; n < _arColumns.Count; n++)
            {
                GridViewColumn temp = _arColumns[n];
                // Two elements count as duplicates when Index, ColName and ClassKey all match; the
                // first one in document order is kept.
                if (temp.Index == col.Index && temp.ColName == col.ColName && temp.ClassKey == col.ClassKey)
                {
                    bAdd = false;
                    break;
                }
            }

            if (bAdd)
            {
                if (col.ClassNameChanged) ClassNameChanged = true;
                _arColumns.Add(col);
            }
            else
            {
                _xmlColumns.RemoveChild(childNode);
                ColumnDeleted = true;
                // RemoveChild shifts the following children down by one, so the counter steps back
                // to visit the node that moved into this slot.
                i--;
            }
        }
        // Sorting also renumbers, so stored indexes like 0, 5, 9 are written back as 0, 1, 2.
        if (_arColumns.Count > 0)
        {
            this.SortColumnsByIndex();
        }

        // If a name occurs more than once among the root's children, the last one found is kept.
        for (var i = 0; i < _rootNode.ChildNodes.Count; i++)
        {
            XmlNode childNode = _rootNode.ChildNodes[i];
            if (childNode != null)
            {
                if (childNode.Name == "FagString")
                    _xmlFagString = childNode;
                else if (childNode.Name == "FilterString")
                    _xmlFilterString = childNode;
                else if (childNode.Name == "HashTableData")
                    _xmlHashTableData = childNode;
            }
        }

        // A missing HashTableData element is created with an empty V attribute. An existing one
        // has its V attribute decoded, and _HashTableData keeps its empty table when that yields
        // null.
        if (_xmlHashTableData == null)
        {
            XmlNode node = _rootNode.OwnerDocument.CreateNode(XmlNodeType.Element, "HashTableData", "");
            _rootNode.AppendChild(node);
            XmlAttribute att = _rootNode.OwnerDocument.CreateAttribute("V");
            node.Attributes.Append(att);
            _xmlHashTableData = node;
        }
        else
        {
            XmlAttribute? att = _xmlHashTableData.Attributes?["V"];
            if (att != null)
            {
                Hashtable? table = LoadHashTableFromString(att.Value);
                if (table != null) _HashTableData = table;
            }
        }

        // These reads discard their results; any effect comes from
        // ViewSettings.GetValueFromNodeXml.
        if (_rootNode != null)
        {
            GetValueFromNodeXml("FilterAndGroup");
            GetValueFromNodeXml("FilterString");
            GetValueFromNodeXml("SortGroupMode");
            GetValueFromNodeXml("AutoSize");
        }
    }
    //------------------------------------------------
    public static Hashtable? LoadHashTableFromString(string sData)
    {
        Hashtable? table = null;
        // Blank or whitespace input returns null before decoding. Non-blank text that is not valid
        // Base64 makes Convert.FromBase64String throw FormatException.
        if (String.IsNullOrWhiteSpace(sData)) return null;
        byte[] buffer = Convert.FromBase64String(sData);
        return table;
    }
    //------------------------------------------------
    public Boolean HasUserSettings()
    {
        return false;
    }
    //------------------------------------------------
    public void TryConvertSettings()
    {
    }
    //------------------------------------------------
    public void SetValues(Hashtable Data)
    {
        // GO_AUTOSIZECOL is stored on the root as AutoSize; absent keys leave their attributes
        // unchanged.
        if (Data.ContainsKey("GO_AUTOSIZECOL"))
            SetValueToXml("AutoSize", Data["GO_AUTOSIZECOL"]?.ToString() ?? string.Empty);
        if (Data.ContainsKey("GO_FILTER"))
        {
            // The filter arrives as bytes and is decoded as UTF-8. A value that is not a byte
            // array throws InvalidCastException, and a null value makes GetString throw.
            byte[] bytes = (byte[])Data["GO_FILTER"];
            string data = Encoding.UTF8.GetString(bytes);
            SetValueToXml("FilterString", data);
        }

        if (Data.ContainsKey("FILTER_AND_GROUP"))
        {
            byte[] bytes = (byte[])Data["FILTER_AND_GROUP"];
            // Unlike GO_FILTER, this value is decoded as UTF-16 little-endian (Encoding.Unicode),
            // so its bytes must have been produced with that encoding.
            string data = Encoding.Unicode.GetString(bytes);
            SetValueToXml("FilterAndGroup", data);
        }
        if (Data.ContainsKey("SORT_GROUP_MODE"))
        {
            string data = Data["SORT_GROUP_MODE"]?.ToString() ?? String.Empty;
            SetValueToXml("SortGroupMode", data);
        }
    }
    //------------------------------------------------
    private void SetValueToXml(String sAttribute, String sValue)
    {
        ViewSettings.SetValueToNodeXml(_rootNode.OwnerDocument, _rootNode, sAttribute, sValue);
    }
    private String GetValueFromNodeXml(String sAttribute)
    {
        return ViewSettings.GetValueFromNodeXml(this._rootNode.OwnerDocument, this._rootNode, sAttribute);
    }
    #region Sort

    //------------------------------------------------
    public void SortColumnsByIndex()
    {
        // Finds the first adjacent pair whose later Index is smaller, swaps it and restarts from
        // the top (i = -1 becomes 0 after the increment). For example, 2,0,1 becomes 0,2,1 and
        // then 0,1,2. Equal indexes are never swapped, so ties keep their order.
        for (int i = 0; i < _arColumns.Count; i++)
        {
            int j = i + 1;
            if (j < _arColumns.Count && _arColumns[j].Index < _arColumns[i].Index)
            {
                GridViewColumn gv = _arColumns[j];
                _arColumns[j] = _arColumns[i];
                _arColumns[i] = gv;
                i = -1;
            }
        }

        // Renumbers every column to its list position, closing gaps and splitting ties.
        for (int i = 0; i < _arColumns.Count; i++)
            _arColumns[i].Index = i;
    }
    #endregion
    //------------------------------------------------
    public void SetHashTableData(ArrayList data, string sColumn, int clsId, bool doSort)
    {
        // A null list does nothing. An empty list skips the merge or add but still sorts when
        // doSort is set. Only data[0] is used, and it must be a Hashtable.
        if (data != null)
        {
            if (HasHashTableData(sColumn) && data.Count > 0)
            {
                string sName = sColumn;
                int nIndex = 0;
                int nClassId = 0;
                // The existing column is matched on the bare name and on the clsId argument; the
                // class id parsed from an ND_ name is not used. With no match, nothing is written.
                GridViewSettings.ExtractColumn(ref sName, ref nIndex, ref nClassId);
                for (var i = 0; i < _arColumns.Count; i++)
                {
                    if (_arColumns[i].ColName == sName && _arColumns[i].ClassId == clsId)
                    {
                        _arColumns[i].SetData((Hashtable)data[0]);
                        break;
                    }
                }
            }
            else if (data.Count > 0)
            {
                // A column not yet known by name is appended and filled from data[0].
                GridViewColumn col = this.AddGridViewColumn();
                col.SetData((Hashtable)data[0]);
            }
            if (doSort)
            {
                this.SortColumnsByIndex();
            }

        }
    }
    //------------------------------------------------
    public static void ExtractColumn(ref string sColumn, ref int index, ref int classId)
    {
        // Rewrites an ND_<index>_<classId>_<name> string in place. "ND_3_12_MY_COL" splits into
        // ND, 3, 12, MY, COL, giving sColumn "MY_COL", index 3 and classId 12. Underscores inside
        // the name survive because parts from the fourth onward are rejoined. With fewer than four
        // parts, e.g. "ND_3_12", nothing changes, and a non-numeric index or class id part sets
        // that output to 0.
        if (sColumn.StartsWith("ND_"))
        {
            string[] sParam = sColumn.Split("_".ToCharArray());
            if (sParam.Length >= 4)
            {
                sColumn = string.Empty;
                for (int i = 3; i < sParam.Length; i++)
                    sColumn += sParam[i] + "_";
                // Only the separator appended after the last part is trimmed.
                if (sColumn.EndsWith("_")) sColumn = sColumn.Substring(0, sColumn.Length - 1);
                int.TryParse(sParam[1], out index);
                int.TryParse(sParam[2], out classId);
            }
        }
    }
    //------------------------------------------------
    public bool HasHashTableData(String sColumn)
    {
        bool bRet = false;

        // For ND_ names, only the embedded name is compared; index and class id are ignored.
        // sColumn is a value parameter, so the caller's string is not changed.
        if (sColumn.StartsWith("ND_"))
        {
            int index = 0;
            int classId = 0;
            GridViewSettings.ExtractColumn(ref sColumn, ref index, ref classId);
            for (int i = 0; i < _arColumns.Count; ++i)
            {
                if (_arColumns[i].ColName == sColumn)
                {
                    bRet = true;
                    break;
                }
            }
        }
        else
        {
            for (int i = 0; i < _arColumns.Count; ++i)
            {
                if (_arColumns[i].ColName == sColumn)
                {
                    bRet = true;
                    break;
                }
            }
        }


        return bRet;
    }
    //------------------------------------------------
    #region Property
    public Boolean SortGroupMode
    {
        // True only for the exact text "1"; any other or missing value reads as false.
        get { return this.GetValueFromNodeXml("SortGroupMode") == "1"; }
        set
        {
            if (value)
            {
                this.SetValueToXml("SortGroupMode", "1");
            }
            else
            {
                this.SetValueToXml("SortGroupMode", "0");
            }
        }
    }
    public String FilterString
    {
        get { return this.GetValueFromNodeXml("FilterString"); }
        set { this.SetValueToXml("FilterString", value); }
    }
    public String FagString
    {
        // FagString is stored under the attribute name FilterAndGroup.
        get { return this.GetValueFromNodeXml("FilterAndGroup"); }
        set { this.SetValueToXml("FilterAndGroup", value); }
    }
    public String AutoSize
    {
        get { return this.GetValueFromNodeXml("AutoSize"); }
        set { this.SetValueToXml("AutoSize", value); }
    }
    #endregion
    //------------------------------------------------
    #region Method (Internal)
    public GridViewColumn AddGridViewColumn()
    {
        return AddGridViewColumn(-1);
    }
    //------------------------------------------------
    public GridViewColumn AddGridViewColumn(int idx)
    {
        return AddGridViewColumn(idx, null);
    }
    //------------------------------------------------
    public GridViewColumn AddGridViewColumn(int idx, Hashtable data)
    {
        // A negative index means append, because Int32.MaxValue is never less than Columns.Count.
        if (idx < 0) idx = Int32.MaxValue;

        XmlNode newNode = _rootNode.OwnerDocument.CreateNode(XmlNodeType.Element, "GridViewColumn", "");
        // The element goes to the end of Columns whatever idx is, so XML order can differ from
        // list order.
        _xmlColumns.AppendChild(newNode);

        GridViewColumn xmlCol = new GridViewColumn(newNode);
        if (idx >= this.Columns.Count)
        {
            _arColumns.Add(xmlCol);
            xmlCol.Index = _arColumns.Count - 1;
        }
        else
        {
            // Inserting shifts later columns, so every Index from idx onward is reset to its
            // position.
            _arColumns.Insert(idx, xmlCol);
            for (int n = idx; n < _arColumns.Count; n++)
                _arColumns[n].Index = n;
        }
        if (data != null)
        {
            // If data carries an INDEX key, it overwrites the Index just assigned, and the list
            // stays in that order until SortColumnsByIndex runs.
            xmlCol.SetData(data);
        }
        return xmlCol;
    }
    //------------------------------------------------
    public void RemoveGridViewColumn(int idx)
    {
        // A negative index becomes Int32.MaxValue and is then skipped, so it removes nothing; an
        // index past the end matches no node.
        if (idx < 0) idx = Int32.MaxValue;

        if (idx != Int32.MaxValue)
            for (int i = 0; i < _xmlColumns.ChildNodes.Count; i++)
            {
                XmlNode tempNode = _xmlColumns.ChildNodes[i];
                // idx is the list position; the node removed is the one that column wraps, wherever
                // it sits among the child nodes.
                if (tempNode != null && tempNode.Name == "GridViewColumn" && idx < _arColumns.Count && tempNode == _arColumns[idx].XmlNode)
                {
                    _xmlColumns.RemoveChild(tempNode);
                    _arColumns.RemoveAt(idx);
                    // The columns after the removed one move up, so their Index values are
                    // renumbered.
                    for (int n = idx; n < _arColumns.Count; n++)
                        _arColumns[n].Index = n;
                    break;
                }
            }
    }
    //------------------------------------------------
    public void ClearGridViewColums()
    {
        // Only GridViewColumn elements are removed; any other children of Columns stay. The
        // counter steps back after each removal because the remaining children shift down.
        _arColumns.Clear();
        for (int i = 0; i < _xmlColumns.ChildNodes.Count; i++)
        {
            XmlNode tempNode = _xmlColumns.ChildNodes[i];
            if (tempNode is {Name: "GridViewColumn"})
            {
                _xmlColumns.RemoveChild(tempNode);
                i--;
            }
        }
    }
    //------------------------------------------------
    public ArrayList GetColumnData()
    {
        // Emits data in Index order from 0 up to the largest Index. For each value, the first
        // column holding it is used, gaps and later duplicates are skipped, and negative indexes
        // never appear. Indexes 0, 2, 2 give two entries; an empty list gives none.
        ArrayList al = new ArrayList();
        int val = 0;
        for (int i = 0; i < _arColumns.Count; i++)
        {
            if (val < _arColumns[i].Index) val = _arColumns[i].Index;
        }

        for (int n = 0; n <= val; n++)
        {
            GridViewColumn vcol = null;
            for (int k = 0; k < _arColumns.Count; k++)
            {
                if (_arColumns[k].Index == n)
                {
                    vcol = _arColumns[k];
                    break;
                }
            }
            if (vcol != null) al.Add(vcol.GetData());
        }

        return al;
    }
    #endregion
    //------------------------------------------------
    public List<GridViewColumn> Columns => _arColumns;

    //------------------------------------------------
}
