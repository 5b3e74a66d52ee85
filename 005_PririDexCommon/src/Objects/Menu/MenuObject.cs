/*
 * One node of a menu tree with its children, visibility, text and action; MenuBuilder and
 * MenuManager read Visible, Children, ObjectID and Text to lay out buttons and frames.
 */
namespace PririDex.Common.Objects.Menu
{
    public class MenuObject
    {
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool Visible { get; set; }
        public bool AwadminDeny { get; set; }
        public string Orientation { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string ShortCut { get; set; } = string.Empty;
        /// <summary>
        /// May hold comma-separated values, in which case CreateButtonControl uses only the second
        /// part as the button image.
        /// </summary>
        public string Icon { get; set; } = string.Empty;
	    public string Lizenz { get; set; } = string.Empty;
        public bool SplitterFollowing { get; set; }
        public bool WebRelevant { get; set; }
        public bool AvailableForCenter { get; set; }
        public List<MenuObject> Children { get; set; } = new List<MenuObject>();
        /// <summary>
        /// CreateButtonControl uses CommandName as the action only when Command is above zero and
        /// View, Script and Query are blank.
        /// </summary>
        public int Command { get; set; } = -1;
        public string CommandName { get; set; } = string.Empty;
        public string View { get; set; } = string.Empty;
        public string Query { get; set; } = string.Empty;
        public string Script { get; set; } = string.Empty;
        /// <summary>
        /// Sort key for MenuItemSortComparer.
        /// </summary>
        public int Order { get; set; } = -1;
        public string Id { get; set; } = string.Empty;
        public int ParentClassID { get; set; } = -1;
        public int ParentObjectID { get; set; } = -1;
        public int ObjectID { get; set; } = -1;
        public string RibbonType { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it is null until set.
        /// </summary>
        public string HashString { get; set; }

        // WPF client properties
	    public object? SvgIcon { get; set; }
    }
}
