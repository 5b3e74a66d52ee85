/*
 * Wraps one GridViewColumn XML element and exposes its attributes as typed properties. String
 * settings are read and written unchanged. Integer settings are parsed on read and written back
 * with ToString. Every read and write goes through the static ViewSettings helpers against the
 * element itself, so the node is the only store of values and nothing is cached here. The
 * constructor and SetData both end by writing every property back to itself, which rewrites each
 * integer attribute in canonical form. GetData and SetData use the same uppercase keys, so a
 * hashtable produced by one can be fed to the other.
 */
using System;
using System.Collections;
using System.Xml;

namespace PririDex.Common.DisplaySettings;

public class GridViewColumn
{
    /// <summary>
    /// The element this column reads and writes; every property accessor works directly on its
    /// attributes.
    /// </summary>
    XmlNode _xmlColumn = null;
    /// <summary>
    /// Lets GridViewSettings find the element that belongs to a list entry when it removes a
    /// column.
    /// </summary>
    internal XmlNode XmlNode => _xmlColumn;
    /// <summary>
    /// Not set anywhere in this class; GridViewSettings copies it into its own flag while loading.
    /// </summary>
    public Boolean ClassNameChanged = false;
    Hashtable mData = new Hashtable();

    public GridViewColumn(XmlNode rootNode)
    {
        this._xmlColumn = rootNode;
        // Each attribute is first read through ViewSettings.GetValueFromNodeXml. The returned
        // strings are discarded, so only what that helper does to the node counts here.
        this.GetValueFromNodeXml("Index");
        this.GetValueFromNodeXml("ColName");
        this.GetValueFromNodeXml("Display");
        this.GetValueFromNodeXml("TextAlign");
        this.GetValueFromNodeXml("Width");
        this.GetValueFromNodeXml("ClassId");
        this.GetValueFromNodeXml("ClassKey");
        this.GetValueFromNodeXml("IndicatorColor");
        this.GetValueFromNodeXml("FilterGroupMode");
        this.GetValueFromNodeXml("DateTimeFormat");
        this.GetValueFromNodeXml("OpenLinkList");
        this.GetValueFromNodeXml("SumColumn");
        this.GetValueFromNodeXml("GroupInterval");
        this.GetValueFromNodeXml("HideWhenGrouped");
        this.GetValueFromNodeXml("FilterUnread");
        this.GetValueFromNodeXml("FilterDelete");
        this.GetValueFromNodeXml("MultiLine");
        this.GetValueFromNodeXml("ComboFilter");
        this.GetValueFromNodeXml("ComboFilterSort");
        this.GetValueFromNodeXml("AggFunc");
        this.GetValueFromNodeXml("AutoSizeColumn");

        // An empty FilterUnread attribute is written as "0" here; the comparison is with the empty
        // string only.
        if (this.GetValueFromNodeXml("FilterUnread") == "") this.FilterUnread = 0;
        // Writing each property back to itself normalises the attribute. An integer getter yields
        // 0 for a missing, blank or unparsable value, and the setter stores its decimal text, so
        // Width "abc" becomes "0" and " 42 " becomes "42". String properties are written back as
        // read.
        this.Index = this.Index;
        this.ColName = this.ColName;
        this.Display = this.Display;
        this.TextAlign = this.TextAlign;
        this.Width = this.Width;
        this.ClassId = this.ClassId;
        this.ClassKey = this.ClassKey;
        this.IndicatorColor = this.IndicatorColor;
        this.FilterGroupMode = this.FilterGroupMode;
        this.DateTimeFormat = this.DateTimeFormat;
        this.OpenLinkList = this.OpenLinkList;
        this.SumColumn = this.SumColumn;
        this.GroupInterval = this.GroupInterval;
        this.HideWhenGrouped = this.HideWhenGrouped;
        this.FilterUnread = this.FilterUnread;
        this.FilterDelete = this.FilterDelete;
        this.MultiLine = this.MultiLine;
        this.ComboFilter = this.ComboFilter;
        this.ComboFilterSort = this.ComboFilterSort;
        this.AggFunc = this.AggFunc;
        this.AutoSizeColumn = this.AutoSizeColumn;
    }

    /// <summary>
    /// Every property setter ends here, writing one attribute through
    /// ViewSettings.SetValueToNodeXml on this column's element.
    /// </summary>
    private void SetValueToXml(String sAttribute, String sValue)
    {
        ViewSettings.SetValueToNodeXml(this._xmlColumn.OwnerDocument, this._xmlColumn, sAttribute, sValue);
    }

    private String GetValueFromNodeXml(String sAttribute)
    {
        return ViewSettings.GetValueFromNodeXml(this._xmlColumn.OwnerDocument, this._xmlColumn, sAttribute);
    }

    /// <summary>
    /// Integer setters store the number's ToString text, so 150 is stored as "150".
    /// </summary>
    private void SetInt32ValueToXML(String sAttribute, Int32 iValue)
    {
        this.SetValueToXml(sAttribute, iValue.ToString());
    }

    /// <summary>
    /// Returns idefault only when the attribute is null, empty or whitespace. If text is present
    /// but does not parse, Int32.TryParse sets iValue to 0, so "12px" yields 0 whatever idefault
    /// is. Every caller passes 0, so both cases give 0.
    /// </summary>
    private Int32 GetInt32ValueToXML(String sAttribute, Int32 idefault)
    {
        Int32 iValue = idefault;
        String sValue = this.GetValueFromNodeXml(sAttribute);
        if (!String.IsNullOrWhiteSpace(sValue))
        {
            Int32.TryParse(sValue, out iValue);
        }
        return iValue;
    }
	#region Property

    /// <summary>
    /// GridViewSettings sorts columns by this value and renumbers it to list positions 0..n-1.
    /// </summary>
    public Int32 Index
    {
        get { return this.GetInt32ValueToXML("Index", 0); }
        set { this.SetInt32ValueToXML("Index", value); }
    }
    /// <summary>
    /// GridViewSettings matches columns by this name, together with ClassId or ClassKey depending
    /// on the caller.
    /// </summary>
    public String ColName
    {
        get { return this.GetValueFromNodeXml("ColName"); }
        set { SetValueToXml("ColName", value); }
    }
    public String Display
    {
        get { return this.GetValueFromNodeXml("Display"); }
        set { this.SetValueToXml("Display", value); }
    }
    public Int32 TextAlign
    {
        get { return this.GetInt32ValueToXML("TextAlign", 0); }
        set { this.SetInt32ValueToXML("TextAlign", value); }
    }
    public Int32 Width
    {
        get { return this.GetInt32ValueToXML("Width", 0); }
        set { this.SetInt32ValueToXML("Width", value); }
    }	
    public Int32 ClassId
    {
        get { return this.GetInt32ValueToXML("ClassId", 0); }
        set { this.SetInt32ValueToXML("ClassId", value); }
    }	
    public String ClassKey
    {
        get { return this.GetValueFromNodeXml("ClassKey"); }
        set { SetValueToXml("ClassKey", value); }
    }	
    public Int32 IndicatorColor
    {
        get { return this.GetInt32ValueToXML("IndicatorColor", 0); }
        set { this.SetInt32ValueToXML("IndicatorColor", value); }
    }	
    public Int32 FilterGroupMode
    {
        get { return this.GetInt32ValueToXML("FilterGroupMode", 0); }
        set { this.SetInt32ValueToXML("FilterGroupMode", value); }
    }	
    public String DateTimeFormat
    {
        get { return this.GetValueFromNodeXml("DateTimeFormat"); }
        set { SetValueToXml("DateTimeFormat", value); }
    }	
    public Int32 OpenLinkList
    {
        get { return this.GetInt32ValueToXML("OpenLinkList", 0); }
        set { this.SetInt32ValueToXML("OpenLinkList", value); }
    }	
    public Int32 SumColumn
    {
        get { return this.GetInt32ValueToXML("SumColumn", 0); }
        set { this.SetInt32ValueToXML("SumColumn", value); }
    }	
    public String GroupInterval
    {
        get { return this.GetValueFromNodeXml("GroupInterval"); }
        set { SetValueToXml("GroupInterval", value); }
    }	
    public Int32 HideWhenGrouped
    {
        get { return this.GetInt32ValueToXML("HideWhenGrouped", 0); }
        set { this.SetInt32ValueToXML("HideWhenGrouped", value); }
    }	
    public Int32 FilterUnread
    {
        get { return this.GetInt32ValueToXML("FilterUnread", 0); }
        set { this.SetInt32ValueToXML("FilterUnread", value); }
    }	
    public Int32 FilterDelete
    {
        get { return this.GetInt32ValueToXML("FilterDelete", 0); }
        set { this.SetInt32ValueToXML("FilterDelete", value); }
    }	
    public Int32 MultiLine
    {
        get { return this.GetInt32ValueToXML("MultiLine", 0); }
        set { this.SetInt32ValueToXML("MultiLine", value); }
    }	
    public Int32 ComboFilter
    {
        get { return this.GetInt32ValueToXML("ComboFilter", 0); }
        set { this.SetInt32ValueToXML("ComboFilter", value); }
    }	
    public Int32 ComboFilterSort
    {
        get { return this.GetInt32ValueToXML("ComboFilterSort", 0); }
        set { this.SetInt32ValueToXML("ComboFilterSort", value); }
    }	
    public Int32 AggFunc
    {
        get { return this.GetInt32ValueToXML("AggFunc", 0); }
        set { this.SetInt32ValueToXML("AggFunc", value); }
    }	
    public Int32 AutoSizeColumn
    {
        get { return this.GetInt32ValueToXML("AutoSizeColumn", 0); }
        set { this.SetInt32ValueToXML("AutoSizeColumn", value); }
    }		
	#endregion
    
    /// <summary>
    /// Copies values from a hashtable keyed by uppercase names into the matching attributes. Absent
    /// keys leave their attribute untouched, and a null value is stored as an empty string. Values
    /// are converted with ToString, so an Int32 120 becomes "120".
    /// </summary>
    public void SetData(Hashtable h)
	{
		if (h.ContainsKey("INDEX")) this.SetValueToXml("Index", h["INDEX"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("SYS_COLNAME")) this.SetValueToXml("ColName", h["SYS_COLNAME"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("USR_COLNAME")) this.SetValueToXml("Display", h["USR_COLNAME"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("TEXTALIGN")) this.SetValueToXml("TextAlign", h["TEXTALIGN"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("WIDTH")) this.SetValueToXml("Width", h["WIDTH"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("CLASS_ID")) this.SetValueToXml("ClassId", h["CLASS_ID"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("CLASS_KEY")) this.SetValueToXml("ClassKey", h["CLASS_KEY"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("INDICATOR_COLOR")) this.SetValueToXml("IndicatorColor", h["INDICATOR_COLOR"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("FILTER_GROUP_MODE")) this.SetValueToXml("FilterGroupMode", h["FILTER_GROUP_MODE"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("DATETIME_FORMAT")) this.SetValueToXml("DateTimeFormat", h["DATETIME_FORMAT"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("OPEN_LINK_LIST")) this.SetValueToXml("OpenLinkList", h["OPEN_LINK_LIST"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("SUM_COLUMN")) this.SetValueToXml("SumColumn", h["SUM_COLUMN"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("GROUP_INTERVAL")) this.SetValueToXml("GroupInterval", h["GROUP_INTERVAL"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("HIDE_WHEN_GROUPED")) this.SetValueToXml("HideWhenGrouped", h["HIDE_WHEN_GROUPED"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("GO_FILTERUNREAD")) this.SetValueToXml("FilterUnread", h["GO_FILTERUNREAD"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("GO_FILTERDELETE")) this.SetValueToXml("FilterDelete", h["GO_FILTERDELETE"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("MULTI_LINE")) this.SetValueToXml("MultiLine", h["MULTI_LINE"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("COMBO_FILTER")) this.SetValueToXml("ComboFilter", h["COMBO_FILTER"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("COMBO_FILTER_SORT")) this.SetValueToXml("ComboFilterSort", h["COMBO_FILTER_SORT"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("AGG_FUNC")) this.SetValueToXml("AggFunc", h["AGG_FUNC"]?.ToString() ?? String.Empty);
		if (h.ContainsKey("GO_AUTOSIZECOL")) this.SetValueToXml("AutoSizeColumn", h["GO_AUTOSIZECOL"]?.ToString() ?? String.Empty);
		
		// Same normalisation as in the constructor: a value just stored as "" or "12.5" for an
		// integer property is rewritten as "0".
		this.Index = this.Index;
		this.ColName = this.ColName;
		this.Display = this.Display;
		this.TextAlign = this.TextAlign;
		this.Width = this.Width;
		this.ClassId = this.ClassId;
		this.ClassKey = this.ClassKey;
		this.IndicatorColor = this.IndicatorColor;
		this.FilterGroupMode = this.FilterGroupMode;
		this.DateTimeFormat = this.DateTimeFormat;
		this.OpenLinkList = this.OpenLinkList;
		this.SumColumn = this.SumColumn;
		this.GroupInterval = this.GroupInterval;
		this.HideWhenGrouped = this.HideWhenGrouped;
		this.FilterUnread = this.FilterUnread;
		this.FilterDelete = this.FilterDelete;
		this.MultiLine = this.MultiLine;
		this.ComboFilter = this.ComboFilter;
		this.ComboFilterSort = this.ComboFilterSort;
		this.AggFunc = this.AggFunc;
		this.AutoSizeColumn = this.AutoSizeColumn;  
	}
	
    /// <summary>
    /// Builds a new hashtable with exactly the keys SetData accepts. Integer properties come back
    /// as boxed Int32 after parsing, and string properties as the raw attribute text.
    /// </summary>
    public Hashtable GetData()
	{
	    return new Hashtable
	    {
		    {"INDEX" ,this.Index},
		    {"SYS_COLNAME" ,this.ColName},
		    {"USR_COLNAME" ,this.Display},
		    {"TEXTALIGN" ,this.TextAlign},
		    {"WIDTH" ,this.Width},
		    {"CLASS_ID" ,this.ClassId},
		    {"CLASS_KEY" ,this.ClassKey},
		    {"INDICATOR_COLOR" ,this.IndicatorColor},
		    {"FILTER_GROUP_MODE" ,this.FilterGroupMode},
		    {"DATETIME_FORMAT" ,this.DateTimeFormat},
		    {"OPEN_LINK_LIST" ,this.OpenLinkList},
		    {"SUM_COLUMN" ,this.SumColumn},
		    {"GROUP_INTERVAL" ,this.GroupInterval},
		    {"HIDE_WHEN_GROUPED" ,this.HideWhenGrouped},
		    {"GO_FILTERUNREAD" ,this.FilterUnread},
		    {"GO_FILTERDELETE" ,this.FilterDelete},
		    {"MULTI_LINE" ,this.MultiLine},
		    {"COMBO_FILTER" ,this.ComboFilter},
		    {"COMBO_FILTER_SORT" ,this.ComboFilterSort},
		    {"AGG_FUNC" ,this.AggFunc},
		    {"GO_AUTOSIZECOL" ,this.AutoSizeColumn}
        };
	}
}
