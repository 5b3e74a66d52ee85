/*
 * Lays out menu entries as profile-card controls and parses root menu rows.
 * CreateSubButtonControls walks groups recursively, placing leaf buttons with CreateButtonControl
 * and wrapping each group in a frame from CreateFrame. All three advance a vertical cursor passed
 * by ref, while the horizontal position passes through unchanged. CreateRootMenuitems turns rows
 * of hashtables into RootMenuItems and hashes their dates into Key.
 */
using System.Collections;
using PririDex.Common.Objects.ProfileCard;

namespace PririDex.Common.Objects.Menu
{
    public class MenuManager
    {
        /// <summary>
        /// Only visible groups with children produce controls; a group whose children are all
        /// hidden still gets an empty frame 30 high.
        /// </summary>
        public static List<PcControl> CreateSubButtonControls(ref int topPos, ref int leftPos, List<MenuObject> mnuObjects)
        {
            var controlsList = new List<PcControl>();
            for (int i = 0; i < mnuObjects.Count; i++)
            {
                var item = mnuObjects[i];
                if (item.Children.Count > 0 && item.Visible)
                {
                    // Example: starting at 20 with one leaf child, the button is placed at 50 and
                    // the cursor moves to 100, then 105. The frame gets Top 20 and Height 85, and
                    // the cursor ends at 110.
                    var frameStartPos = topPos;
                    topPos = topPos + 30;
                    var subItemsList = new List<MenuObject>();
                    for (int j = 0; j < item.Children.Count; j++)
                    {
                        var subItem = item.Children[j];
                        if (subItem.Visible)
                        {
                            // Leaf children are placed before nested groups, so inside a frame
                            // buttons come first whatever their order among the children.
                            if (subItem.Children.Count == 0)
                            {
                                controlsList.Add(MenuManager.CreateButtonControl(ref topPos, ref leftPos, subItem));
                                topPos = topPos + 5;
                            }
                            else
                            {
                                subItemsList.Add(subItem);
                            }
                        }
                    }
                    if (subItemsList.Count > 0)
                    {
                        // The recursion reuses the same horizontal position, so inner frames and
                        // buttons share the outer group's left edge.
                        controlsList.AddRange(CreateSubButtonControls(ref topPos, ref leftPos, subItemsList));
                    }
                    var frameHeight = topPos - frameStartPos;
                    // frameStartPos is passed by ref, so CreateFrame moves only this local copy;
                    // the frame follows its own buttons in the returned list.
                    controlsList.Add(CreateFrame(ref frameStartPos, ref leftPos, frameHeight, item));
                    topPos = topPos + 5;
                }
            }
            return controlsList;
        }

        /// <summary>
        /// The frame starts 10 left of the buttons and is 20 wider than them, so with leftPos 20 it
        /// spans 10 to 330 around buttons spanning 20 to 320; the other values are fixed styling
        /// constants.
        /// </summary>
        public static PcControl CreateFrame(ref int topPos, ref int leftPos, int height, MenuObject mnuObject)
        {
            var frameControl = new PcControl();
            frameControl.Top = topPos;
            frameControl.Left = leftPos - 10;
            frameControl.Id = mnuObject.ObjectID;
            frameControl.Caption = mnuObject.Text;
            frameControl.Type = 20;
            frameControl.Width = 320;
            frameControl.Height = height;
            frameControl.Color = 14772545;
            frameControl.Font = "Tahoma,16,14772545,FFFF";
            frameControl.ColumnName = "None";
            frameControl.TextAlign = 1;
            frameControl.IconAlign = 0;
            frameControl.HelpNavigation = 3;
            frameControl.CharacterCasing = 2;
            frameControl.Numeric = 2;
            frameControl.Multiline = 2;
            frameControl.SearchMode = "1";
            
            topPos = topPos + frameControl.Height;
            return frameControl;
        }

        /// <summary>
        /// Places a 300-by-50 button at the cursor and advances the cursor by its height; leftPos
        /// is never changed.
        /// </summary>
        public static PcControl CreateButtonControl(ref int topPos, ref int leftPos, MenuObject mnuObject)
        {
            var btnControl = new PcControl();
            btnControl.Top = topPos;
            btnControl.Left = leftPos;
            btnControl.Id = mnuObject.ObjectID;
            btnControl.Caption = mnuObject.Text;
            btnControl.Type = 7;
            btnControl.Width = 300;
            btnControl.Height = 50;
            btnControl.Color = 14215660;
            btnControl.Font = "Tahoma,12,0,FFFF";
            // The action comes from the first non-blank of View, Script and Query, then from
            // CommandName when Command is positive; with none of these, OnEnter is not assigned
            // here.
            if (!string.IsNullOrWhiteSpace(mnuObject.View))
            {
                btnControl.OnEnter = "execview:" + mnuObject.View;
            }
            else if (!string.IsNullOrWhiteSpace(mnuObject.Script))
            {
                btnControl.OnEnter = "execscript:" + mnuObject.Script;
            }
            else if (!string.IsNullOrWhiteSpace(mnuObject.Query))
            {
                btnControl.OnEnter = "execquery:" + mnuObject.Query;
            }
            else if (mnuObject.Command > 0)
            {
                btnControl.OnEnter = "execcommand:" + mnuObject.CommandName;
            }
            // An icon value containing a comma contributes only its second comma-separated part,
            // so "a,b,c" gives "b"; other values are used whole.
            if (!string.IsNullOrEmpty(mnuObject.Icon) && mnuObject.Icon.IndexOf(",", StringComparison.Ordinal) > -1)
            {
                var iconFileList = mnuObject.Icon.Split(",");
                if (iconFileList.Length > 1)
                {
                    btnControl.ImageFile = iconFileList[1];
                }
                else
                {
                    btnControl.ImageFile = mnuObject.Icon;
                }
            }
            else
            {
                btnControl.ImageFile = mnuObject.Icon;
            }
            btnControl.ColumnName = "None";
            btnControl.TextAlign = 1;
            btnControl.IconAlign = 0;
            btnControl.HelpNavigation = 3;
            btnControl.CharacterCasing = 2;
            btnControl.Numeric = 2;
            btnControl.Multiline = 2;
            btnControl.SearchMode = "1";
            
            topPos = topPos + btnControl.Height;
            return btnControl;
        }

        public List<RootMenuItems> RootItems { get; set; } = new();
        /// <summary>
        /// Hash of every root row's dates, set by CreateRootMenuitems.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Each element must be a Hashtable with OBJECT_ID present, since a missing value makes the
        /// ToString call throw; other columns are optional.
        /// </summary>
        public static MenuManager CreateRootMenuitems(ArrayList data)
        {
            var qualifier = string.Empty;
            List<RootMenuItems> items = new List<RootMenuItems>();
            for (int i = 0; i < data.Count; i++)
            {
                var rowData = (Hashtable)data[i];

                var item = new RootMenuItems();
                item.Id = Convert.ToInt32(rowData["OBJECT_ID"].ToString());
                if (rowData.ContainsKey("CREATION_DATE"))
                {
                    // Absent date columns leave DateTime.MinValue, which still feeds the key.
                    item.CreationDate = Convert.ToDateTime(rowData["CREATION_DATE"]);
                }
                if (rowData.ContainsKey("MODIFICATION_DATE"))
                {
                    item.ModificationDate = Convert.ToDateTime(rowData["MODIFICATION_DATE"]);
                }
                // Each row appends its creation and modification dates as 14-digit yyyyMMddHHmmss
                // text, each followed by "|". Key therefore changes with row count, row order or
                // any date, but not with names, captions or visibility.
                qualifier = qualifier + item.CreationDate.ToString("yyyyMMddHHmmss") + "|";
                qualifier = qualifier + item.ModificationDate.ToString("yyyyMMddHHmmss") + "|";
                if (rowData.ContainsKey("CN_TDM_NAME"))
                {
                    item.Name = rowData["CN_TDM_NAME"]?.ToString() ?? string.Empty;
                }
                if (rowData.ContainsKey("CN_CAPTION"))
                {
                    item.Caption = rowData["CN_CAPTION"]?.ToString() ?? string.Empty;
                }
                if (rowData.ContainsKey("CN_PROFILENAME"))
                {
                    item.ProfileName = rowData["CN_PROFILENAME"]?.ToString() ?? string.Empty;
                }
                if (rowData.ContainsKey("CN_ICON"))
                {
                    item.ImageFile = rowData["CN_ICON"]?.ToString() ?? string.Empty;
                }
                if (rowData.ContainsKey("CN_VISIBLE"))
                {
                    // Only the exact string "1" marks an item visible; any other value or a
                    // missing column leaves it hidden.
                    if (rowData["CN_VISIBLE"]?.ToString() == "1")
                    {
                        item.IsVisible = true;
                    }
                }
                if (rowData.ContainsKey("CN_LIZENZ"))
                {
                    item.License = rowData["CN_LIZENZ"]?.ToString() ?? string.Empty;
                }
                items.Add(item);
            }
            return new MenuManager()
            {
                RootItems = items,
                Key = HelpFunctions.GetHashString(qualifier),
            };
        }
    }
}
