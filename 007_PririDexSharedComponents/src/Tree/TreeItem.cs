/*
 * Two plain holders of class and object ids: one as nullable integers, one as strings.
 */
namespace PririDex.SharedComponents.Tree
{
    public class TreeItem
    {
        public int? ClassId     { get; set; }
        public int? ObjectId    { get; set; }
    }

    public class TreeViewItemInfo
    {
        public string ClassId   { get; set; }
        
        public string ObjectId  { get; set; }
    }
}
