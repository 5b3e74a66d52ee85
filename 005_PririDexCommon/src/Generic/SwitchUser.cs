/*
 * Adds nothing to Generic and carries only the inherited Id and Name.
 */
namespace PririDex.Common.Generic
{
    public class SwitchUser : Generic
    {
    }
}
