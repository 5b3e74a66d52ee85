/*
 * Describes one grid view: its name and query, the parent and child classes it links, an optional
 * object id, a runtime key and the link direction.
 */
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.Common.Objects.Views
{
    public class GridViewObject
    {
        public string ViewName { get; set; }
        public string ViewQuery { get; set; }
        public Class ChildClass { get; set; }
        public Class ParentClass { get; set; }
        public int? ObjectId { get; set; }
        public string RuntimeGridViewKey { get; set; }
        public LinkViewDirection LinkDirection { get; set; }
    }
}
