/*
 * Message for a PegelMessung window: identification, texts, PastValues as rows of string cells,
 * and entered values as strings; the nullable DialogResult stays null until set.
 */
using PririDex.Common.Dialog;

namespace PririDex.Common.Infrastructure;

public class PegelMessungWindowMessage
{
    public string ObjectKey { get; set; }
    public string Title { get; set; }
    public string Text { get; set; }
    public string CallBackId { get; set; }
    public List<List<string>> PastValues { get; set; }
    public DialogResult? DialogResult { get; set; }
    public string PegelValue { get; set; }
    public string SichtValue { get; set; }
    public string MemoText { get; set; }
    public string PegelDatum { get; set; }
}
