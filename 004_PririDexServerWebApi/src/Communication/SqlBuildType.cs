/*
 * Lists the kinds of SQL statement a builder can be asked to produce.
 */
namespace PririDex.Server.WebApi.Communication;

public enum SqlBuildType
{
	DataQuery,
	CountQuery,
	GroupCountQuery,
	SumQuery,
	DistinctQuery,
	PositionQuery,
	GroupPathQuery
}
