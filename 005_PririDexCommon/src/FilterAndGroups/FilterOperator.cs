namespace PririDex.Common.FilterAndGroups
{
    public enum FilterOperator
    {
        // No operator
        None,

        // Text or number operators
        IsLike,
        /// <summary>
        /// Groups in this order are marked by the comments above them; values are positional, so
        /// inserting a member renumbers the rest.
        /// </summary>
        IsNotLike,
        IsLessThan,
        IsLessThanOrEqualTo,
        IsEqualTo,
        IsNotEqualTo,
        IsGreaterThanOrEqualTo,
        IsGreaterThan,

        // Text operators only
        StartsWith,
        EndsWith,
        Contains,
        NotContains,

        // anything operators
        IsNull,
        IsNotNull,
        IsContainedIn,
        IsNotContainedIn,

        // Text or Datetime or NUMBER operator
        IsEmpty,
        IsNotEmpty,

        // Names other callers use.
        DoesNotContain = NotContains,
        IsIn = IsContainedIn,
        IsNotIn = IsNotContainedIn,
    }
}
