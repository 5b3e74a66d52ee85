/*
 * Carries an answer's text and the chunks it cites; object citations default to null when omitted.
 */
namespace PririDex.Server.WebApi.Services.Ai;

public sealed record AskResult(
    string AnswerText,
    System.Collections.Generic.IReadOnlyList<RetrievedChunk> Citations,
    System.Collections.Generic.IReadOnlyList<RetrievedObject>? ObjectCitations = null);
