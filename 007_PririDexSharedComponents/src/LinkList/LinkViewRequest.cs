/*
 * Pairs an optional tab with an optional, nullable flag.
 */
namespace PririDex.SharedComponents.LinkList;

public class LinkViewRequest
{
    public LinkListTabPages? LinkTab { get; set; }
    public bool? OpenLinkList { get; set; }
}
