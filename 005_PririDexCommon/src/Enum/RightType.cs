/*
 * Flags enum of access rights combined bitwise; each base right is one bit from 0x01 to 0x200, and
 * NONE is 0.
 */
namespace PririDex.Common.Enum
{
    /// <summary>
    /// Right types
    /// </summary>
    [Flags]
    public enum RightType
    {
        /// <summary>KM_RIGHT_NO</summary>
        NONE = 0,
        /// <summary>KM_RIGHT_SELECT</summary>
        SELECT = 0x01,
        /// <summary>KM_RIGHT_UPDATE</summary>
        UPDATE = 0x02,
        /// <summary>KM_RIGHT_DELETE</summary>
        DELETE = 0x04,
        /// <summary>KM_RIGHT_INSERT</summary>
        INSERT = 0x08,
        /// <summary>KM_RIGHT_VIEW</summary>
        VIEW = 0x10,
        /// <summary>KM_RIGHT_SEARCH</summary>
        SEARCH = 0x20,
        /// <summary>KM_RIGHT_DRAG(reorder)</summary>
        DRAG = 0x40,
        /// <summary>KM_RIGHT_PRINT</summary>
        PRINT = 0x80,
        /// <summary>KM_GET_CHECKEDOUT_ONLY</summary>
        CHECKEDOUT = 0x100,
        /// <summary>KM_GET_ORGANIGRAMM</summary>
        ORGANIGRAMM = 0x200,

        // Names other callers use.
        Read = SELECT,
        ReadRight = SELECT,
        Insert = INSERT,
        AddObject = INSERT,
        /// <summary>
        /// Execute (0x400) and ClassWriteTreeConfigInstance (0x800) take new bits, while Read,
        /// ReadRight, Insert and AddObject reuse existing ones; UPDATE | Read equals 0x03.
        /// </summary>
        Execute = 0x400,
        ClassWriteTreeConfigInstance = 0x800,
    }
}
