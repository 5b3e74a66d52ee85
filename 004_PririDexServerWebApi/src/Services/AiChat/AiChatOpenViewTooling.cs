/*
 * Defines outcome codes for starting an AI chat turn, intent verdicts with policy-facing aliases,
 * and a revision lookup keyed by group ids.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

internal enum AiChatBeginResult
{
	Started,
	Closed,
	Duplicate,
	Busy,
	Full
}

public enum AiChatViewIntent
{
	Denied,
	Granted,
	Ambiguous,

	// Names the intent policy uses.
	Recognized = Granted,
	Unclear = Ambiguous
}

internal interface IAiChatRowRestrictionSource
{
	string GetRevision(IReadOnlyList<int> groupIds);
}
