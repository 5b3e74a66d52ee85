/*
 * Right levels are numbered 0 to 4. The aliases reuse those values, except ColoredRight, which
 * adds 5. Aliases compare equal to their targets, and Enum.ToString may return any name that
 * shares a value.
 */
namespace PririDex.Common.Objects.ProfileCard
{
    public enum PcRightType
    {
        Invisible = 0,

        Visible = 1,

        Editable = 2,

        Required = 3,

        Conditioned = 4,

        // Names other callers use.
        None = Invisible,
        NoRight = Invisible,
        Keine = Invisible,
        PcRight_None = Invisible,
        InvisibleWithDeactive = Invisible,
        ReadRight = Visible,
        EditRight = Editable,
        PcRight_Update = Editable,
        ReadWriteRequired = Required,
        ConditionedRight = Conditioned,
        ColoredRight = 5,
    }
}
