/*
 * Holds the splitter layout strings and the collapse and orientation flags for a view; null means
 * never set.
 */
namespace PririDex.SharedComponents.Application;

public class ViewSplitterState
{
    public string? SplitterState { get; set; }

    public string? SplitterStateHorizontal { get; set; }

    public bool? VerticalView { get; set; }

    public bool? IsMainViewCollapsed { get; set; }

    public bool? IsLinkListCollapsed { get; set; }

    public bool? IsProfileCardCollapsed { get; set; }
}
