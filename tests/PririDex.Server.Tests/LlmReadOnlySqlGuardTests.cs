/*
 * Runs LlmReadOnlySqlGuard.EnsureReadOnly over SQL texts. Cases that must pass return normally,
 * and cases that must be refused throw LlmQueryBridgeException. Each case also sets whether only
 * one statement is allowed and which INTO target, if any, is accepted.
 */
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.Tests;

public class LlmReadOnlySqlGuardTests
{
    /// <summary>
    /// Keywords inside string literals or line comments do not count, and a semicolon between
    /// statements is accepted when singleStatement is false.
    /// </summary>
    [Theory]
    [InlineData("SELECT \"CN_ID\" FROM \"T\" WHERE \"NAME\" = 'DROP TABLE x'", true, null)]
    [InlineData("WITH x AS (SELECT 1 AS a) SELECT a FROM x", true, null)]
    [InlineData("SET NOCOUNT ON; SELECT 1", false, null)]
    [InlineData("SELECT a FROM t INNER MERGE JOIN u ON t.id = u.id -- delete later", true, null)]
    [InlineData("SELECT a INTO #llm FROM t", true, "#llm")]
    public void ReadOnlySql_Passes(string sql, bool singleStatement, string? intoTarget)
    {
        LlmReadOnlySqlGuard.EnsureReadOnly(sql, singleStatement, intoTarget);
    }

    /// <summary>
    /// A semicolon is refused when singleStatement is true, and also inside parentheses. An open
    /// quote or comment, OPENROWSET, comment-only text and INTO any name but the allowed target are
    /// refused too.
    /// </summary>
    [Theory]
    [InlineData("DELETE FROM t", true, null)]
    [InlineData("SELECT 1; DROP TABLE t", false, null)]
    [InlineData("SELECT 1; SELECT 2", true, null)]
    [InlineData("SELECT a INTO other FROM t", true, "#llm")]
    [InlineData("SELECT (1; 2)", false, null)]
    [InlineData("SELECT 'open", true, null)]
    [InlineData("SELECT 1 /* EXEC", true, null)]
    [InlineData("SELECT * FROM OPENROWSET('x')", true, null)]
    [InlineData("-- only a comment", true, null)]
    public void WritingOrAmbiguousSql_IsRefused(string sql, bool singleStatement, string? intoTarget)
    {
        Assert.Throws<LlmQueryBridgeException>(() => LlmReadOnlySqlGuard.EnsureReadOnly(sql, singleStatement, intoTarget));
    }
}
