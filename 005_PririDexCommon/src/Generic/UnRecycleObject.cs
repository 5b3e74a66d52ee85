/*
 * Holds a name and a list of object keys, and does not derive from Generic.
 */
namespace PririDex.Common.Generic
{
    [Serializable]
    public class UnRecycleObject
    {
        public string Name { get; set; }
        public List<string> ObjectKeys { get; set; }
    }
}
