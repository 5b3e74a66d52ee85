/*
 * Answers an unscoped question. It retrieves chunks through the Retriever using the analyser's
 * QueryFilter and formats each chunk with a source header. It then sends one chat completion with
 * a fixed German system prompt and the conversation history. The result carries the model text and
 * the retrieved chunks. An empty retrieval returns the fixed no-data sentence without calling the
 * model.
 */
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>Retrieves typed context, performs one structured chat completion, and returns cited sources.</summary>
public sealed class AnswerService
{
    private readonly Retriever _retriever;
    private readonly IChatModel _chat;

    /// <summary>
    /// The prompt's no-data sentence is the same text AskAsync returns when retrieval is empty, so
    /// both paths give the same answer. The newest-statement rule depends on the date placed in
    /// each source header.
    /// </summary>
    private const string SystemPrompt =
        "Du bist ein Support-Assistent für CalmeLor. Beantworte die Frage AUSSCHLIESSLICH " +
        "anhand des bereitgestellten Kontexts. Zitiere jede Aussage mit Ticketnummer und – wenn " +
        "vorhanden – Datum. Wenn mehrere Aussagen widersprüchlich sind, gilt die neueste " +
        "(späteres Datum / weiter unten im Verlauf). Wenn die Antwort nicht im Kontext steht, sage " +
        "klar: 'Dazu liegen keine Daten vor.' Antworte auf Deutsch.";

    public AnswerService(Retriever retriever, IChatModel chat)
    {
        _retriever = retriever;
        _chat = chat;
    }

    public async Task<AskResult> AskAsync(QueryFilter filter, string question, int topK,
        System.Collections.Generic.IReadOnlyList<ChatTurn> history = null,
        CancellationToken ct = default)
    {
        var retrieved = await _retriever.RetrieveAsync(filter, question, topK, ct);

        if (retrieved.Count == 0)
        {
            // Empty context -> no completion is requested. The caller decides how to present this answer.
            return new AskResult("Dazu liegen keine Daten vor.", retrieved);
        }

        var contextBuilder = new StringBuilder();
        foreach (var chunk in retrieved)
        {
            // The header carries the ticket number the prompt asks the model to cite. A ticket 17
            // chunk with a date and sender reads "[Quelle: Ticket 17, dd.MM.yyyy, sender]".
            contextBuilder.Append($"[Quelle: Ticket {chunk.DocumentId}");
            if (chunk.MessageDate.HasValue)
                contextBuilder.Append($", {chunk.MessageDate.Value:dd.MM.yyyy}");
            if (!string.IsNullOrWhiteSpace(chunk.Sender))
                contextBuilder.Append($", {chunk.Sender}");
            contextBuilder.AppendLine("]");
            // The optional context header goes on its own parenthesised line below the source
            // line.
            if (!string.IsNullOrWhiteSpace(chunk.ContextHeader))
                contextBuilder.AppendLine($"({chunk.ContextHeader})");
            contextBuilder.AppendLine(chunk.ChunkText.Trim());
            contextBuilder.AppendLine();
        }

        // Context comes first and the question follows after a "Frage:" label, both in one user
        // message.
        var userMessage = $"Kontext:\n{contextBuilder}\nFrage: {question}";
        var text = await _chat.CompleteAsync(SystemPrompt, userMessage, history, ct);
        return new AskResult(text, retrieved);
    }
}
