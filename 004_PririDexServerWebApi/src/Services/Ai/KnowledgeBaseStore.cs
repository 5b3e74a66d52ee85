/*
 * Reads text chunks from the dbo.KbChunks table on SQL Server in four ways: the distinct values of
 * the filter columns, an exact filtered read, a cosine vector search, and all chunks of one
 * thread. Each public method opens its own connection and disposes it when done, so instances hold
 * only the connection string and vector size. BuildWhere adds its parameters to the command it is
 * given, so the clause it returns is only valid on that same command. ReadAsync turns every result
 * row into a RetrievedChunk by column name, so each query must select the same nine columns, plus
 * Distance for a search.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;

namespace PririDex.Server.WebApi.Services.Ai;

public sealed class KnowledgeBaseStore : IKnowledgeBaseStore
{
    /// <summary>
    /// Connection string after ApplyEncryptPolicy; every method builds a fresh SqlConnection from
    /// it.
    /// </summary>
    private readonly string _cs;
    /// <summary>
    /// Written into the VECTOR(n) type of the search SQL, so the length of the query array must
    /// agree with it for the cast.
    /// </summary>
    private readonly int _dimensions;

    public KnowledgeBaseStore(string connectionString, int dimensions)
    {
        _cs = Communication.ConnectionManager.ApplyEncryptPolicy(connectionString);
        _dimensions = dimensions;
    }

    /// <summary>
    /// The five DISTINCT queries run one after another on a single open connection; each list comes
    /// back sorted and without NULLs.
    /// </summary>
    public async Task<FilterVocabulary> GetFilterVocabularyAsync(CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        var customers   = await DistinctAsync(conn, "CustomerId", ct);
        var modul       = await DistinctAsync(conn, "Modul", ct);
        var bereich     = await DistinctAsync(conn, "Bereich", ct);
        var status      = await DistinctAsync(conn, "Status", ct);
        var bearbeiter  = await DistinctAsync(conn, "Bearbeiter", ct);
        return new FilterVocabulary(customers, modul, bereich, status, bearbeiter);
    }

    /// <summary>
    /// GetString(0) requires the column to be a string type, so CustomerId is read as text here
    /// too.
    /// </summary>
    private static async Task<IReadOnlyList<string>> DistinctAsync(SqlConnection conn, string column, CancellationToken ct)
    {
        // Column name is an internal constant, not user input — safe to interpolate.
        await using var cmd = new SqlCommand(
            $"SELECT DISTINCT {column} FROM dbo.KbChunks WHERE {column} IS NOT NULL ORDER BY {column};", conn);
        var rows = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(r.GetString(0));
        return rows;
    }

    /// Structured filter read: every chunk matching the filters, exactly, no
    /// similarity ranking. Use when the question carries a concrete filter value
    /// (ticket number, module, …) — the containing documents are usually short, so
    /// the whole document is the right unit of context, not the top-k heuristic.
    public async Task<IReadOnlyList<RetrievedChunk>> GetByFilterAsync(QueryFilter filter, int limit, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;

        // BuildWhere must run before the command executes because it adds the filter parameters to
        // cmd; with no filter set it returns an empty string, no WHERE is emitted, and the first
        // @limit rows of the whole table come back.
        string where = BuildWhere(filter, cmd);
        // The ORDER BY keeps the chunks of each document together and in reading order (chunk set,
        // then chunk order), rather than in storage order.
        cmd.CommandText =
            "SELECT TOP (@limit) ChunkId, DocumentId, ThreadId, MessageDate, Sender, SourceType,\r\n" +
            "       SectionTitle, ContextHeader, ChunkText\r\n" +
            "FROM   dbo.KbChunks\r\n" +
            (where.Length == 0 ? "" : "WHERE " + where) +
            "\r\nORDER BY DocumentId, ChunkSetId, ChunkOrder, ChunkId;";
        // Retriever asks for one row more than its cap, so a full result tells it that more rows
        // matched than it wants to load.
        cmd.Parameters.AddWithValue("@limit", limit);
        return await ReadAsync(cmd, hasDistance: false, ct);
    }

    public async Task<IReadOnlyList<RetrievedChunk>> SearchAsync(
        QueryFilter filter, float[] query, int k, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;

        string where = BuildWhere(filter, cmd);
        // Chunks without an embedding cannot be ranked, so they are always excluded, alone or
        // ANDed after the filter clauses.
        string match = where.Length == 0 ? "Embedding IS NOT NULL" : where + " AND Embedding IS NOT NULL";

        // The query vector is cast once into @q; rows are sorted by ascending cosine distance, so
        // the closest k chunks come first.
        cmd.CommandText =
            $"DECLARE @q VECTOR({_dimensions}) = CAST(@QueryJson AS VECTOR({_dimensions}));\r\n" +
            "SELECT TOP (@k)\r\n" +
            "       ChunkId, DocumentId, ThreadId, MessageDate, Sender, SourceType,\r\n" +
            "       SectionTitle, ContextHeader, ChunkText,\r\n" +
            "       VECTOR_DISTANCE('cosine', Embedding, @q) AS Distance\r\n" +
            "FROM   dbo.KbChunks\r\n" +
            $"WHERE  {match}\r\n" +
            "ORDER BY Distance ASC;";
        // Size -1 makes the parameter nvarchar(max), so a long vector string is not cut off; a
        // null query is sent as "[]".
        cmd.Parameters.Add(new SqlParameter("@QueryJson", SqlDbType.NVarChar, -1)
        {
            Value = ToVectorJson(query) ?? "[]"
        });
        cmd.Parameters.AddWithValue("@k", k);
        return await ReadAsync(cmd, hasDistance: true, ct);
    }

    private static string BuildWhere(QueryFilter f, SqlCommand cmd)
    {
        var clauses = new List<string>();
        void Exact(string col, string? val) { if (!string.IsNullOrWhiteSpace(val)) { clauses.Add($"{col} = @{col}"); cmd.Parameters.AddWithValue("@" + col, val); } }
        void Like (string col, string? val) { if (!string.IsNullOrWhiteSpace(val)) { clauses.Add($"{col} LIKE @{col}"); cmd.Parameters.AddWithValue("@" + col, "%" + val + "%"); } }

        Exact("CustomerId", f.Customer); Exact("DocumentId", f.TicketNr); Exact("Modul", f.Modul); Exact("Bereich", f.Bereich);
        Exact("Status", f.Status); Exact("Bearbeiter", f.Bearbeiter); Like("Person", f.Person); Like("Sender", f.Sender);
        // The date bounds apply to the Begonnen column and include both ends.
        if (f.DateFrom is { } df) { clauses.Add("Begonnen >= @DateFrom"); cmd.Parameters.AddWithValue("@DateFrom", df); }
        if (f.DateTo is { } dt)   { clauses.Add("Begonnen <= @DateTo");   cmd.Parameters.AddWithValue("@DateTo", dt); }
        return string.Join(" AND ", clauses);
    }

    public async Task<IReadOnlyList<RetrievedChunk>> GetThreadAsync(string? customerId, string threadId, CancellationToken ct = default)
    {
        // With a null customerId the thread is selected by ThreadId alone, without the CustomerId
        // condition.
        string tenant = customerId == null ? "" : "CustomerId = @CustomerId AND ";
        string sql =
            "SELECT ChunkId, DocumentId, ThreadId, MessageDate, Sender, SourceType,\r\n" +
            "       SectionTitle, ContextHeader, ChunkText\r\n" +
            "FROM   dbo.KbChunks\r\n" +
            $"WHERE  {tenant}ThreadId = @ThreadId\r\n" +
            "ORDER BY ChunkOrder ASC;";

        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        await using var cmd = new SqlCommand(sql, conn);
        if (customerId != null) cmd.Parameters.AddWithValue("@CustomerId", customerId);
        cmd.Parameters.AddWithValue("@ThreadId", threadId);
        return await ReadAsync(cmd, hasDistance: false, ct);
    }

    /// <summary>
    /// Looks up each column by name, so column order in the SELECT does not matter. ChunkId must be
    /// bigint, and DocumentId, SourceType and ChunkText must be non-null strings. Distance is read
    /// only when hasDistance is true, and becomes 0.0 when absent or NULL.
    /// </summary>
    private static async Task<IReadOnlyList<RetrievedChunk>> ReadAsync(SqlCommand cmd, bool hasDistance, CancellationToken ct)
    {
        var rows = new List<RetrievedChunk>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            rows.Add(new RetrievedChunk(
                reader.GetInt64(reader.GetOrdinal("ChunkId")),
                reader.GetString(reader.GetOrdinal("DocumentId")),
                GetNullableString(reader, "ThreadId"),
                GetNullableDate(reader, "MessageDate"),
                GetNullableString(reader, "Sender"),
                reader.GetString(reader.GetOrdinal("SourceType")),
                GetNullableString(reader, "SectionTitle"),
                GetNullableString(reader, "ContextHeader"),
                reader.GetString(reader.GetOrdinal("ChunkText")),
                Distance: hasDistance && !reader.IsDBNull(reader.GetOrdinal("Distance"))
                    ? reader.GetDouble(reader.GetOrdinal("Distance"))
                    : 0.0));
        }
        return rows;
    }

    /// <summary>
    /// Maps a DBNull column to null instead of throwing from GetString.
    /// </summary>
    private static string? GetNullableString(SqlDataReader r, string col)
    {
        int i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    /// <summary>
    /// Same null handling as GetNullableString, for date columns.
    /// </summary>
    private static DateTime? GetNullableDate(SqlDataReader r, string col)
    {
        int i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetDateTime(i);
    }

    /// SQL Server VECTOR expects a JSON-style bracketed array, e.g. [0.1,0.2,0.3].
    private static string? ToVectorJson(float[]? vec)
    {
        // A null vector gives null, which SearchAsync replaces with "[]".
        if (vec is null) return null;
        var sb = new StringBuilder(vec.Length * 12 + 2);
        sb.Append('[');
        for (int i = 0; i < vec.Length; i++)
        {
            if (i > 0) sb.Append(',');
            // "R" with the invariant culture writes a round-trippable value with '.' as the
            // decimal separator whatever the server locale, e.g. 0.5f becomes "0.5", so the text
            // stays valid JSON.
            sb.Append(vec[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
        sb.Append(']');
        return sb.ToString();
    }
}
