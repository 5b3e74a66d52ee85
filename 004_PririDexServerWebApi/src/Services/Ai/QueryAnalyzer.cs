/*
 * Turns a free-text support question into a QueryFilter by asking the chat model to fill in a JSON
 * object whose keys match the Raw class. The known values of the list-bound columns are read from
 * the store on each call, shown to the model in the prompt, and then used again to check its
 * answer. The reply is cut down to its outermost braces and parsed; any parse failure yields an
 * empty filter instead of an exception. List-bound fields survive only when they match a known
 * value, free-text fields are trimmed, and the ticket number and dates are normalized.
 */
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.Ai;

public sealed class QueryAnalyzer
{
    private readonly IChatModel _chat;
    private readonly IKnowledgeBaseStore _store;

    public QueryAnalyzer(IChatModel chat, IKnowledgeBaseStore store)
    {
        _chat = chat;
        _store = store;
    }

    /// <summary>
    /// The German prompt demands only a JSON object with exactly the ten keys that Raw mirrors,
    /// list-bound fields taken exactly from the lists or null, and dates as YYYY-MM-DD or null.
    /// </summary>
    private const string SystemPrompt =
        "Du extrahierst strukturierte Filter aus einer Support-Frage. Antworte AUSSCHLIESSLICH mit einem " +
        "JSON-Objekt mit genau diesen Schlüsseln: customer, ticketNr, modul, bereich, status, bearbeiter, " +
        "person, sender, dateFrom, dateTo. Regeln: Für customer/modul/bereich/status/bearbeiter NUR einen " +
        "exakten Wert aus der jeweiligen Liste (oder null). ticketNr = die genannte Ticketnummer (Ziffern) " +
        "oder null. person/sender = freier Name oder null. dateFrom/dateTo = ISO-Datum (YYYY-MM-DD) oder " +
        "null. Felder, die nicht in der Frage vorkommen, sind null. Keine Erklärungen, nur das JSON.";

    public async Task<QueryFilter> AnalyzeAsync(string question, string? customerHint = null, IReadOnlyList<ChatTurn>? history = null, CancellationToken ct = default)
    {
        // Fetched on every call, so newly stored values take part at once, at the cost of five
        // DISTINCT queries per question.
        var vocab = await _store.GetFilterVocabularyAsync(ct);
        var raw = await _chat.CompleteAsync(SystemPrompt, BuildUserPrompt(question, vocab), history, ct);
        Raw parsed;
        try
        {
            // Property matching ignores case; malformed JSON or wrong value types land in the
            // catch and leave every field null, so the question runs unfiltered.
            parsed = System.Text.Json.JsonSerializer.Deserialize<Raw>(ExtractJson(raw), JsonOpts) ?? new Raw();
        }
        catch
        {
            parsed = new Raw();
        }

        // A known customer hint takes precedence over whatever the model extracted.
        string? customer = InList(customerHint, vocab.Customers) ?? InList(parsed.customer, vocab.Customers);

        // A model value outside the vocabulary becomes null instead of an exact filter that could
        // not match, and the stored spelling is returned, e.g. "fibu" becomes "FiBu" if that is
        // the listed form.
        return new QueryFilter
        {
            Customer = customer,
            TicketNr = NormalizeTicket(parsed.ticketNr),
            Modul = InList(parsed.modul, vocab.Module),
            Bereich = InList(parsed.bereich, vocab.Bereiche),
            Status = InList(parsed.status, vocab.Status),
            Bearbeiter = InList(parsed.bearbeiter, vocab.Bearbeiter),
            Person = Clean(parsed.person),
            Sender = Clean(parsed.sender),
            DateFrom = ParseDate(parsed.dateFrom),
            DateTo = ParseDate(parsed.dateTo)
        };
    }

    /// <summary>
    /// Each list is joined with " | ", followed by the question and a closing "JSON:" line that the
    /// model should continue.
    /// </summary>
    private static string BuildUserPrompt(string question, FilterVocabulary v)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Bekannte Werte (nur exakt aus diesen Listen wählen):");
        sb.Append("Kunden: ").AppendLine(string.Join(" | ", v.Customers));
        sb.Append("Module: ").AppendLine(string.Join(" | ", v.Module));
        sb.Append("Bereiche: ").AppendLine(string.Join(" | ", v.Bereiche));
        sb.Append("Status: ").AppendLine(string.Join(" | ", v.Status));
        sb.Append("Bearbeiter: ").AppendLine(string.Join(" | ", v.Bearbeiter));
        sb.AppendLine();
        sb.Append("Frage: ").AppendLine(question);
        sb.AppendLine();
        sb.Append("JSON:");
        return sb.ToString();
    }

    /// Case-insensitive match against a vocabulary list, or null if not present.
    private static string? InList(string? v, IReadOnlyList<string> vocab)
        => string.IsNullOrWhiteSpace(v) ? null
            : vocab.FirstOrDefault(x => string.Equals(x, v.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Free-text names are not checked against any list, only trimmed; blank becomes null.
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// "123" → "00000123" (zero-padded to 8 digits). Empty/non-numeric → null.
    private static string? NormalizeTicket(string? v)
    {
        // Non-digits are dropped before padding: "#12-3" gives "123", then "00000123". Nine or
        // more digits are kept unchanged.
        if (string.IsNullOrWhiteSpace(v)) return null;
        string digits = new string(v.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;
        return digits.Length >= 8 ? digits : digits.PadLeft(8, '0');
    }

    /// <summary>
    /// Parses with the invariant culture; null, empty or unparsable text gives null. A date without
    /// a time becomes midnight.
    /// </summary>
    private static DateTime? ParseDate(string? v)
        => DateTime.TryParse(v, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// Pulls a JSON object out of whatever the model wrapped it in.
    private static string ExtractJson(string s)
    {
        // Takes the first '{' through the last '}', which strips code fences or surrounding prose;
        // without such a pair it returns "{}", which parses to all nulls.
        int a = s.IndexOf('{'), b = s.LastIndexOf('}');
        return a >= 0 && b > a ? s[a..(b + 1)] : "{}";
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The lower-case property names match the JSON keys the prompt asks for.
    /// </summary>
    private sealed class Raw
    {
        public string? customer { get; set; }
        public string? ticketNr { get; set; }
        public string? modul { get; set; }
        public string? bereich { get; set; }
        public string? status { get; set; }
        public string? bearbeiter { get; set; }
        public string? person { get; set; }
        public string? sender { get; set; }
        public string? dateFrom { get; set; }
        public string? dateTo { get; set; }
    }
}
