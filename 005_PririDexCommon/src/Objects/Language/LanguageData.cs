/*
 * Turns two row lists of hashtables, one of languages and one of translated texts, into an
 * in-memory LanguageData and answers lookups on it. BuildLanguageData first indexes languages by
 * id. It then attaches each text row to its language and also collects it in a flat list, which is
 * sorted and hashed into Version so a caller can tell whether the loaded texts changed.
 * GetLanguageItem, GetLanguageItems and CreateKeyIndex all walk Languages and each language's
 * Items in stored order. Where only one result is returned, the first matching language and item
 * win.
 */
using System.Collections;
using System.Text;

namespace PririDex.Common.Objects.Language
{
    public class LanguageData
    {
        /// <summary>
        /// Languages in the order their rows first appeared in the language table; when built by
        /// BuildLanguageData each Id occurs once.
        /// </summary>
        public List<Language> Languages { get; set; } = new List<Language>();
        /// <summary>
        /// Set by BuildLanguageData; stays null on an instance created any other way until
        /// assigned.
        /// </summary>
        public string? Version { get; set; } = null;

        /// <summary>
        /// Returns the first item with a matching Key in the first language with the given id.
        /// Returns null when that language is absent or has no such key; the scan is linear over
        /// languages, then over that language's items.
        /// </summary>
        public LanguageItem? GetLanguageItem(int languageId, string key)
        {
            for (int i = 0; i < Languages.Count; i++)
            {
                if (Languages[i].Id == languageId)
                {
                    for (int j = 0; j < Languages[i].Items.Count; j++)
                    {
                        if (Languages[i].Items[j].Key == key)
                        {
                            return Languages[i].Items[j];
                        }
                    }
                    // Stops after the first language with a matching id, so a later language
                    // sharing that id is never searched.
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// get all language items with the provided key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public List<LanguageItem>? GetLanguageItems(string key)
        {
            // Collects matches from every language in Languages order, so with one item per key
            // per language the result holds one entry per language that defines the key.
            var resultList = new List<LanguageItem>();
            for (int i = 0; i < Languages.Count; i++)
            {
                for (int j = 0; j < Languages[i].Items.Count; j++)
                {
                    if (Languages[i].Items[j].Key == key)
                    {
                        resultList.Add(Languages[i].Items[j]);
                    }
                }
            }
            // An empty result comes back as null rather than an empty list, so callers must check
            // for null.
            return resultList.Count == 0 ? null : resultList;
        }

        /// <summary>
        /// creates key indexed dictionary for fast lookup of language items across all languages. Key = control identifier, value = list of language items across all languages with that key (one per language typically).
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<LanguageItem>> CreateKeyIndex()
        {
            // Each key maps to its items in Languages order and, within a language, in item order;
            // repeated keys within one language land in the same list, and items whose Key was
            // never set share the empty-string key.
            var index = new Dictionary<string, List<LanguageItem>>();
            for (int i = 0; i < Languages.Count; i++)
            {
                for (int j = 0; j < Languages[i].Items.Count; j++)
                {
                    var item = Languages[i].Items[j];
                    // TryGetValue hands back the stored list itself, so the Add below updates the
                    // dictionary entry without storing it again.
                    if (!index.TryGetValue(item.Key, out var list))
                    {
                        list = new List<LanguageItem>();
                        index.Add(item.Key, list);
                    }
                    list.Add(item);
                }
            }
            return index;
        }

        /// <summary>
        /// Both lists are required, and each element must be a Hashtable or null, since elements
        /// are cast directly and another type throws InvalidCastException.
        /// </summary>
        public static LanguageData BuildLanguageData(ArrayList tdmLanguageData, ArrayList tdmLanguage)
        {
            var languageData = new LanguageData();


            // parse TDM_LANGUAGE
            // id, and current language.
            var languageIndex = new Dictionary<int, Language>();
            for (int i = 0; i < tdmLanguage.Count; i++)
            {
                var rowData = (Hashtable)tdmLanguage[i];
                // Rows lacking LANG_OBJECT_ID or LANGUAGE_NAME are skipped; ICON is optional
                // because a Hashtable returns null for a missing key, which becomes an empty Icon.
                if (rowData != null && rowData.ContainsKey("LANG_OBJECT_ID") && rowData.ContainsKey("LANGUAGE_NAME"))
                {
                    // Convert.ToInt32 accepts numeric values and numeric strings; any other value
                    // throws and aborts the whole build.
                    var languageId = Convert.ToInt32(rowData["LANG_OBJECT_ID"]);
                    // The first row for an id wins; later rows with the same id are ignored.
                    if (!languageIndex.ContainsKey(languageId))
                    {
                        var language = new Language();
                        language.Id = languageId;
                        language.Name = rowData["LANGUAGE_NAME"]?.ToString() ?? string.Empty;
                        language.Icon = rowData["ICON"]?.ToString() ?? string.Empty;
                        languageIndex.Add(languageId, language);
                        languageData.Languages.Add(language);
                    }
                }
            }


            // parse TDM_LANGUAGEDATA
            // all language items from data are added to the list of version language items. This will be used to build the version hash. We keep all language data in memory for all languages to provide instant language switching without additional server round trips.
            var languageItemIndex = new Dictionary<int, List<LanguageData>>();
            // Flat list of every accepted item across all languages, used only to compute Version.
            var languageItemList = new List<LanguageItem>();
            for (int i = 0; i < tdmLanguageData.Count; i++)
            {
                var rowData = (Hashtable)tdmLanguageData[i];
                // Besides requiring LANG_OBJECT_ID, the next check drops rows whose language was
                // not defined in the language table, so such texts never appear.
                if (rowData != null && rowData.ContainsKey("LANG_OBJECT_ID"))
                {
                    var languageId = Convert.ToInt32(rowData["LANG_OBJECT_ID"]);
                    if (languageIndex.TryGetValue(languageId, out var language))
                    {
                        List<LanguageData> items;
                        if (languageItemIndex.TryGetValue(languageId, out var existingItem))
                        {
                            items = existingItem;
                        }
                        else
                        {
                            items = new List<LanguageData>();
                            languageItemIndex.Add(languageId, items);
                        }
                        // Each item copies its language's Id and Name; columns absent from the row
                        // keep LanguageItem's defaults, empty string or -1.
                        var item = new LanguageItem();
                        item.LanguageId = language.Id;
                        item.Language = language.Name;

                        if (rowData.ContainsKey("PRODUCT_IDENT"))
                        {
                            item.ProductIdent = rowData["PRODUCT_IDENT"]?.ToString() ?? string.Empty;
                        }
                        if (rowData.ContainsKey("FORM_NAME"))
                        {
                            item.FormName = rowData["FORM_NAME"]?.ToString() ?? string.Empty;
                        }
                        if (rowData.ContainsKey("CONTROL_IDENT"))
                        {
                            // CONTROL_IDENT becomes Key, the value the lookup methods above match
                            // on.
                            item.Key = rowData["CONTROL_IDENT"]?.ToString() ?? string.Empty;
                        }
                        if (rowData.ContainsKey("SUBCONTROL_IDENT"))
                        {
                            item.SubKey = rowData["SUBCONTROL_IDENT"]?.ToString() ?? string.Empty;
                        }
                        if (rowData.ContainsKey("CAPTION"))
                        {
                            item.Caption = rowData["CAPTION"]?.ToString() ?? string.Empty;
                        }
                        if (rowData.ContainsKey("HINT"))
                        {
                            item.Hint = rowData["HINT"]?.ToString() ?? string.Empty;
                        }
                        if (rowData.ContainsKey("HEIGHT"))
                        {
                            // A null value leaves the default -1, while a present but non-numeric
                            // value, including an empty string, makes Int32.Parse throw
                            // FormatException and aborts the build.
                            var value = rowData["HEIGHT"]?.ToString();
                            if (value != null)
                            {
                                item.Height = Int32.Parse(value);
                            }
                        }
                        if (rowData.ContainsKey("WIDTH"))
                        {
                            var value = rowData["WIDTH"]?.ToString();
                            if (value != null)
                            {
                                item.Width = Int32.Parse(value);
                            }
                        }
                        if (rowData.ContainsKey("LEFT_POS"))
                        {
                            var value = rowData["LEFT_POS"]?.ToString();
                            if (value != null)
                            {
                                item.Left = Int32.Parse(value);
                            }
                        }
                        if (rowData.ContainsKey("TOP_POS"))
                        {
                            var value = rowData["TOP_POS"]?.ToString();
                            if (value != null)
                            {
                                item.Top = Int32.Parse(value);
                            }
                        }
                        if (rowData.ContainsKey("COLOR"))
                        {
                            var value = rowData["COLOR"]?.ToString();
                            if (value != null)
                            {
                                item.Color = Int32.Parse(value);
                            }
                        }
                        if (rowData.ContainsKey("FONT"))
                        {
                            item.Font = rowData["FONT"]?.ToString() ?? string.Empty;
                        }
                        if (rowData.ContainsKey("GO_DATA"))
                        {
                            // GO_DATA is used only when it holds a byte array, decoded as UTF-8
                            // into Data, which LanguageItem.GetText prefers over Caption.
                            var rawData = rowData["GO_DATA"] as byte[];
                            if (rawData != null)
                            {
                                item.Data = Encoding.UTF8.GetString(rawData);
                            }
                        }

                        // The same item object goes into its language and into the flat list, so
                        // sorting the flat list leaves each language's item order untouched.
                        language.Items.Add(item);
                        languageItemList.Add(item);
                    }
                }
            }
            // Sorting by language name, then caption, makes the hash independent of row order. For
            // example, items (English, "Save") and (Deutsch, "Speichern") always concatenate as
            // "Deutsch-SpeichernEnglish-Save", because ordinal "D" precedes "E".
            languageItemList.Sort(new LngItemSortComparer());
            var sb = new StringBuilder();
            for (int i = 0; i < languageItemList.Count; i++)
            {
                sb.Append(languageItemList[i].Language);
                sb.Append("-");
                sb.Append(languageItemList[i].Caption);
            }
            // Only the common version constant, language names and captions feed the hash, so
            // changes to hints, positions, fonts or Data leave Version unchanged.
            languageData.Version = HelpFunctions.GetHashString(PririDex.Common.Constants.Version.Value + "," + sb);
            return languageData;
        }
    }
}
