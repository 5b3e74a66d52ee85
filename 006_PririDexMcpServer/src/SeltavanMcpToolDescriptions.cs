/*
 * Holds the fixed description texts that tell a language model how to use each Seltavan tool, kept
 * as static strings with no runtime state. Each public property returns a tool-specific intro, and
 * most of them are followed by shared constant blocks. MappingWorkflow goes after the schema,
 * profile-card, lookup and query-style texts. Query and OpenView also carry the DSL grammar, the
 * worked examples and the north-star example, in that order. The call order the tools need
 * (whoami, schema search, class detail, profile card, lookup values, query, open view) is set only
 * in these texts, not enforced by this code.
 */
namespace PririDex.McpServer;

/// <summary>
/// Every property here is built only from string literals and const strings, so each one is a
/// constant expression. Each access returns the same fixed text, and nothing is assembled at run
/// time. A change to any text therefore needs a rebuild to reach the model.
/// </summary>
internal static class SeltavanMcpToolDescriptions
{
    /// <summary>
    /// This block is appended after the intro of DescribeSchema, DescribeProfileCard,
    /// GetLookupValues, Query and OpenView, but not after WhoAmI or Aggregate. The numbered steps
    /// set the discovery order the model follows: search, then classIds detail, then profile card,
    /// then lookup values, then query, then open view. Like every raw literal here, it has no final
    /// line break and its indentation is trimmed to the closing quotes. Whatever follows it must
    /// supply its own blank line.
    /// </summary>
    private const string MappingWorkflow = """
        WORKFLOW - map user vocabulary before querying:
        1. Users normally speak display names. Call seltavan_describe_schema with search to find the rights-filtered class, then call it with classIds to get detailed internal class/column names and link combinations.
        2. Call seltavan_describe_profilecard for the selected class and map visible labels to internal column names. If an identified database column is NOT on the class's STANDARD profile card, it is probably the WRONG column; re-check the card labels before querying.
        3. For lookup-capable columns, call seltavan_get_lookup_values. Conditions may use a positive lookup id or exact display text.
        4. Build seltavan_query with internal names, inspect its resolved block and truncated flag, and only then reuse the query with seltavan_open_view when the user wants a client tab.
        """;

    /// <summary>
    /// Holds the DSL rules, and its wording is identical to the grammar block written out inside
    /// Query and OpenView, so a grammar change has to be made in all three texts. The limits line
    /// separates three tiers. Row, column and sort limits can be configured (shipped as 100000, 15,
    /// 5) up to protocol ceilings (100000, 50, 10). Links, expanded conditions and nesting depth
    /// are fixed (20, 200, 10). So a server set to 30 projected columns stays under the 50 ceiling.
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
    /// Names SELTAVAN_SERVER_URL and SELTAVAN_LLM_API_KEY literally, so if those settings are
    /// renamed this text has to change with them. It separates live-client needs:
    /// clientConnected=false blocks only seltavan_open_view, while the discovery and query tools
    /// still work. No MappingWorkflow is appended, because this call checks identity rather than
    /// mapping vocabulary.
    /// </summary>
    internal static string WhoAmI => """
        Call this first to verify that SELTAVAN_SERVER_URL and SELTAVAN_LLM_API_KEY identify the intended user and server. It reports key expiry and clientConnected. Data discovery/query tools do not require a live client, but seltavan_open_view does: when clientConnected=false, tell the user to start and log into the PririDex client.
        """;

    /// <summary>
    /// One tool with two modes: search with skip/take returns compact display-name matches, and
    /// passing classIds switches to column, hierarchy and link detail. The literal ends in two
    /// empty lines, and because the last line break is dropped, that yields "…detail mode."
    /// followed by one blank line and then "WORKFLOW".
    /// </summary>
    internal static string DescribeSchema => """
        Discover only classes and metadata the acting user may read. Use search plus skip/take for compact display-name discovery; then pass classIds for columns, hierarchy, and logical-link detail. classIds switches the same tool into detail mode.


        """ + MappingWorkflow;

    /// <summary>
    /// Limited to the STANDARD card and not mobile cards. This matches workflow step 2, which
    /// treats a column missing from the standard card as a likely wrong pick. Changing which card
    /// is described would contradict that step.
    /// </summary>
    internal static string DescribeProfileCard => """
        Describe the rights-filtered STANDARD profile card for one class selected by internal name or positive id. Controls map user-visible labels to internal column names and expose control/lookup/table hints. Mobile cards are not supported.


        """ + MappingWorkflow;

    /// <summary>
    /// Works on one column of one class, named by its internal, case-sensitive name. The returned
    /// ids are customer-specific, which is why WorkedExamples warns that its numbers must not be
    /// copied. A query condition may then use either a positive id from this list or its exact
    /// display text.
    /// </summary>
    internal static string GetLookupValues => """
        Return the rights-filtered values for one lookup-capable column on a class selected by internal name or positive id. Use the internal, case-sensitive column name discovered from schema/profile-card metadata. Query conditions may use a returned positive id or its exact display text; ids are customer-specific.


        """ + MappingWorkflow;

    /// <summary>
    /// Assembly order is intro, MappingWorkflow, grammar, "\r\n\r\n", WorkedExamples, "\r\n\r\n",
    /// NorthStarExample. Each raw literal ends without a line break, so the explicit "\r\n\r\n"
    /// pieces put one blank line between the grammar, the examples and the north-star block. The
    /// intro states that one call is exactly one POST /llm/Query, so the model can count requests
    /// per tool call.
    /// </summary>
    internal static string Query => """
        Execute one rights-filtered, read-only Seltavan query. One call performs exactly one POST /llm/Query.


        """ + MappingWorkflow + """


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
        """ + "\r\n\r\n" + WorkedExamples + "\r\n\r\n" + NorthStarExample;

    /// <summary>
    /// Each example is one JSON document on a single line and follows the grammar. In the first,
    /// the sort column CN_ID is also projected, as the sort rule requires. In the second, the alias
    /// Inv from links scopes both a projected column and a where leaf. The nested example reads
    /// all[any[status eq 1, status eq 2], id eq 2026], which means (status 1 OR status 2) AND id
    /// 2026.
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
    /// Pairs a user request with its full query, pretty-printed rather than on one line, and the
    /// heading asks the model to treat it as an exact pattern. The request's parts map to the
    /// query's parts. The order kind is matched as text with eq, the completion state is excluded
    /// with ne, and the inventory link is the non-optional Documentation link aliased Inv,
    /// projected with display "Inventar". recordState "current" follows the present-tense rule.
    /// distinct true repeats the default, and limit 100 is set explicitly below the 10000 default.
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
    /// The text asks for sequential calls because each call holds a per-key execution slot.
    /// Overlapping calls can therefore get RATE_LIMITED rather than being queued. Unlike the query
    /// tools, this text does not append MappingWorkflow or the DSL grammar, so the where syntax in
    /// its example relies on the model having seen seltavan_query's description.
    /// </summary>
    internal static string Aggregate => """
        Answer count, grouping, trend, categorization, overlap, or evidence questions with seltavan_aggregate instead of downloading rows through seltavan_query. One call performs exactly one POST /llm/Aggregate. Run aggregate calls SEQUENTIALLY: each holds the per-key execution slot through the legacy bridge and aggregate SQL, so concurrent calls can receive RATE_LIMITED.

        Use internal names from seltavan_describe_schema. Aggregate artifacts are source columns only; links belong only in the global where. Use half-open date ranges (ge plus lt). INVALID_QUERY returns every independent E130-E141 validation error; fix all listed paths before retrying.

        Stoermeldung categorization example:
        {"aggregateVersion":1,"class":"Stoermeldung","where":{"all":[{"column":"CN_ERSTELLT","op":"ge","value":"2026-01-01"},{"column":"CN_ERSTELLT","op":"lt","value":"2026-02-01"}]},"metrics":[{"kind":"count"}],"buckets":[{"name":"elektrik","where":{"any":[{"column":"CN_TEXT","op":"contains","value":"Motor"},{"column":"CN_TEXT","op":"contains","value":"Sicherung"}]}},{"name":"mechanik","where":{"any":[{"column":"CN_TEXT","op":"contains","value":"Lager"},{"column":"CN_TEXT","op":"contains","value":"Riemen"}]}}],"evidence":{"perBucket":3}}
        """;

    /// <summary>
    /// Built from the same parts in the same order as Query, with a client-version compatibility
    /// note added after the intro. The text asks the model to pass the query already checked with
    /// seltavan_query, so that the resolved and truncated results have been inspected before a tab
    /// opens. The shared grammar and examples here must stay identical to the copy in Query.
    /// </summary>
    internal static string OpenView => """
        Open a temporary, unpersisted view in the acting user's live PririDex client. First call seltavan_whoami and require clientConnected=true. Prefer running seltavan_query first, inspect resolved/truncated, then pass the same query under query with an optional human-readable viewName. One call performs exactly one POST /llm/OpenView.
        Compatibility: a client version from before ViewSettingsObject transport support silently ignores record-state settings sent by a newer server. The view can therefore open successfully without applying the requested recordState; upgrade the client when server and client versions are mixed. This is covered by a legacy-DTO wire regression, not a run of a historical client binary.


        """ + MappingWorkflow + """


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
        """ + "\r\n\r\n" + WorkedExamples + "\r\n\r\n" + NorthStarExample;
}
