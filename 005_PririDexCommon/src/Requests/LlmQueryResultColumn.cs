/*
 * Describes one result column by name, display name and type string.
 */
namespace PririDex.Common.Requests;

public sealed record LlmQueryResultColumn(
	string Name,
	string DisplayName,
	string Type);
