/*
 * Plain settable description of a call on a control: method, one named parameter value, and return
 * details; the nullable flags may stay unset (null).
 */
namespace PririDex.SharedComponents.Tree
{
    public class VirtualTreeCall
    {
        public string ControlId     { get;set; }
        public string Method        { get;set; }

        public bool?  HasParams     { get;set; }
        public string ParamName     { get;set; }
        public string ParamValue    { get;set; }

        public bool?  IsVoid        { get;set; }

        public string ReturnName    { get;set; }
        public string ReturnValue   { get;set; }

        public bool?  ExpectReturn  { get;set; }
    }
}
