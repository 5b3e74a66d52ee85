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

        /// <summary>Lookup table class (TDM_CLASS.CLASS_TYPE = 5, as the lookup build reads them)</summary>
        Lookup = 5,

        // Compared with ClassColumn.RefType by HandleObjectController; numbers defined nowhere: 0.. in the callers' order.
        PROJECTION = 0, MAP = 1, VIEW = 2, REPLICATE = 3, GRAPH_DEFINITION = 4, PROCESS = 5, PATH = 6, PATH_DEFINITION = 7, BUTTON = 8,
    }
}
