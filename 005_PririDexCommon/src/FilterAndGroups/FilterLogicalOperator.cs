/*
 * Joins filter conditions with And (0) or Or (1).
 */
namespace PririDex.Common.FilterAndGroups
{
    public enum FilterLogicalOperator { And, Or }
}
