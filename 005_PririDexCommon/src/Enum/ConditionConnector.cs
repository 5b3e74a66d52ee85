namespace PririDex.Common.Enum
{
    /// <summary>Condition connector</summary>
    public enum ConditionConnector
    {
        /// <summary>And</summary>
        And,
        /// <summary>Or</summary>
        Or
    }
}
