/*
 * Process-wide OsType value that stays OsType.None until assigned.
 */
using PririDex.Common.Enum;


namespace PririDex.Common.Models.Identity;

public abstract class OsTypeHelper
{
    public static OsType OsType { get; set; } = OsType.None;
}
