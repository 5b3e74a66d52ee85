/*
 * Pairs a right type with the condition text that controls it.
 */
namespace PririDex.Common.Objects.ProfileCard;

public class PcControlRight
{
    public PcRightType Right { get; set; }
    public string Condition { get; set; }

}
