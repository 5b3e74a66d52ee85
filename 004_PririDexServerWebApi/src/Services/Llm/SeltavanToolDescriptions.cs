/*
 * Builds the fixed description text that the MCP server shows for each seltavan_ tool. Private
 * raw-string constants hold reusable blocks: a mapping workflow, a query grammar, compact worked
 * examples and one full example query. The internal properties join these blocks into one text per
 * tool, with a blank line (two CRLF pairs) between blocks. Every block and every joined result is
 * fixed text. The class holds no mutable state, so the properties can be read in any order and
 * from any thread.
 */
namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Descriptions of the MCP tools.</summary>
internal static class SeltavanToolDescriptions
{
    /// <summary>
    /// Shared by every discovery and query description so the assistant sees the same four-step
    /// order whichever tool it reads first. Steps refer to tools by their seltavan_ names, so
    /// renaming a tool needs a matching edit here.
    /// </summary>
    private const string MappingWorkflow = """
        WORKFLOW - map user vocabulary before querying:
        1. Users normally speak display names. Call seltavan_describe_schema with search to find the rights-filtered class, then call it with classIds to get detailed internal class/column names and link combinations.
        2. Call seltavan_describe_profilecard for the selected class and map visible labels to internal column names. If an identified database column is NOT on the class's STANDARD profile card, it is probably the WRONG column; re-check the card labels before querying.
        3. For lookup-capable columns, call seltavan_get_lookup_values. Conditions may use a positive lookup id or exact display text.
        4. Build seltavan_query with internal names, inspect its resolved block and truncated flag, and only then reuse the query with seltavan_open_view when the user wants a client tab.
        """;

    /// <summary>
    /// Grammar block that only Query and OpenView include, both placing it directly after
    /// MappingWorkflow. The defaults, row, column, sort, link, condition and nesting limits here
    /// are plain prose. Nothing in this class checks them against the server's configuration, so
    /// they must be edited by hand when the server's real limits change. Otherwise the assistant
    /// will build queries against stale bounds.
    /// </summary>
    private const string QueryGrammar = """
        DSL VERSION 1:
        - The input object is the query document itself. Required: dslVersion=1, class, and a non-empty columns array. Unknown members are errors; names and enum values are case-sensitive.
        - class accepts a positive id or internal name. Each columns item is {column, class?, display?}; class defaults to Source. Use case-sensitive internal column names, never display labels.
        - links items are {class, alias, linkClass?, optional?, includeColumns?}. alias is the scope used by projections, conditions, and sort. A superclass target is allowed; use linkClass only when discovery reports multiple candidates.
        - where is a leaf {class?, column, op, value?, values?, caseSensitive?} or a nested non-empty {all:[...]} / {any:[...]}. all=AND, any=OR.
        - ops: eq, ne, le, ge, lt, gt, like, notLike, contains, startsWith, endsWith, in, notIn, isEmpty, isNotEmpty. in/notIn require non-empty values; isEmpty/isNotEmpty take neither value nor values. Lookup conditions accept id or exact display text.
        - linkedToObject items are {class, objectId}; objectId must be positive.
        - sort items are {class?, column, direction?}; direction is asc (default) or desc, and the sort column must be projected.
        - recordState is optional: use "current" for every present-tense question; use "all" only when the user explicitly asks for historical records. Do not send recordState with onlyNewestVersion or onlyValid, even when a low-level flag is false. Use low-level flags only for a non-standard combination neither named mode represents. Never use deleted: it is reserved and unsupported; recycled and soft-deleted objects remain excluded.
        - defaults: links/linkedToObject/sort empty; limit=10000 unless the server administrator configured another default; distinct=true; omitted recordState and flags resolve to default/false/false; optional/includeColumns/caseSensitive=false.
        - limits: the server-configured row, projected-column, and sort limits apply (shipped values: 100000 rows, 15 projected columns, 5 sort members). Protocol ceilings are 100000 rows, 50 projected columns, and 10 sort members. Fixed limits are 20 links, 200 expanded conditions, and nesting depth 10.
        - Never send SQL, XML, table names, raw result aliases, CURRENT_OBJECT, or CURRENT_CLASS.
        SELF-CORRECTION: INVALID_QUERY returns ALL independently detectable errors with JSON Pointer paths and bounded suggestions. Read the whole list and fix every error in one round trip instead of retrying one error at a time.
        RESULT: rows remain compact ordinal arrays beside columns. Always inspect resolved to confirm the authorized classes, columns, links, lookups, defaults, and warnings actually used. MCP iteration 1 has no offset cursor. If truncated=true, tell the user and narrow the query or adjust its bounded limit instead of assuming another page is available.
        """;

    /// <summary>
    /// Compact one-line example queries, appended after QueryGrammar in Query and OpenView. Because
    /// this is a raw string literal, the JSON quotes need no escaping. The indentation up to the
    /// closing delimiter is removed, so each example starts at column zero. In the linked example,
    /// the alias "Inv" declared under links is the same value used as class in a projected column
    /// and in a where leaf. This shows that an alias, not the target class name, scopes linked
    /// columns.
    /// </summary>
    private const string WorkedExamples = """
        WORKED EXAMPLES (internal names; numeric ids vary by customer and must not be copied blindly):
        Simple filter:
        {"dslVersion":1,"class":"Arbeitsauftrag","columns":[{"column":"CN_ID"},{"column":"CN_AUFTR_STATUS"}],"where":{"all":[{"column":"CN_AUFTR_STATUS","op":"ne","value":7}]},"sort":[{"column":"CN_ID","direction":"desc"}],"limit":50}

        Linked-class projection and filter:
        {"dslVersion":1,"class":"Arbeitsauftrag","columns":[{"column":"CN_ID"},{"class":"Inv","column":"CN_KKS_NUMMER"}],"links":[{"class":"Documentation","alias":"Inv","optional":false,"includeColumns":false}],"where":{"all":[{"class":"Inv","column":"CN_KKS_NUMMER","op":"startsWith","value":"A-"}]}}

        Link to a specific object:
        {"dslVersion":1,"class":"Arbeitsauftrag","columns":[{"column":"CN_ID"}],"linkedToObject":[{"class":"Projekt","objectId":4711}]}

        Nested AND/OR:
        {"dslVersion":1,"class":"Arbeitsauftrag","columns":[{"column":"CN_ID"},{"column":"CN_AUFTR_STATUS"}],"where":{"all":[{"any":[{"column":"CN_AUFTR_STATUS","op":"eq","value":1},{"column":"CN_AUFTR_STATUS","op":"eq","value":2}]},{"column":"CN_ID","op":"eq","value":2026}]}}
        """;

    /// <summary>
    /// Full pretty-printed query, always the last block of Query and OpenView. It follows the
    /// grammar's record-state rule: it sends recordState "current" and neither onlyNewestVersion
    /// nor onlyValid. It also sets limit and distinct explicitly, and its sort column CN_ID is
    /// among the projected columns, as the sort rule requires. Edits here should keep it valid
    /// under QueryGrammar, since the assistant may copy it closely.
    /// </summary>
    private const string NorthStarExample = """
        NORTH-STAR EXAMPLE VERBATIM
        User: "Zeige mir alle Arbeitsaufträge der Planmäßigen Instandhaltung, die nicht abgeschlossen sind und mit Inventar verknüpft sind."
        Query:
        {
          "dslVersion": 1,
          "class": "Arbeitsauftrag",
          "columns": [
            { "column": "CN_ID" },
            { "column": "CN_AUFTR_ART" },
            { "column": "CN_AUFTR_STATUS" },
            { "class": "Inv", "column": "CN_KKS_NUMMER", "display": "Inventar" }
          ],
          "links": [
            {
              "class": "Documentation",
              "alias": "Inv",
              "optional": false,
              "includeColumns": false
            }
          ],
          "where": {
            "all": [
              {
                "column": "CN_AUFTR_ART",
                "op": "eq",
                "value": "Planmaessige Instandhaltung"
              },
              {
                "column": "CN_AUFTR_STATUS",
                "op": "ne",
                "value": 7
              }
            ]
          },
          "sort": [
            { "column": "CN_ID", "direction": "desc" }
          ],
          "limit": 100,
          "distinct": true,
          "recordState": "current"
        }
        """;

    /// <summary>
    /// Returned text is the only guidance the assistant gets before other calls, so it has to name
    /// both environment variables and the clientConnected gate that seltavan_open_view depends on.
    /// </summary>
    internal static string WhoAmI =>
        "Call this first to verify that SELTAVAN_SERVER_URL and SELTAVAN_LLM_API_KEY identify the intended user and server. It reports key expiry and clientConnected. Data discovery/query tools do not require a live client, but seltavan_open_view does: when clientConnected=false, tell the user to start and log into the PririDex client.";

    /// <summary>
    /// Describes the tool's two modes. Search with skip/take returns compact display-name matches,
    /// while classIds switches to the detailed metadata that step 1 of MappingWorkflow relies on.
    /// The workflow follows after one blank line.
    /// </summary>
    internal static string DescribeSchema =>
        "Discover only classes and metadata the acting user may read. Use search plus skip/take for compact display-name discovery; then pass classIds for columns, hierarchy, and logical-link detail. classIds switches the same tool into detail mode.\r\n\r\n"
        + MappingWorkflow;

    /// <summary>
    /// Covers step 2 of MappingWorkflow, which maps visible card labels to internal column names.
    /// It states that only the STANDARD card is described and mobile cards are not supported. The
    /// shared workflow is appended after a blank line.
    /// </summary>
    internal static string DescribeProfileCard =>
        "Describe the rights-filtered STANDARD profile card for one class selected by internal name or positive id. Controls map user-visible labels to internal column names and expose control/lookup/table hints. Mobile cards are not supported.\r\n\r\n"
        + MappingWorkflow;

    /// <summary>
    /// Covers step 3 of MappingWorkflow. The text tells the assistant that lookup ids are
    /// customer-specific, so conditions should use ids or exact display text returned by this tool
    /// rather than ids copied from examples.
    /// </summary>
    internal static string GetLookupValues =>
        "Return the rights-filtered values for one lookup-capable column on a class selected by internal name or positive id. Use the internal, case-sensitive column name discovered from schema/profile-card metadata. Query conditions may use a returned positive id or its exact display text; ids are customer-specific.\r\n\r\n"
        + MappingWorkflow;

    /// <summary>
    /// Longest description, made of five parts in fixed order: a one-line summary, then
    /// MappingWorkflow, QueryGrammar, WorkedExamples and NorthStarExample, each separated by a
    /// blank line. OpenView uses the same four shared blocks in the same order, so a change to any
    /// shared constant affects both tools together.
    /// </summary>
    internal static string Query =>
        "Execute one rights-filtered, read-only Seltavan query. One call performs exactly one POST /llm/Query.\r\n\r\n"
        + MappingWorkflow + "\r\n\r\n"
        + QueryGrammar + "\r\n\r\n"
        + WorkedExamples + "\r\n\r\n"
        + NorthStarExample;

    /// <summary>
    /// Unlike the query tools, this text includes neither MappingWorkflow nor QueryGrammar. It is
    /// built from ordinary string literals, so every JSON quote in its one-line example is escaped
    /// as \". The example uses a half-open date range (ge on the first bound, lt on the next) and
    /// counts rows into two named buckets. Each bucket is an any-group of contains conditions, and
    /// evidence asks for up to three sample rows per bucket.
    /// </summary>
    internal static string Aggregate =>
        "Answer count, grouping, trend, categorization, overlap, or evidence questions with seltavan_aggregate instead of downloading rows through seltavan_query. One call performs exactly one POST /llm/Aggregate. Run aggregate calls SEQUENTIALLY: each holds the per-key execution slot through the legacy bridge and aggregate SQL, so concurrent calls can receive RATE_LIMITED.\r\n\r\n"
        + "Use internal names from seltavan_describe_schema. Aggregate artifacts are source columns only; links belong only in the global where. Use half-open date ranges (ge plus lt). INVALID_QUERY returns every independent E130-E141 validation error; fix all listed paths before retrying.\r\n\r\n"
        + "Stoermeldung categorization example:\r\n"
        + "{\"aggregateVersion\":1,\"class\":\"Stoermeldung\",\"where\":{\"all\":[{\"column\":\"CN_ERSTELLT\",\"op\":\"ge\",\"value\":\"2026-01-01\"},{\"column\":\"CN_ERSTELLT\",\"op\":\"lt\",\"value\":\"2026-02-01\"}]},\"metrics\":[{\"kind\":\"count\"}],\"buckets\":[{\"name\":\"elektrik\",\"where\":{\"any\":[{\"column\":\"CN_TEXT\",\"op\":\"contains\",\"value\":\"Motor\"},{\"column\":\"CN_TEXT\",\"op\":\"contains\",\"value\":\"Sicherung\"}]}},{\"name\":\"mechanik\",\"where\":{\"any\":[{\"column\":\"CN_TEXT\",\"op\":\"contains\",\"value\":\"Lager\"},{\"column\":\"CN_TEXT\",\"op\":\"contains\",\"value\":\"Riemen\"}]}}],\"evidence\":{\"perBucket\":3}}";

    /// <summary>
    /// OpenView repeats the whole query grammar so a query validated by seltavan_query can be passed
    /// unchanged under query; keep the two grammar sections identical or a query that runs may be
    /// rejected here.
    /// </summary>
    internal static string OpenView =>
        "Open a temporary, unpersisted view in the acting user's live PririDex client. First call seltavan_whoami and require clientConnected=true. Prefer running seltavan_query first, inspect resolved/truncated, then pass the same query under query with an optional human-readable viewName. One call performs exactly one POST /llm/OpenView.\r\n"
        + "Compatibility: a client version from before ViewSettingsObject transport support silently ignores record-state settings sent by a newer server. The view can therefore open successfully without applying the requested recordState; upgrade the client when server and client versions are mixed. This is covered by a legacy-DTO wire regression, not a run of a historical client binary.\r\n\r\n"
        + MappingWorkflow + "\r\n\r\n"
        + QueryGrammar + "\r\n\r\n"
        + WorkedExamples + "\r\n\r\n"
        + NorthStarExample;
}
