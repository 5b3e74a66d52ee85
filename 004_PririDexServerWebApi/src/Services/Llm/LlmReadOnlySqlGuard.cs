/*
 * Throws LlmQueryBridgeException unless a SQL text reads as a read-only query. Tokenize splits the
 * text into words and single-character symbols, skipping comments and turning each quoted literal
 * or bracketed identifier into one opaque token. EnsureReadOnly then walks those tokens, tracking
 * parenthesis depth and statement boundaries, checking the first token of each statement and
 * rejecting forbidden keywords and any INTO except before one allowed target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmReadOnlySqlGuard
{
    /// <summary>
    /// Stands in for a literal's contents so text inside quotes can never match a keyword.
    /// </summary>
    private const string OpaqueToken = "\0";

    /// <summary>
    /// Case-insensitive, matched against whole tokens only.
    /// </summary>
    private static readonly HashSet<string> ForbiddenKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "DROP", "ALTER", "CREATE", "TRUNCATE", "EXEC", "EXECUTE",
        "GRANT", "REVOKE", "DENY", "BACKUP", "RESTORE", "SHUTDOWN", "DBCC", "KILL", "WAITFOR", "BULK",
        "WRITETEXT", "UPDATETEXT", "OPENROWSET", "OPENQUERY", "OPENDATASOURCE",
    };

    private static readonly char[] LineCommentTerminators = ['\r', '\n'];

    /// <summary>
    /// A statement starts at the first token after a semicolon or at the text's start, so "SELECT
    /// 1;" counts as one statement and stray semicolons add none.
    /// </summary>
    internal static void EnsureReadOnly(string sql, bool singleStatement, string? allowedIntoTarget = null)
    {
        ArgumentNullException.ThrowIfNull(sql);
        var tokens = Tokenize(sql);
        var depth = 0;
        var statements = 0;
        var newStatement = true;
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            if (token == ";")
            {
                // Refusing semicolons inside parentheses keeps a second statement from hiding in a
                // subquery.
                if (depth != 0)
                {
                    throw Refuse("semicolon inside parentheses");
                }

                newStatement = true;
                continue;
            }

            if (newStatement)
            {
                EnsureAllowedStart(tokens, index);
                statements++;
                newStatement = false;
            }

            if (token == "(")
            {
                depth++;
                continue;
            }

            if (token == ")")
            {
                // A closing parenthesis without an opening one fails immediately.
                if (--depth < 0)
                {
                    throw Refuse("unbalanced parentheses");
                }

                continue;
            }

            // MERGE is tolerated only as a join hint, that is when followed by JOIN or UNION.
            if (ForbiddenKeywords.Contains(token) && !IsMergeJoinHint(tokens, index))
            {
                throw Refuse("keyword " + token.ToUpperInvariant());
            }

            if (token.Equals("INTO", StringComparison.OrdinalIgnoreCase))
            {
                // Quoted or bracketed targets become the opaque token, so only a bare-word target
                // can match allowedIntoTarget.
                if (allowedIntoTarget == null ||
                    index + 1 >= tokens.Count ||
                    !tokens[index + 1].Equals(allowedIntoTarget, StringComparison.OrdinalIgnoreCase))
                {
                    throw Refuse("keyword INTO");
                }
            }
        }

        if (depth != 0)
        {
            throw Refuse("unbalanced parentheses");
        }

        // Empty or comment-only input has no statement and is refused; with singleStatement, "SET
        // NOCOUNT ON; SELECT 1" counts as two and is refused as well.
        if (statements == 0 || (singleStatement && statements > 1))
        {
            throw Refuse(statements == 0 ? "no statement" : "more than one statement");
        }
    }

    private static void EnsureAllowedStart(List<string> tokens, int index)
    {
        var token = tokens[index];
        if (token.Equals("SELECT", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("WITH", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // SET NOCOUNT ON is accepted only as a complete statement, ending the text or followed by
        // a semicolon.
        if (!(token.Equals("SET", StringComparison.OrdinalIgnoreCase) &&
              index + 2 < tokens.Count &&
              tokens[index + 1].Equals("NOCOUNT", StringComparison.OrdinalIgnoreCase) &&
              tokens[index + 2].Equals("ON", StringComparison.OrdinalIgnoreCase) &&
              (index + 3 == tokens.Count || tokens[index + 3] == ";")))
        {
            throw Refuse("statement does not start with SELECT or WITH");
        }
    }

    private static bool IsMergeJoinHint(List<string> tokens, int index) =>
        tokens[index].Equals("MERGE", StringComparison.OrdinalIgnoreCase) &&
        index + 1 < tokens.Count &&
        (tokens[index + 1].Equals("JOIN", StringComparison.OrdinalIgnoreCase) ||
         tokens[index + 1].Equals("UNION", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The inner exception carries the English reason.
    /// </summary>
    private static LlmQueryBridgeException Refuse(string reason) =>
        new(
            "Die Legacy-Abfrage lieferte keine verwendbare SQL-Anweisung.",
            new InvalidOperationException("The SQL is not a read-only SELECT statement (" + reason + ")."));

    /// <summary>
    /// Returns words, one opaque token per quoted run and one token per other character; comments
    /// produce nothing.
    /// </summary>
    private static List<string> Tokenize(string sql)
    {
        var tokens = new List<string>();
        var index = 0;
        while (index < sql.Length)
        {
            var c = sql[index];
            var next = index + 1 < sql.Length ? sql[index + 1] : '\0';
            if (Char.IsWhiteSpace(c))
            {
                index++;
            }
            else if (c == '-' && next == '-')
            {
                var end = sql.IndexOfAny(LineCommentTerminators, index);
                // A line comment runs to the next CR or LF, or to the end of the text.
                index = end < 0 ? sql.Length : end + 1;
            }
            else if (c == '/' && next == '*')
            {
                index = SkipBlockComment(sql, index);
            }
            else if (c == '\'' || c == '"' || c == '[')
            {
                index = SkipQuoted(sql, index);
                tokens.Add(OpaqueToken);
            }
            else if (Char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '$' || c == '#')
            {
                var start = index;
                while (index < sql.Length &&
                       (Char.IsLetterOrDigit(sql[index]) || sql[index] == '_' || sql[index] == '@' || sql[index] == '$' || sql[index] == '#'))
                {
                    index++;
                }

                AddWordTokens(tokens, sql[start..index]);
            }
            else
            {
                tokens.Add(c.ToString());
                index++;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Words starting with a digit or $ are split where a digit meets a letter, so "1delete" yields
    /// "1" and "delete" and the keyword is still caught; words starting with a letter stay whole.
    /// </summary>
    private static void AddWordTokens(List<string> tokens, string word)
    {
        if (!Char.IsDigit(word[0]) && word[0] != '$')
        {
            tokens.Add(word);
            return;
        }

        var start = 0;
        for (var index = 1; index < word.Length; index++)
        {
            if (Char.IsDigit(word[index - 1]) && Char.IsLetter(word[index]))
            {
                tokens.Add(word[start..index]);
                start = index;
            }
        }

        tokens.Add(word[start..]);
    }

    private static int SkipBlockComment(string sql, int start)
    {
        var depth = 1;
        var index = start + 2;
        while (depth > 0)
        {
            if (index + 1 >= sql.Length)
            {
                throw Refuse("unterminated comment");
            }

            if (sql[index] == '/' && sql[index + 1] == '*')
            {
                depth++;
                index += 2;
            }
            else if (sql[index] == '*' && sql[index + 1] == '/')
            {
                depth--;
                index += 2;
            }
            else
            {
                index++;
            }
        }

        return index;
    }

    /// <summary>
    /// A doubled terminator is an escape, so 'it''s' is one literal; the returned index is just
    /// past the closing terminator.
    /// </summary>
    private static int SkipQuoted(string sql, int start)
    {
        var terminator = sql[start] == '[' ? ']' : sql[start];
        var index = start + 1;
        while (index < sql.Length)
        {
            if (sql[index] == terminator)
            {
                if (index + 1 < sql.Length && sql[index + 1] == terminator)
                {
                    index += 2;
                    continue;
                }

                return index + 1;
            }

            index++;
        }

        throw Refuse("unterminated literal or identifier");
    }
}
