/*
 * A key text and value text pair, both starting as empty strings rather than null.
 */
namespace PririDex.Common.Objects {
    public class ResourceItem {
        public string KeyName { get; set; } = "";
        public string KeyValue { get; set; } = "";
    }
}
