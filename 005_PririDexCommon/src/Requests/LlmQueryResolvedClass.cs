/*
 * Pairs a query alias with a resolved class id and name.
 */
namespace PririDex.Common.Requests;

public sealed record LlmQueryResolvedClass(
	string Alias,
	int ClassId,
	string Name);
