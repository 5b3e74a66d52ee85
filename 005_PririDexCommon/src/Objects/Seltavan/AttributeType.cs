namespace PririDex.Common.Objects.Seltavan
{
    /// <summary>
    /// Numeric values may be stored or exchanged; None is 18 rather than 0, so append new types
    /// after Vector.
    /// </summary>
    public enum AttributeType
    {
        Integer = 0,
        Char = 1,
        LongInteger = 2,
        Double = 3,
        Date = 4,
        LookupTable = 5,
        ReferenceToClass = 6,
        ReferenceToObject = 7,
        EffectiveDateFrom = 8,
        EffectiveDateUntil = 9,
        TimeStamp = 10,
        RelativeTime = 11,
        Boolean = 12,
        Memo = 13,
        Url = 14,
        Table = 15,
        RefToLink = 16,
        Binary = 17,
        None = 18,
        Vector = 19,

        // Names other callers use.
        DateTime = Date,
        Datetime = Date,
        TimeSpanType = RelativeTime,
    }
}
