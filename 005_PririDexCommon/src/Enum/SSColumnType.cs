namespace PririDex.Common.Enum
{
    /// <summary>
    /// Storage type of a class column (ClassColumn.Type). The numbers follow AttributeType where a
    /// type maps to one attribute type; Reference is refined by SSRefType.
    /// </summary>
    public enum SSColumnType
    {
        Integer = 0,
        Character = 1,
        IntegerLong = 2,
        Double = 3,
        Date = 4,
        Reference = 6,
        SSDate = 8,
        SSDateUntil = 9,
        SSTimeStamp = 10,
        RelativeTime = 11,
        Boolean = 12,
        Memo = 13,
        Url = 14,
        Table = 15,
        Ref2Link = 16,
        Binary = 17,
        Vector = 19
    }

    /// <summary>What a Reference (or Ref2Link) column points at (ClassColumn.RefType).</summary>
    public enum SSRefType
    {
        None = 0,
        LookupTable = 1,
        Class = 2,
        ClassAttribute = 3,
        ClassKey = 4,
        ClassInstance = 5,
        MultiLookupTable = 6,
        ItemKey = 7,
        Message = 8,
        Reflex = 9,
        Link = 10
    }

    /// <summary>Language ids of language items (Windows primary language ids).</summary>
    public enum SSLanguageType
    {
        English = 9
    }

    /// <summary>ClassColumn.DefaultDisplayOrder value of a column without a default position.</summary>
    public enum DisplayOrder
    {
        NotSet = short.MinValue
    }
}
