/*
 * Holds a control id plus optional class and object ids, each settable independently.
 */
namespace PririDex.SharedComponents.Tree
{
    public class GetChildrenParameter
    {
        public string ControlId { get; set; }
        public int? ClassId     { get; set; }
        public int? ObjectId    { get; set; }
    }
}
