/*
 * Carries the options of an add-object request as settable properties on top of the Id and Name it
 * inherits from Generic. Every flag is a nullable bool, so an option the caller never sets stays
 * null rather than false.
 */
namespace PririDex.Common.Generic
{
    public class AddObject : Generic
    {
        public string CurrentObject { get; set; }
        public string ClassName { get; set; }
        public bool? LogLink { get; set; }
        public bool? HLink { get; set; }
        public bool? CurObjAsParent { get; set; }
        public string Read { get; set; }
        public string Write { get; set; }
        public string ReadNewObj { get; set; }
        public string WriteCurObj { get; set; }
        public bool? ShowNewObjInView { get; set; }
        public bool? GetLoglinks { get; set; }
        public bool? GetHlinks { get; set; }
        public string LinkClsName { get; set; }
        public bool? CopyLinks { get; set; }
        public bool? Foto { get; set; }
        public bool? DarkMode { get; set; }
        public string CopyObject { get; set; }
        public string ObjectToEdit { get; set; }
    }
}
