/*
 * Mutable holder for an optional class id, object key, originating ExecuteScriptMessage and raw
 * byte payload.
 */
using PririDex.Common.Infrastructure;

namespace PririDex.Common.Objects.Seltavan
{
    public class BasicObjectNew
    {
        public int? ClassId { get; set; }
        public string? ObjectKey { get; set; }
        public ExecuteScriptMessage? ObjectOrigin { get; set; }
        public byte[]? ObjectData { get; set; }

        public BasicObjectNew()
        {

        }
    }
}
