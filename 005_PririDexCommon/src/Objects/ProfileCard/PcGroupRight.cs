/*
 * Names a group by id and name and lists the control rights that apply to it.
 */
namespace PririDex.Common.Objects.ProfileCard;

public class PcGroupRight
{
    public int GroupId { get; set; }
    public string GroupName { get; set; }

    public List<PcControlRight> ControlRights { get; set; } = new List<PcControlRight>();

}
