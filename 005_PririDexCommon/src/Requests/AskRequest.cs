/*
 * Carries a question-answering exchange. The request holds the question plus optional customer,
 * top-k count, class id and earlier turns, and the response returns an answer with citations.
 */
namespace PririDex.Common.Requests;

public class AskRequest : SeltavanApiRequest
{
    public string Question { get; set; } = null!;
    public string? Customer { get; set; }
    public int? TopK { get; set; }
    public int? ClassId { get; set; }
    public List<AskTurn>? History { get; set; }
}

public class AskResponse
{
    public string Answer { get; set; } = null!;
    public List<AskCitation> Citations { get; set; } = null!;
}

public class AskTurn
{
    public string Role { get; set; } = null!;
    public string Content { get; set; } = null!;
}
