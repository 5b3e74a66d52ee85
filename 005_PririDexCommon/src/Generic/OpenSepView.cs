/*
 * Extends Generic with a list of current objects and three nullable view flags.
 */
namespace PririDex.Common.Generic
{
    public class OpenSepView : Generic
    {
        public List<string> CurrentObjects { get; set; }
        public bool? TopDown { get; set; }
        public bool? TreeView { get; set; }
        public bool? ViewTypeBySettings { get; set; }
    }
}
