/*
 * Classifies a standby reply: accepted, refused, not sent, or no reply received.
 */
namespace PririDex.Server.WebApi.Services;

internal enum StandbyReplyKind
{
	Accepted,
	Refused,
	NotSent,
	NoReply
}
