/*
 * Supplies new SqlConnection instances from Microsoft.Data.SqlClient to its callers.
 */
using Microsoft.Data.SqlClient;

namespace PririDex.Server.WebApi.Services.QrLogin
{
    public interface IQrLoginDatabaseConnectionFactory
    {
        SqlConnection CreateConnection();
    }
}
