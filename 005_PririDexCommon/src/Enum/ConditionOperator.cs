namespace PririDex.Common.Enum
{
    /// <summary>
    /// Condition operator
    /// </summary>
    public enum ConditionOperator
    {
        /// <summary>Equal</summary>
        Equal,
        /// <summary>Not equal</summary>
        NotEqual,
        /// <summary>Lower or equal</summary>
        LowerOrEqual,
        /// <summary>Greater or equal</summary>
        GreaterOrEqual,
        /// <summary>Lower</summary>
        Lower,
        /// <summary>Greater</summary>
        Greater,
        /// <summary>Like</summary>
        Like,
        /// <summary>Not like</summary>
        NotLike
    }
}
