/*
 * Answers a question scoped to one class. The class retriever fetches objects for the class with
 * the user token, topK and optional maximum distance. Each object becomes a context block with its
 * display name, id, summary and non-blank display values, followed by one chat completion. Results
 * go in AskResult's third slot with an empty chunk list. Failures other than access denial are
 * sent to telemetry with the class id and rethrown.
 */
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>Composes Class View question scope, embedding retrieval and one typed-context answer.</summary>
public sealed class ClassAnswerService
{
    private readonly IClassContextRetriever _retriever;
    private readonly IChatModel _chat;

    private const string SystemPrompt =
        "Du bist ein Assistent für CalmeLor. Beantworte die Frage AUSSCHLIESSLICH anhand des " +
        "bereitgestellten Kontexts. Zitiere Aussagen mit dem angezeigten Objektnamen und der Objekt-ID. " +
        "Wenn die Antwort nicht im Kontext steht, sage: 'Dazu liegen keine Daten vor.' Antworte auf Deutsch.";

    public ClassAnswerService(IClassContextRetriever retriever, IChatModel chatModel)
    {
        _retriever = retriever;
        _chat = chatModel;
    }

    public async Task<AskResult> AskAsync(string question, int classId, string userToken, int topK,
        IReadOnlyList<ChatTurn> history = null, double? maxDistance = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
        // The user token and maxDistance are passed straight through. This service applies no
        // filtering of its own.
        var retrieved = await _retriever.RetrieveAsync(question, classId, userToken, topK, maxDistance,
            cancellationToken);

        if (retrieved.Count == 0)
        {
            // Empty context -> no completion.
            return new AskResult("Dazu liegen keine Daten vor.", Array.Empty<RetrievedChunk>(), retrieved);
        }

        var contextBuilder = new StringBuilder();
        foreach (var item in retrieved)
        {
            // The header shows the object name and id that the prompt tells the model to cite.
            contextBuilder.AppendLine($"[Quelle: {item.DisplayName}, Objekt {item.ObjectId}]");
            if (!string.IsNullOrWhiteSpace(item.Summary))
                contextBuilder.AppendLine(item.Summary.Trim());
            // Blank display values are skipped, so empty fields add no "key:" lines to the
            // context.
            foreach (var value in item.DisplayValues.Where(value => !string.IsNullOrWhiteSpace(value.Value)))
                contextBuilder.AppendLine($"{value.Key}: {value.Value}");
            contextBuilder.AppendLine();
        }

        var userMessage = $"Kontext:\n{contextBuilder}\nFrage: {question}";
        var text = await _chat.CompleteAsync(SystemPrompt, userMessage, history, cancellationToken);
        // The document-chunk list stays empty. The class results travel in the last argument.
        return new AskResult(text, Array.Empty<RetrievedChunk>(), retrieved);
        }
        catch (ClassAccessDeniedException)
        {
            // Denial is a business outcome; nothing is broken to report.
            throw;
        }
        catch (Exception exception)
        {
            // The capture marker ensures an outer wrapper that reports the same exception does not
            // send a second event.
            AiServerTelemetry.Capture(exception, AiServerTelemetry.OpAsk, classId);
            throw;
        }
    }
}
