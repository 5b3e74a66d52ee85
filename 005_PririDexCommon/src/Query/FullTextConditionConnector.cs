namespace PririDex.Common.Query
{
    /// <summary>
    /// Operator that connects a query element with the preceding operand.
    /// First element has no operator, all potential next elements need a operator.
    /// </summary>
    /// <remarks>
    /// The operator is not the operator of the right element but to be more correct in written language it is meant as connector between two elements.
    /// Eg  "foo or bar" -> "or" is the connector between the element "foo" and element "bar".
    /// </remarks>
    public enum FullTextConditionConnector
    {
        /// <summary>
        /// No operator, to be used for first element in a search query.
        /// </summary>
        None = 0,

        /// <summary>
        /// Combine with <c>and</c> operator.
        /// </summary>
        And = 1,

        /// <summary>
        /// Combine with <c>or</c> operator.
        /// </summary>
        Or = 2
    }
}
