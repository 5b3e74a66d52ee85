/*
 * Holds generated SQL text, its data parameters and an optional build type.
 */
using System.Data;

namespace PririDex.Server.WebApi.Communication
{
    public class SqlBuildResult
    {
        public SqlBuildType? BuildType { get; set; }
        public List<IDataParameter> Parameter { get; set; }
        public string Sql { get; set; }
    }
}
