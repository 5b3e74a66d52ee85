/*
 * Carries the options of a selection request as settable properties on top of Generic's Id and
 * Name. The flags are nullable bools and ViewType is a nullable int, so a caller can leave any
 * option unset as null.
 */
namespace PririDex.Common.Generic
{
    [Serializable]
    public class AuswahlObjekte : Generic
    {
        public string CurrentObject { get; set; }
        public string StatusText { get; set; }
        public bool? MakeLogLink { get; set; }
        public bool? MakeHLink { get; set; }
        public bool? SelAsPar { get; set; }
        public bool? GetLogLinks { get; set; }
        public string LinkFromClass { get; set; }
        public bool? GetHLinks { get; set; }
        public bool? LogLinksAsH { get; set; }
        public bool? HLinksAsLog { get; set; }
        public bool? CopyObject { get; set; }
        public string KSel { get; set; }
        public string ViewName { get; set; }
        public string QuerySql { get; set; }
        public string ViewTitle { get; set; }
        public int? ViewType { get; set; }
        public string StrKSel { get; set; }
        public string KZiel { get; set; }
        public bool? AddAsDepend { get; set; }
        public bool? Multiselect { get; set; }
        public string VorfilterFrom { get; set; }
        public string VorfilterTo { get; set; }
        /// <summary>
        /// FilterMode is held as text. If it is passed to FilterGroupModeHelper.HasMode(string,
        /// ...), any text that does not parse as an integer yields false.
        /// </summary>
        public string FilterMode { get; set; }
        public string AuswahlMode { get; set; }
        public bool? TxtAuswahl { get; set; }
    }
}
