/*
 * Message for choosing report output, with texts for each option and SelectedOption, which starts
 * as "1" until changed.
 */
namespace PririDex.Common.Infrastructure;

public class ReportOutputSelectionMessage
{
    public string CallBackId { get; set; }
    public string Title { get; set; }
    public string MessageText { get; set; }
    public string PerObjectText { get; set; }
    public string CombinedText { get; set; }
    public string SelectedOption { get; set; } = "1";
}
