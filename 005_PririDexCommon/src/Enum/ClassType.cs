namespace PririDex.Common.Enum
{
    /// <summary>The object type per class select options</summary>
    public enum ClassType
    {
        /// <summary>KM_CaptensTree KM_CatExpTree </summary>
        Hierarchical = 6,

        /// <summary>KM_CaptnsTreeCls KM_CatExpClass</summary>
        Logical = 7,

        // Names other callers use.
        structure = Hierarchical,
        component = Logical,
        LINK = Logical,
        LINK2FORMS = Hierarchical,
        LinkClass = LINK,
        LinkingClass = LINK,
        ASSOCIATION = LINK,
        RELATION = LINK2FORMS,
    }
}
