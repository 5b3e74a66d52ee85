/*
 * Turns database row sets, each row a Hashtable of column name to cell value, into in-memory
 * profile cards. Each card is keyed by class and screen mode and holds tab pages of positioned
 * controls, and each control carries access rights per user group. FindImagesToCache groups
 * control rows by class and collects each class's distinct image files and lookup classes into a
 * ProfileCardImageCache, which BuildProfileCards reads back by class id from its imagesToCache
 * argument. BuildProfileCards first indexes generic data, user groups and control rights, then
 * builds a PcControl per control row, grouped by class, screen name and tab number, writing
 * per-class captions, number formats and flags onto shared ClassColumn objects along the way. It
 * then assembles cards for each class and mode that has matching tab rows and finally stamps save
 * information from the option rows onto the finished cards, which GetProfileCards and
 * GetProfileCard search in AllCards.
 */
using PririDex.Common.Database;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PririDex.Common.Objects.ProfileCard
{
    /// <summary>
    /// Holds a set of built profile cards and finds them by class id or screen name; a filled
    /// instance comes from BuildProfileCards, while the default constructor starts with an empty
    /// AllCards list.
    /// </summary>
    public class PcManager
    {
        #region Constructors

        public PcManager()
        {
        }

        #endregion


        #region Methods

        /// <summary>
        /// Scans AllCards in order and returns a new list with every card of the class; an unknown
        /// class yields an empty list, never null. The list is new but the cards are the same
        /// objects, which is what lets BuildProfileCards stamp save data through it.
        /// </summary>
        public List<ProfileCard> GetProfileCards(int classId)
        {
            List<ProfileCard> lstCards = new List<ProfileCard>();
            for (int i = 0; i < AllCards.Count; i++)
            {
                if (AllCards[i].ClassId == classId)
                {
                    lstCards.Add(AllCards[i]);
                }
            }
            return lstCards;
        }

        /// <summary>
        /// Returns the first card whose ClassId and ScreenName match exactly (case-sensitive string
        /// comparison), or null. ScreenName is filled from a mode's DESCRIPTION in
        /// BuildProfileCards, so cardName must be that description text, not the mode NAME used to
        /// group the controls.
        /// </summary>
        public ProfileCard GetProfileCard(int classId, string cardName)
        {
            ProfileCard retCard = null;
            for (int i = 0; i < AllCards.Count; i++)
            {
                if (AllCards[i].ClassId == classId && AllCards[i].ScreenName == cardName)
                {
                    retCard = AllCards[i];
                    break;
                }
            }
            return retCard;
        }

        /// <summary>
        /// Builds a pre-processed image cache from raw ProfileCard Card data (via the Stored Procedures).
        /// This avoids the need for a database query per .NET ProfileCard when building them, instead just passing a reference to an instance of this cache in each one.
        /// </summary>
        /// <param name="goPcData">ArrayList of HashTables (List of column name and cell value), from the stored procedure Go_LoadToolBar</param>
        /// <param name="goIcons">Stored procedure Go_LoadIcons</param>
        public static Dictionary<int, ProfileCardImageCache> FindImagesToCache(
            ClassManager clsManager,
            ArrayList goPcData,
            Dictionary<string, Dictionary<int, string>> goIcons)
        {
            //This is needed to collate all of the control data
            Dictionary<int, List<Hashtable>> classControls = new Dictionary<int, List<Hashtable>>();
            // First pass: bucket the raw control rows by class id so the second pass can visit
            // each class once. Null rows and rows without CLASS_ID are skipped.
            foreach (Hashtable entry in goPcData)
            {
                if (entry != null && entry.ContainsKey("CLASS_ID"))
                {
                    // A null CLASS_ID becomes "0" and is dropped by the check below, as are
                    // negative ids; a non-numeric value makes int.Parse throw and aborts the whole
                    // method.
                    int classId = int.Parse(entry["CLASS_ID"]?.ToString() ?? "0");
                    if (classId > 0)
                    {
                        List<Hashtable> clsControls;
                        // Creates the bucket on the first row seen for a class; rows keep their
                        // input order inside it.
                        if (classControls.TryGetValue(classId, out clsControls) == false)
                        {
                            clsControls = new List<Hashtable>();
                            classControls.Add(classId, clsControls);
                        }
                        clsControls.Add(entry);
                    }
                }
            }

            //Now find all unique images/classes that need caching for a microwork class
            Dictionary<int, ProfileCardImageCache> retCaches = new Dictionary<int, ProfileCardImageCache>();
            // Second pass, one cache per class that had rows. A class id the ClassManager cannot
            // resolve gets no cache, so BuildProfileCards leaves ImageCache unset on that class's
            // cards.
            foreach (var clsEntry in classControls.Keys)
            {
                var cls = clsManager.GetClass(clsEntry);
                if (cls != null)
                {
                    if (retCaches.ContainsKey(clsEntry) == false)
                    {
                        // The cache is registered before it is filled, so a class with no images
                        // and no lookups still comes back with an empty cache.
                        var cache = new ProfileCardImageCache();
                        retCaches.Add(clsEntry, cache);

                        // Both lists dedupe within the current class only; the same image or
                        // lookup used by two classes appears in both caches. cachedImages holds
                        // upper-cased names while the cache item keeps the original spelling, so
                        // "Logo.png" followed by "LOGO.PNG" yields one item named "Logo.png".
                        List<string> cachedImages = new List<string>();
                        List<int> cachedLookups = new List<int>();

                        //Go through all card contols to file-reference ones
                        foreach (var entry in classControls[clsEntry])
                        {
                            // Rows lacking CONTROL_TYPE take part in neither the image step nor
                            // the lookup step, even when they carry IMAGE_FILE.
                            if (entry.ContainsKey("CONTROL_TYPE"))
                            {
                                int contType = Convert.ToInt32(entry["CONTROL_TYPE"]);
                                if (entry.ContainsKey("IMAGE_FILE") && entry.ContainsKey("CONTROL_ID"))
                                {
                                    var imgName = entry["IMAGE_FILE"]?.ToString() ?? "";

                                    // Blank or whitespace image names are skipped, and a repeated
                                    // name, compared case-insensitively, adds nothing.
                                    if (string.IsNullOrWhiteSpace(imgName) == false && cachedImages.Contains(imgName.ToUpper()) == false)
                                    {
                                        cachedImages.Add(imgName.ToUpper());

                                        // The icon map is keyed by "CTRL" plus the control id,
                                        // e.g. control 42 gives "CTRL42", and the SVG text is
                                        // taken from inner key 1; if either is missing SvgName
                                        // stays null. Only the first control that uses a given
                                        // image supplies its SVG.
                                        int controlId = Convert.ToInt32(entry["CONTROL_ID"]);
                                        string svgName = null;
                                        if (goIcons.ContainsKey("CTRL" + controlId.ToString()))
                                        {
                                            if (goIcons["CTRL" + controlId.ToString()].TryGetValue(1, out var svgText))
                                            {
                                                svgName = svgText;
                                            }
                                        }

                                        var icon = new ImageCacheItem { IconName = imgName, SvgName = svgName };
                                        // Images is only given a new list while it is still null,
                                        // so a class that never reaches this line leaves the
                                        // property as the cache was constructed.
                                        cache.Images ??= new List<ImageCacheItem>();
                                        cache.Images.Add(icon);
                                    }
                                }

                                //Number format references lookup columns now too
                                if (contType == 24 && entry.ContainsKey("NUMBER_FORMAT"))
                                {
                                    string lookupClassName = entry["NUMBER_FORMAT"]?.ToString() ?? "";
                                    var lookupCls = clsManager.GetClassByClassName(lookupClassName);
                                    // cachedLookups is shared with the column scan below, so a
                                    // lookup class reached both through a control and through a
                                    // column is cached once.
                                    if (lookupCls != null && cachedLookups.Contains(lookupCls.Id) == false)
                                    {
                                        cachedLookups.Add(lookupCls.Id);
                                        var lookup = new LookupCacheItem { LookupClassId = lookupCls.Id };
                                        cache.Lookups ??= new List<LookupCacheItem>();
                                        cache.Lookups.Add(lookup);
                                    }
                                }
                            }
                        }

                        //Now find all Class columns that are lookup tables
                        var clsCols = clsManager.GetColumns(cls);
                        // Adds every class referenced by a LookupTable column of this class
                        // through the column's RefClassId, skipping ids that resolve to nothing or
                        // were already collected.
                        foreach (var col in clsCols)
                        {
                            var colType = col.GetColumnType();
                            if (colType == AttributeType.LookupTable)
                            {
                                var lookupCls = clsManager.GetClass(col.RefClassId);
                                if (lookupCls != null && cachedLookups.Contains(lookupCls.Id) == false)
                                {
                                    cachedLookups.Add(lookupCls.Id);
                                    var lookup = new LookupCacheItem { LookupClassId = lookupCls.Id };
                                    cache.Lookups ??= new List<LookupCacheItem>();
                                    cache.Lookups.Add(lookup);
                                }
                            }
                        }
                    }

                }
            }

            // Keys are only class ids that had at least one row and that resolve in the
            // ClassManager.
            return retCaches;
        }

        /// <summary>
        /// Builds a complete PcManager from the raw row sets. The pass order matters: generic data,
        /// user groups and rights are indexed first because every control row reads them; controls
        /// must exist before cards can take them; and option rows come last because they are
        /// written onto finished cards found through GetProfileCards. Besides the returned manager,
        /// the method writes DisplayNameByClass, DisplayName, NumberFormatByClass, HasLabelByClass
        /// and HasRefControlIdByClass on ClassColumn objects obtained from clsManager.
        /// </summary>
        public static PcManager BuildProfileCards(ClassManager clsManager,
            LanguageData dtaData,
            ArrayList goPCData,
            ArrayList goPCOptions,
            ArrayList goPCTabs,
            ArrayList goPCModes,
            ArrayList goPcRights,
            ArrayList goUserGroups,
            ArrayList goGeneric,
            Dictionary<string, Dictionary<int, string>> goIcons,
            Dictionary<int, ProfileCardImageCache> imagesToCache)
        {
            // Controls grouped by class id, then SCREEN_NAME (later matched against the mode
            // NAME), then MULTI_TAB tab number, then the controls of that tab in row order.
            Dictionary<int, Dictionary<string, Dictionary<int, List<PcControl>>>> tempPcCards = new Dictionary<int, Dictionary<string, Dictionary<int, List<PcControl>>>>();
            // Raw right rows grouped by class id, then control id, and read by BuildControlRight
            // once per control.
            Dictionary<int, Dictionary<int, List<Hashtable>>> pcRights = new Dictionary<int, Dictionary<int, List<Hashtable>>>();

            //LstUserGroups[groupId] = groupName;
            Dictionary<int, string> lstUserGroups = new Dictionary<int, string>();
            // Generic data by GO_ID, used to expand the GO_GENERIC and GO_GENERICEXIT references
            // of controls.
            Dictionary<string, string> goGenericData = new Dictionary<string, string>();

            // Track the tab with the smallest Z_POS for each (ColumnName, ClassId) pair so that
            // the GridNumberFormat assigned to ClassColumn.NumberFormatByClass belongs to the same
            // tab as the caption assigned to ClassColumn.DisplayNameByClass.
            var displayNameBestTab = new Dictionary<(ClassColumn col, int classId), (int multiTab, int ctrlId)>();

            // For each GO_ID the value comes from GO_GEN_DATA decoded as UTF-8 when that yields
            // text, otherwise from GO_VALUE; TryAdd keeps the first row for a duplicate GO_ID and
            // silently drops later ones.
            for (int i = 0; i < goGeneric.Count; i++)
            {
                var entry = (Hashtable)goGeneric[i];
                if (entry != null && entry.ContainsKey("GO_ID"))
                {
                    var goId = entry["GO_ID"].ToString();
                    string goValue = string.Empty;
                    if (entry.ContainsKey("GO_GEN_DATA"))
                    {
                        // The "as" cast leaves genData null when the cell is not a byte array, for
                        // example DBNull, so such rows fall back to GO_VALUE.
                        var genData = entry["GO_GEN_DATA"] as byte[];
                        if (genData != null)
                        {
                            // Any exception while decoding is swallowed and leaves goValue empty,
                            // which also sends the row to the GO_VALUE fallback.
                            try { goValue = System.Text.Encoding.UTF8.GetString(genData); } catch { }
                        }
                    }
                    if (string.IsNullOrEmpty(goValue) && entry.ContainsKey("GO_VALUE"))
                    {
                        goValue = entry["GO_VALUE"].ToString();
                    }
                    goGenericData.TryAdd(goId, goValue);
                }
            }

            // Maps group OBJECT_ID to GROUP_NAME; the first name seen for an id wins and a null
            // name becomes an empty string. Every group in this map later receives a right set on
            // every control.
            for (int i = 0; i < goUserGroups.Count; i++)
            {
                var entry = (Hashtable)goUserGroups[i];

                if (entry != null)
                {
                    if (entry.ContainsKey("OBJECT_ID") && entry.ContainsKey("GROUP_NAME"))
                    {
                        int objectId = Convert.ToInt32(entry["OBJECT_ID"]);
                        if (lstUserGroups.ContainsKey(objectId) == false)
                        {
                            lstUserGroups.Add(objectId, entry["GROUP_NAME"]?.ToString() ?? string.Empty);
                        }
                    }
                }
            }

            // Right rows are stored unchanged and in input order; several rows for the same class
            // and control are all kept.
            for (int i = 0; i < goPcRights.Count; i++)
            {
                var entry = (Hashtable)goPcRights[i];

                if (entry != null)
                {
                    if (entry.ContainsKey("CONTROL_ID") && entry.ContainsKey("CLASS_ID"))
                    {
                        int controlId = Convert.ToInt32(entry["CONTROL_ID"]);
                        int classId = Convert.ToInt32(entry["CLASS_ID"]);

                        //Get the next level storage (the hashtables are to make the following found queries faster)
                        Dictionary<int, List<Hashtable>> classRightList;
                        if (pcRights.ContainsKey(classId))
                        {
                            classRightList = pcRights[classId];
                        }
                        else
                        {
                            classRightList = new Dictionary<int, List<Hashtable>>();
                            pcRights.Add(classId, classRightList);
                        }

                        //Find the collection of rights based on this control 
                        List<Hashtable> pcRightList;
                        if (classRightList.ContainsKey(controlId))
                        {
                            pcRightList = classRightList[controlId];
                        }
                        else
                        {
                            pcRightList = new List<Hashtable>();
                            classRightList.Add(controlId, pcRightList);
                        }

                        //Simply store the entry raw ready to be used in 'BuildControlRight'
                        pcRightList.Add(entry);
                    }

                }


            }


            // Main pass, one PcControl per row. Rows missing any of CONTROL_ID, CLASS_ID,
            // SCREEN_NAME or MULTI_TAB are dropped; every other column is optional and, when
            // absent, leaves the PcControl default.
            for (int i = 0; i < goPCData.Count; i++)
            {
                var entry = (Hashtable)goPCData[i];

                if (entry != null)
                {
                    if (entry.ContainsKey("CONTROL_ID") && entry.ContainsKey("CLASS_ID") && entry.ContainsKey("SCREEN_NAME") && entry.ContainsKey("MULTI_TAB"))
                    {
                        // Convert.ToInt32 turns a null cell into 0, so such a control is grouped
                        // under id, class or tab 0; DBNull or non-numeric text throws.
                        int controlId = Convert.ToInt32(entry["CONTROL_ID"]);
                        int classId = Convert.ToInt32(entry["CLASS_ID"]);
                        string screenName = entry["SCREEN_NAME"]?.ToString() ?? string.Empty;
                        int multiTab = Convert.ToInt32(entry["MULTI_TAB"]);

                        string usrImgFile = null;
                        // Same "CTRL" plus control id lookup as in FindImagesToCache; the SVG text
                        // found here replaces ImageFile once all columns have been read.
                        if (goIcons.ContainsKey("CTRL" + controlId.ToString()))
                        {
                            if (goIcons["CTRL" + controlId.ToString()].TryGetValue(1, out var svgText))
                            {
                                usrImgFile = svgText;
                            }
                        }

                        // The three nested lookups create each grouping level on first use, so the
                        // first row of a new class, screen name or tab builds the path down to its
                        // control list.
                        Dictionary<string, Dictionary<int, List<PcControl>>> tempClassCards;
                        if (tempPcCards.ContainsKey(classId))
                        {
                            tempClassCards = tempPcCards[classId];
                        }
                        else
                        {
                            tempClassCards = new Dictionary<string, Dictionary<int, List<PcControl>>>();
                            tempPcCards.Add(classId, tempClassCards);
                        }

                        Dictionary<int, List<PcControl>> tempCardModes;
                        if (tempClassCards.ContainsKey(screenName))
                        {
                            tempCardModes = tempClassCards[screenName];
                        }
                        else
                        {
                            tempCardModes = new Dictionary<int, List<PcControl>>();
                            tempClassCards.Add(screenName, tempCardModes);
                        }

                        List<PcControl> tempCardTabs;
                        if (tempCardModes.ContainsKey(multiTab))
                        {
                            tempCardTabs = tempCardModes[multiTab];
                        }
                        else
                        {
                            tempCardTabs = new List<PcControl>();
                            tempCardModes.Add(multiTab, tempCardTabs);
                        }

                        var control = new PcControl();
                        control.Id = controlId;
                        // Numeric columns here all go through Convert.ToInt32, which gives 0 for a
                        // null cell and throws on DBNull or text that is not a number.
                        if (entry.ContainsKey("CONTROL_TYPE"))
                        {
                            control.Type = Convert.ToInt32(entry["CONTROL_TYPE"]);
                        }
                        if (entry.ContainsKey("TOP_POS"))
                        {
                            control.Top = Convert.ToInt32(entry["TOP_POS"]);
                        }
                        if (entry.ContainsKey("LEFT_POS"))
                        {
                            control.Left = Convert.ToInt32(entry["LEFT_POS"]);
                        }
                        if (entry.ContainsKey("Z_POS"))
                        {
                            control.ZPos = Convert.ToInt32(entry["Z_POS"]);
                        }
                        if (entry.ContainsKey("WIDTH"))
                        {
                            control.Width = Convert.ToInt32(entry["WIDTH"]);
                        }
                        if (entry.ContainsKey("HEIGHT"))
                        {
                            control.Height = Convert.ToInt32(entry["HEIGHT"]);
                        }
                        if (entry.ContainsKey("COLOR"))
                        {
                            control.Color = Convert.ToInt32(entry["COLOR"]);
                        }
                        if (entry.ContainsKey("FONT"))
                        {
                            // Text columns turn a null cell into an empty string.
                            control.Font = entry["FONT"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("CAPTION"))
                        {
                            control.Caption = entry["CAPTION"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("ON_ENTER"))
                        {
                            control.OnEnter = entry["ON_ENTER"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("ON_EXIT"))
                        {
                            control.OnExit = entry["ON_EXIT"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("IMAGE_FILE"))
                        {
                            control.ImageFile = entry["IMAGE_FILE"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("MASK"))
                        {
                            control.Mask = entry["MASK"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("HINT"))
                        {
                            control.Hint = entry["HINT"]?.ToString() ?? string.Empty;
                        }

                        //Get hints from language data    
                        var cvLang = dtaData.GetLanguageItem(9, "ToolTip" + controlId.ToString());
                        if (cvLang != null && cvLang.HasText())
                        {
                            control.Hint = cvLang.GetText();
                        }


                        if (entry.ContainsKey("COL_NAME"))
                        {
                            // Unlike the other text columns, a null COL_NAME stays null; the
                            // column branch further down treats null, blank and "None" alike.
                            control.ColumnName = entry["COL_NAME"]?.ToString();
                        }
                        if (entry.ContainsKey("TAB_ORDER"))
                        {
                            control.TabOrder = Convert.ToInt32(entry["TAB_ORDER"]);
                        }
                        if (entry.ContainsKey("PROJECTION_ID"))
                        {
                            control.ProjectionId = Convert.ToInt32(entry["PROJECTION_ID"]);
                        }
                        if (entry.ContainsKey("TEXT_ALIGN"))
                        {
                            control.TextAlign = Convert.ToInt32(entry["TEXT_ALIGN"]);
                        }
                        if (entry.ContainsKey("DATETIME_FORMAT"))
                        {
                            control.DateTimeFormat = Convert.ToInt32(entry["DATETIME_FORMAT"]);
                        }
                        if (entry.ContainsKey("NUMBER_FORMAT"))
                        {
                            control.NumberFormat = entry["NUMBER_FORMAT"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("ICON_ALIGN"))
                        {
                            control.IconAlign = Convert.ToInt32(entry["ICON_ALIGN"]);
                        }
                        if (entry.ContainsKey("BORDER_STYLE"))
                        {
                            control.BorderStyle = Convert.ToInt32(entry["BORDER_STYLE"]);
                        }
                        if (entry.ContainsKey("BORDER_LINE"))
                        {
                            control.BorderLine = Convert.ToInt32(entry["BORDER_LINE"]);
                        }
                        if (entry.ContainsKey("HELPFILE"))
                        {
                            control.HelpFile = entry["HELPFILE"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("HELPKEYWORD"))
                        {
                            control.HelpKeyWord = entry["HELPKEYWORD"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("FILTER_ID"))
                        {
                            control.FilterId = Convert.ToInt32(entry["FILTER_ID"]);
                        }
                        if (entry.ContainsKey("HELPNAVIGATION"))
                        {
                            control.HelpNavigation = Convert.ToInt32(entry["HELPNAVIGATION"]);
                        }
                        if (entry.ContainsKey("CHARACTERCASING"))
                        {
                            control.CharacterCasing = Convert.ToInt32(entry["CHARACTERCASING"]);
                        }
                        if (entry.ContainsKey("NUMERIC"))
                        {
                            control.Numeric = Convert.ToInt32(entry["NUMERIC"]);
                        }
                        if (entry.ContainsKey("MULTILINE"))
                        {
                            control.Multiline = Convert.ToInt32(entry["MULTILINE"]);
                        }
                        if (entry.ContainsKey("GO_REGEX"))
                        {
                            control.Regex = entry["GO_REGEX"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_REGEXERR"))
                        {
                            control.RegexErr = entry["GO_REGEXERR"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_VAULT"))
                        {
                            control.Vault = entry["GO_VAULT"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_SHOWWORD"))
                        {
                            control.ShowWord = entry["GO_SHOWWORD"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_DSPFILE"))
                        {
                            control.DisplayFile = entry["GO_DSPFILE"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("READ_ONLY"))
                        {
                            control.ReadOnly = Convert.ToInt32(entry["READ_ONLY"]);
                        }
                        if (entry.ContainsKey("GO_GENERIC"))
                        {
                            // GenericEnter starts as the raw GO_ID reference; when goGenericData
                            // knows it, the data is appended after a "|". Example: reference "G7"
                            // with data "OPENVIEW|a|b|c|1|x|#1A2B3C" becomes
                            // "G7|OPENVIEW|a|b|c|1|x|#1A2B3C".
                            control.GenericEnter = entry["GO_GENERIC"].ToString();
                            if (string.IsNullOrEmpty(control.GenericEnter) == false && goGenericData.TryGetValue(control.GenericEnter, out string genericDataOnEnter))
                            {
                                control.GenericEnter = control.GenericEnter + "|" + genericDataOnEnter;

                                // Only the generic data is split, so index 0 is its first field,
                                // not the reference. In the example above there are 7 parts, part
                                // 0 upper-cased is "OPENVIEW" and part 4 is "1", so
                                // ExecGenericOnDisplay is set; data with fewer than 5 parts leaves
                                // it untouched.
                                string[] enterParts = genericDataOnEnter.Split("|");
                                if (enterParts.Length >= 5 && enterParts[0].ToUpper() == "OPENVIEW" && enterParts[4].ToUpper() == "1")
                                {
                                    control.ExecGenericOnDisplay = true;
                                    // A seventh part becomes ViewCountColor only if it is exactly
                                    // "#" followed by six hex digits, so "#1A2B3C" is taken while
                                    // "#ABC", "1A2B3C" or a value with a trailing space leave the
                                    // color unset.
                                    if (enterParts.Length >= 7 && Regex.IsMatch(enterParts[6], @"\A#[0-9A-Fa-f]{6}\z"))
                                    {
                                        control.ViewCountColor = enterParts[6];
                                    }
                                }
                            }

                        }
                        if (entry.ContainsKey("GO_UNIQUE_FIELD"))
                        {
                            control.UniqueField = entry["GO_UNIQUE_FIELD"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_UNIQUE_FIELD_OP"))
                        {
                            control.UniqueFieldOperator = entry["GO_UNIQUE_FIELD_OP"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_HOP_NEXT"))
                        {
                            control.HopNext = entry["GO_HOP_NEXT"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_GENERICEXIT"))
                        {
                            // Exit references are expanded the same way as enter references, but
                            // their data is not parsed for display flags.
                            control.GenericExit = entry["GO_GENERICEXIT"].ToString();
                            if (string.IsNullOrEmpty(control.GenericExit) == false && goGenericData.TryGetValue(control.GenericExit, out string genericDataOnExit))
                            {
                                control.GenericExit = control.GenericExit + "|" + genericDataOnExit;
                            }
                        }
                        if (entry.ContainsKey("GO_UNIQUE_NULL"))
                        {
                            control.UniqueNull = entry["GO_UNIQUE_NULL"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_SEARCHMODE"))
                        {
                            control.SearchMode = entry["GO_SEARCHMODE"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_REGEXREPLACE"))
                        {
                            control.RegexReplace = entry["GO_REGEXREPLACE"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_COUNT_SEQUENCE"))
                        {
                            control.CountSequence = entry["GO_COUNT_SEQUENCE"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_REGION"))
                        {
                            control.Region = entry["GO_REGION"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_SPELLCHECK"))
                        {
                            control.Spellcheck = entry["GO_SPELLCHECK"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_MATH"))
                        {
                            control.Math = entry["GO_MATH"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_REF_CONTROL_ID"))
                        {
                            // TryParse leaves RefControlId unchanged for null, empty or
                            // non-numeric text instead of throwing; a value above zero later sets
                            // HasRefControlIdByClass.
                            if (Int32.TryParse(entry["GO_REF_CONTROL_ID"]?.ToString(), out int refControlId))
                                control.RefControlId = refControlId;
                        }
                        if (entry.ContainsKey("GO_FORMULA"))
                        {
                            control.Formula = Convert.ToInt32(entry["GO_FORMULA"]);
                        }
                        if (entry.ContainsKey("GO_READONLY_TEXT"))
                        {
                            control.ReadOnlyText = entry["GO_READONLY_TEXT"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_REPLACE"))
                        {
                            control.Replace = Convert.ToInt32(entry["GO_REPLACE"]);
                        }
                        if (entry.ContainsKey("GO_SHAPE"))
                        {
                            control.Shape = entry["GO_SHAPE"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_POS_OFFSET"))
                        {
                            control.PosOffset = entry["GO_POS_OFFSET"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_ACTION_MENU"))
                        {
                            control.ActionMenu = Convert.ToInt32(entry["GO_ACTION_MENU"]);
                        }
                        if (entry.ContainsKey("GO_SHOWBROWSER"))
                        {
                            control.ShowBrowser = Convert.ToInt32(entry["GO_SHOWBROWSER"]);
                        }
                        if (entry.ContainsKey("GO_PROJECTION"))
                        {
                            control.Projection = entry["GO_PROJECTION"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_COLUMN_LENGTH"))
                        {
                            control.ColumnLength = Convert.ToInt32(entry["GO_COLUMN_LENGTH"]);
                        }
                        if (entry.ContainsKey("GO_LOGIC"))
                        {
                            control.Logic = entry["GO_LOGIC"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_LOGICMSG"))
                        {
                            control.LogicMessage = entry["GO_LOGICMSG"]?.ToString() ?? string.Empty;
                        }
                        if (entry.ContainsKey("GO_SHOWBUTTON"))
                        {
                            control.ShowButton = Convert.ToInt32(entry["GO_SHOWBUTTON"]);
                        }
                        if (entry.ContainsKey("GO_TOOLBARDSP"))
                        {
                            control.ToolBarDisplay = Convert.ToInt32(entry["GO_TOOLBARDSP"]);
                        }

                        // Runs after IMAGE_FILE was read, so an SVG from the icon map wins over
                        // the database image name.
                        if (!string.IsNullOrEmpty(usrImgFile))
                        {
                            control.ImageFile = usrImgFile;
                        }

                        // Rights are attached before the class check, so a control whose class
                        // cannot be resolved still gets a right set for every user group.
                        BuildControlRight(classId, pcRights, lstUserGroups, control);

                        Class cls = clsManager.GetClass(classId);
                        if (cls != null)
                        {
                            // Controls bound to a column the class really has get their caption
                            // and column flags here. A column name the class does not have falls
                            // through with no caption change, and only a missing, blank or "None"
                            // name reaches the non-column branch.
                            if (string.IsNullOrWhiteSpace(control.ColumnName) == false && control.ColumnName != "None")
                            {
                                if (clsManager.HasColumn(cls, control.ColumnName))
                                {
                                    // The language key is "COL", the class id, ".", and the column
                                    // name, e.g. class 5 with column AMOUNT gives "COL5.AMOUNT".
                                    var cvNameLang = dtaData.GetLanguageItem(9, "COL" + cls.Id.ToString() + "." + control.ColumnName);

                                    var cvCol = clsManager.GetColumn(cls, control.ColumnName);
                                    // Track the GridNumberFormat from the tab with the smallest Z_POS (= active/first tab)
                                    // so that it belongs to the same tab as the caption tracked in the loop below.
                                    if (cvCol != null && NumberFormatHelper.IsGridNumberFormat(control.NumberFormat, control.Type))
                                    {
                                        var tabKey = (cvCol, cls.Id);
                                        // Keeps the lowest tab, then the lowest control id on that
                                        // tab, whatever the row order. Example for one column in
                                        // class 5: rows (tab 2, control 30), (tab 1, control 40),
                                        // (tab 1, control 12) store tab 2, then tab 1 because 1 <
                                        // 2, then control 12 because 12 < 40, so the final format
                                        // is control 12's.
                                        if (!displayNameBestTab.TryGetValue(tabKey, out var prevBest) ||
                                            multiTab < prevBest.multiTab ||
                                            (multiTab == prevBest.multiTab && controlId < prevBest.ctrlId))
                                        {
                                            displayNameBestTab[tabKey] = (multiTab, controlId);
                                            // Stored trimmed; only controls whose NumberFormat and
                                            // Type pass IsGridNumberFormat compete for this slot.
                                            cvCol.NumberFormatByClass[cls.Id] = control.NumberFormat.Trim();
                                        }
                                    }

                                    if (cvNameLang != null)
                                    {
                                        //Set the caption on the class column for quick lookup by the system (e.g. For list views, popup medit labels etc.)
                                        //note: This isn't perfect yet, as class columns can belong to any number of related classes, and thus 'caption' may need to differ per class
                                        //      for now, set it on the class duplicate at the PC update stage, but this may need a per Class column caption solution.                                        
                                        control.Caption = cvNameLang.GetText();
                                        // Per class only the first caption in row order is kept,
                                        // unlike the number format above. DisplayName is
                                        // overwritten each time a further class adds its caption,
                                        // so it ends up holding the caption of the last class to
                                        // do so.
                                        if (cvCol != null && cvCol.DisplayNameByClass.ContainsKey(cls.Id) == false)
                                        {
                                            cvCol.DisplayNameByClass.Add(cls.Id, cvNameLang.GetText());
                                            cvCol.DisplayName = cvNameLang.GetText(); //Set the legacy ClassColumn DisplayName, for code compatibility and returned from stored procedures
                                        }
                                    }

                                    //Add HasLabel data to the underlying Class Column data too, coming from the Pc Data
                                    if (cvCol != null && cvCol.HasLabelByClass.ContainsKey(cls.Id) == false)
                                    {
                                        // && binds tighter than ||, so this reads as: type 1 or 4
                                        // with a language caption, or type 14 with or without one.
                                        // Only true is ever stored; a class with no qualifying
                                        // control has no entry at all.
                                        if ((control.Type == 1 || control.Type == 4) && cvNameLang != null || control.Type == 14)
                                        {
                                            cvCol.HasLabelByClass.Add(cls.Id, true);
                                        }
                                    }


                                    // Like the label flag, only true is stored, once per class,
                                    // when any control on the column references another control.
                                    if (cvCol != null && control.RefControlId > 0 && cvCol.HasRefControlIdByClass.ContainsKey(cls.Id) == false)
                                    {
                                        cvCol.HasRefControlIdByClass.Add(cls.Id, true);
                                    }
                                }
                            }
                            else //non-column based control
                            {
                                // Controls without a column take their caption from the language
                                // item keyed by the bare control id, e.g. "42"; without one the
                                // CAPTION column stays.
                                var cvNameLang = dtaData.GetLanguageItem(9, control.Id.ToString());
                                if (cvNameLang != null)
                                {
                                    control.Caption = cvNameLang.GetText();

                                }
                            }
                        }

                        // The control joins its tab's list even when the class or column could not
                        // be resolved.
                        tempCardTabs.Add(control);
                    }

                }


            }

            //Collate the tab data
            Dictionary<int, Dictionary<string, Dictionary<int, List<System.Collections.Hashtable>>>> dicTabs = new Dictionary<int, Dictionary<string, Dictionary<int, List<System.Collections.Hashtable>>>>();
            // Tab rows grouped by class id, then tab NAME, then TAB_ORDER. When pages are built,
            // NAME is matched against the controls' SCREEN_NAME and TAB_ORDER against their
            // MULTI_TAB, so a tab row describes one tab number of one screen.
            for (int i = 0; i < goPCTabs.Count; i++)
            {
                var entry = (Hashtable)goPCTabs[i];
                if (entry != null)
                {
                    if (entry.ContainsKey("CLASS_ID") && entry.ContainsKey("TAB_ORDER") && entry.ContainsKey("NAME"))
                    {
                        // A null cell falls back to 0 here; non-numeric text makes int.Parse
                        // throw.
                        int classId = int.Parse(entry["CLASS_ID"]?.ToString() ?? "0");
                        int tabOrder = int.Parse(entry["TAB_ORDER"]?.ToString() ?? "0");
                        string tabName = entry["NAME"]?.ToString() ?? string.Empty;

                        Dictionary<string, Dictionary<int, System.Collections.Generic.List<Hashtable>>>  tempClsTabs;
                        if (dicTabs.ContainsKey(classId))
                        {
                            tempClsTabs = dicTabs[classId];
                        }
                        else
                        {
                            tempClsTabs = new Dictionary<string, Dictionary<int, System.Collections.Generic.List<Hashtable>>>();
                            dicTabs.Add(classId, tempClsTabs);
                        }

                        Dictionary<int, List<System.Collections.Hashtable>> tabParent;
                        if (tempClsTabs.ContainsKey(tabName))
                        {
                            tabParent = tempClsTabs[tabName];
                        }
                        else
                        {
                            tabParent = new Dictionary<int, List<System.Collections.Hashtable>>();
                            tempClsTabs.Add(tabName, tabParent);
                        }

                        List<Hashtable> tabList;
                        if (tabParent.ContainsKey(tabOrder))
                        {
                            tabList = tabParent[tabOrder];
                        }
                        else
                        {
                            tabList = new List<Hashtable>();
                            tabParent.Add(tabOrder, tabList);
                        }
                        tabList.Add(entry);

                    }

                }

            }

            //Create the ProfileCards now
            PcManager pcMan = new PcManager();
            // Cards are built in AllClasses order and, within a class, in goPCModes row order;
            // classes without control rows are skipped.
            for (int i = 0; i < clsManager.AllClasses.Count; i++)
            {
                var cls = clsManager.AllClasses[i];
                if (tempPcCards.ContainsKey(cls.Id))
                {

                    var clsCards = tempPcCards[cls.Id];
                    // Every mode row is tried for every class; a mode becomes a card only when the
                    // class has controls whose SCREEN_NAME equals the mode NAME.
                    for (int j = 0; j < goPCModes.Count; j++)
                    {
                        var cardHash = (Hashtable)goPCModes[j];
                        if (cardHash != null && cardHash.ContainsKey("NAME"))
                        {
                            string cardMode = cardHash["NAME"]?.ToString() ?? string.Empty;
                            string cardDesc = string.Empty;
                            if (cardHash.ContainsKey("DESCRIPTION"))
                            {
                                cardDesc = cardHash["DESCRIPTION"]?.ToString() ?? string.Empty;
                            }
                            //Make the card if there are tabs for the mode
                            if (clsCards.ContainsKey(cardMode))
                            {
                                ProfileCard pc = new ProfileCard();
                                pc.ClassId = cls.Id;
                                // The card is named after the mode DESCRIPTION, empty when that
                                // column is missing, and this is the name GetProfileCard later
                                // matches.
                                pc.ScreenName = cardDesc;
                                // All cards of one class share the same cache instance from
                                // FindImagesToCache.
                                if (imagesToCache.TryGetValue(cls.Id, out ProfileCardImageCache imgCache))
                                {
                                    pc.ImageCache = imgCache;
                                }

                                var cardData = clsCards[cardMode];
                                // Tab numbers are sorted ascending so pages are added in tab
                                // order, e.g. MULTI_TAB keys {3, 1, 2} give pages 1, 2, 3.
                                var cardModes = cardData.Keys.ToList();
                                cardModes.Sort();
                                for (int k = 0; k < cardModes.Count; k++)
                                {
                                    // A page object is created for every tab number, but it only
                                    // joins the card when a tab row exists for this class, mode
                                    // and number; otherwise the page and its controls are left out
                                    // of the card.
                                    PcTabPage page = new PcTabPage();
                                    var tabControls = cardData[cardModes[k]];

                                    //Make sure that we have tab data FIRST (this allows us to make groups later not being aesthetically shown)                                        
                                    if (dicTabs.ContainsKey(cls.Id))
                                    {
                                        var clsTabs = dicTabs[cls.Id];
                                        if (clsTabs.ContainsKey(cardMode))
                                        {
                                            var cardTabs = clsTabs[cardMode];
                                            if (cardTabs.ContainsKey(cardModes[k]))
                                            {
                                                var trueTabs = cardTabs[cardModes[k]];
                                                //Check the presence of a true database tab (e.g. tab order = 1, not 0)
                                                //Tabs without database entry cause issues
                                                if (trueTabs.Count > 0)
                                                {
                                                    pc.TabPages.Add(page);
                                                    // With several tab rows for the same key, only the
                                                    // first supplies the page data.
                                                    var tabEntry = trueTabs[0];

                                                    // page.Controls becomes the same list object as
                                                    // tabControls, so the sort below also orders the
                                                    // page's controls.
                                                    if (cardData.ContainsKey(cardModes[k]))
                                                    {
                                                        page.Controls = cardData[cardModes[k]];
                                                    }
                                                    if (tabEntry.ContainsKey("TAB_ORDER"))
                                                    {
                                                        // Parsed from the same TAB_ORDER text that produced
                                                        // the dictionary key, so Order equals the tab number
                                                        // cardModes[k].
                                                        page.Order = int.Parse(tabEntry["TAB_ORDER"]?.ToString() ?? "0");
                                                    }
                                                    if (tabEntry.ContainsKey("TAB_DESCRIPTION"))
                                                    {
                                                        page.Description = tabEntry["TAB_DESCRIPTION"]?.ToString() ?? string.Empty;
                                                    }
                                                    if (tabEntry.ContainsKey("TAB_TYPE"))
                                                    {
                                                        page.Type = int.Parse(tabEntry["TAB_TYPE"]?.ToString() ?? "0");
                                                    }
                                                    if (tabEntry.ContainsKey("ON_ENTER"))
                                                    {
                                                        page.OnEnter = tabEntry["ON_ENTER"]?.ToString() ?? string.Empty;
                                                    }
                                                    if (tabEntry.ContainsKey("ON_EXIT"))
                                                    {
                                                        page.OnExit = tabEntry["ON_EXIT"]?.ToString() ?? string.Empty;
                                                    }
                                                    if (tabEntry.ContainsKey("HELPFILE"))
                                                    {
                                                        page.HelpFile = tabEntry["HELPFILE"]?.ToString() ?? string.Empty;
                                                    }
                                                    if (tabEntry.ContainsKey("HELPKEYWORD"))
                                                    {
                                                        page.HelpKeyWord = tabEntry["HELPKEYWORD"]?.ToString() ?? string.Empty;
                                                    }
                                                    if (tabEntry.ContainsKey("HELPNAVIGATION"))
                                                    {
                                                        page.HelpNavigation = tabEntry["HELPNAVIGATION"]?.ToString() ?? string.Empty;
                                                    }


                                                    // A language caption keyed by class id, "TabPage"
                                                    // and tab number, e.g. "5TabPage2", replaces
                                                    // TAB_DESCRIPTION.
                                                    var cvTabNameLang = dtaData.GetLanguageItem(9, cls.Id.ToString() + "TabPage" + cardModes[k].ToString());
                                                    if (cvTabNameLang != null)
                                                    {
                                                        page.Description = cvTabNameLang.GetText();
                                                    }
                                                    
                                                }
                                            }
                                        }
                                    }


                                    //Sort so that frames are always before other controls   
                                    try
                                    {
                                        // Order: type 20 controls first, type 7 controls last, and
                                        // within each group descending ZPos, e.g. ZPos 3, 9, 5
                                        // become 9, 5, 3; two controls of the same special type
                                        // fall through to the ZPos rule. List.Sort is not stable,
                                        // so controls with equal ZPos may come out in any order,
                                        // and any exception from the sort is swallowed so the card
                                        // is still built.
                                        tabControls.Sort((x, y) =>
                                        {
                                            if (x.Type == 20 && y.Type != 20) return -1;
                                            if (x.Type != 20 && y.Type == 20) return 1;

                                            if (x.Type == 7 && y.Type != 7) return 1;
                                            if (x.Type != 7 && y.Type == 7) return -1;

                                            return x.ZPos.CompareTo(y.ZPos) * -1; //Updated to always sort in reverse Z Order, allow .NET controls to be in draw order
                                        });
                                    }
                                    catch
                                    {
                                        //keep going if sort fails
                                    }



                                }

                                // A card whose tab numbers all lacked tab rows has no pages and is
                                // discarded.
                                if (pc.TabPages.Count > 0)
                                {
                                    pcMan.AllCards.Add(pc);
                                }

                            }
                        }

                    }

                }


            }

            //Set last updated on all cards
            for (int i = 0; i < goPCOptions.Count; i++)
            {
                // Option rows stamp LAST_SAVE and the optional REVISION, LOCKED and REQUIRED onto
                // every card of their class; a later row for the same class overwrites an earlier
                // one, and a class without cards is ignored.
                var entry = (Hashtable)goPCOptions[i];

                if (entry != null)
                {
                    if (entry.ContainsKey("CLASS_ID") && entry.ContainsKey("LAST_SAVE"))
                    {
                        int classId = Convert.ToInt32(entry["CLASS_ID"]);
                        // Convert.ToDateTime gives DateTime.MinValue for a null cell and throws on
                        // text that is not a date.
                        var saveDate = Convert.ToDateTime(entry["LAST_SAVE"]);

                        // GetProfileCards returns the card objects themselves, so the assignments
                        // below change the cards held in AllCards.
                        var cards = pcMan.GetProfileCards(classId);
                        for (int j = 0; j < cards.Count; j++)
                        {
                            cards[j].LastUpdate = saveDate;
                            if (entry.ContainsKey("REVISION"))
                            {
                                cards[j].Revision = entry["REVISION"]?.ToString() ?? string.Empty;
                            }
                            if (entry.ContainsKey("LOCKED"))
                            {
                                cards[j].Locked = Convert.ToInt32(entry["LOCKED"]);
                            }
                            if (entry.ContainsKey("REQUIRED"))
                            {
                                cards[j].Required = Convert.ToInt32(entry["REQUIRED"]);
                            }
                        }
                    }

                }

            }


            return pcMan;

        }


        /// <summary>
        /// Fills pcControl.GroupRights with one PcGroupRight per known user group. Each group
        /// starts empty, collects a PcControlRight for every right row of this class and control
        /// that names it, and a group that collects nothing gets a single Editable right. Right
        /// rows for groups absent from lstUserGroups are ignored. Each call creates new
        /// PcGroupRight objects, so controls never share right sets.
        /// </summary>
        private static void BuildControlRight(int classId,
            Dictionary<int, Dictionary<int, List<System.Collections.Hashtable>>> lstPcRights,
            Dictionary<int, string> lstUserGroups,
            PcControl pcControl)
        {
            //Attempts to take raw pc right control data from Go_LoadPcRights, and build a right based on this information
            Dictionary<int, PcGroupRight> rights = new Dictionary<int, PcGroupRight>();

            //Now add all user groups as a starting point (and then alter them based on the presence of Rights)
            foreach (int groupId in lstUserGroups.Keys)
            {
                if (rights.ContainsKey(groupId) == false)
                {
                    PcGroupRight newRight = new PcGroupRight();
                    newRight.GroupId = groupId;
                    newRight.GroupName = lstUserGroups[groupId];
                    rights.Add(groupId, newRight);                    
                }
            }

            //First find the rights parent 
            if (lstPcRights.ContainsKey(classId))
            {
                Dictionary<int, List<Hashtable>> pcClsRights = lstPcRights[classId];

                //Go through the controls, where there is an entry for this control, go through the rights if there are any.
                foreach (int cntId in pcClsRights.Keys)
                {
                    // Only the key equal to this control's id is acted on, so at most one row list
                    // is processed per control.
                    if (cntId == pcControl.Id)
                    {                        
                        foreach (var right in pcClsRights[cntId])
                        {
                            // Rows without UG_OBJECT_ID, without RIGHT_TYPE, or naming a group
                            // missing from the user group list add nothing.
                            if (right.ContainsKey("UG_OBJECT_ID"))
                            {
                                int groupId = Convert.ToInt32(right["UG_OBJECT_ID"]);
                                if (right.ContainsKey("RIGHT_TYPE") && rights.ContainsKey(groupId))
                                {                                    
                                    var cvRightSet = rights[groupId];

                                    // RIGHT_TYPE must be present and numeric even when a condition
                                    // overrides it below.
                                    int rightType = Convert.ToInt32(right["RIGHT_TYPE"]);

                                    //Check if we have a special condition that overrides the normal right type
                                    string specialRightConditions = string.Empty;
                                    if (right.ContainsKey("REQU_CONDITION"))
                                    {
                                        specialRightConditions = right["REQU_CONDITION"]?.ToString() ?? string.Empty;
                                    }

                                    // A non-empty REQU_CONDITION makes the right Conditioned
                                    // whatever RIGHT_TYPE says; otherwise types 0 to 3 map to the
                                    // four right kinds and any other number adds nothing. A group
                                    // collects several rights when several rows name it.
                                    if (string.IsNullOrEmpty(specialRightConditions) == false)
                                    {
                                        PcControlRight controlRight = new PcControlRight();
                                        controlRight.Right = PcRightType.Conditioned;
                                        controlRight.Condition = specialRightConditions;
                                        cvRightSet.ControlRights.Add(controlRight);
                                    }
                                    else if (rightType == 0) //Invisible
                                    {
                                        PcControlRight controlRight = new PcControlRight();
                                        controlRight.Right = PcRightType.Invisible;
                                        cvRightSet.ControlRights.Add(controlRight);                                        
                                    }
                                    else if (rightType == 1) //Visible
                                    {
                                        PcControlRight controlRight = new PcControlRight();
                                        controlRight.Right = PcRightType.Visible;
                                        cvRightSet.ControlRights.Add(controlRight);                                        
                                    }
                                    else if (rightType == 2) //Editable
                                    {
                                        PcControlRight controlRight = new PcControlRight();
                                        controlRight.Right = PcRightType.Editable;
                                        cvRightSet.ControlRights.Add(controlRight);                                       
                                    }
                                    else if (rightType == 3) //Required
                                    {
                                        PcControlRight controlRight = new PcControlRight();
                                        controlRight.Right = PcRightType.Required;
                                        cvRightSet.ControlRights.Add(controlRight);                                       
                                    }                                                                        
                                }
                            }                            
                        }
                    }
                }            
            }

            // Every group gets a right set, even on controls with no right rows at all, where each
            // group defaults to Editable.
            foreach (int grpId in rights.Keys)
            {
                var rghSet = rights[grpId];
                // Also reached when every row for the group had an unmapped RIGHT_TYPE, so such a
                // group ends up Editable as well.
                if (rghSet.ControlRights.Count == 0)
                {
                    //Give the control editable access by default (for 'none' rights)
                    PcControlRight newRight = new PcControlRight();
                    newRight.Right = PcRightType.Editable;
                    rghSet.ControlRights.Add(newRight);                    
                }

                pcControl.GroupRights.Add(rghSet); //Happens to be in order 0..n if defined in the stored procedure
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Result list shared by the methods above: BuildProfileCards appends cards here, and
        /// GetProfileCards and GetProfileCard scan it in order. It starts as an empty list.
        /// </summary>
        public List<ProfileCard> AllCards { get; set; } = new List<ProfileCard>();

        #endregion
    }
}
