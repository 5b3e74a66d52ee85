/*
 * Releases the standby seats recorded for a claim by deleting the matching GO_SESSION rows for
 * this machine and process. TryReleaseSeat reads the seat tickets from the work folder, opens one
 * SQL connection and runs DeleteSql once per distinct session id, with parameters from
 * BuildParameters.
 */
namespace PririDex.Server.WebApi.Services;

using System;
using System.Data;
using Microsoft.Data.SqlClient;
using PririDex.Common.Infrastructure;
using PririDex.Server.WebApi.Communication;

internal sealed class GoSessionSeatReconciler : IStandbySeatReconciler
{
    /// <summary>
    /// Both machine parameters are upper case, so they match the upper-cased column, for example
    /// "HOST1" or "HOST1_FLOAT".
    /// </summary>
    internal const string DeleteSql = "DELETE FROM \"GO_SESSION\" WHERE \"SESSION_ID\" = @sid AND \"PID\" = @pid AND UPPER(\"MASCHINE\") IN (@machine, @floatMachine)";

    private readonly Func<string?> _connectionString;
    private readonly Func<string> _workFolder;
    private readonly string _machineName;

    internal GoSessionSeatReconciler(
        Func<string?> connectionString,
        Func<string> workFolder,
        string? machineName = null)
    {
        _connectionString = connectionString;
        _workFolder       = workFolder;
        // Upper-cased once here so that later comparisons against UPPER("MASCHINE") can match:
        // "host1" becomes "HOST1".
        _machineName      = (machineName ?? System.Environment.MachineName).ToUpperInvariant();
    }

    internal static readonly TimeSpan Bound = StandbyClaimCoordinator.AcceptanceBound;

    internal static SqlParameter[] BuildParameters(int sessionId, int processId, string machineName)
    {
        return
        [
            new("@sid", SqlDbType.Int) { Value = sessionId },
            new("@pid", SqlDbType.Int) { Value = processId },
            new("@machine", SqlDbType.NVarChar, 128) { Value = machineName },
            new("@floatMachine", SqlDbType.NVarChar, 128) { Value = machineName + "_FLOAT" },
        ];
    }

    public bool TryReleaseSeat(string claimId, int processId)
    {
        try
        {
            string workFolder = _workFolder();
            // Item1 of each recorded seat is used as the session id. Duplicates are dropped so
            // each row is deleted only once.
            var tickets = string.IsNullOrWhiteSpace(workFolder)
                ? new System.Collections.Generic.List<int>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(StandbySeatRecorder.ReadSeats(workFolder, claimId), seat => seat.Item1)));

            // When no seats are recorded, the method reports success without contacting the
            // database.
            if (tickets.Count == 0)
                return true;

            string? cs = _connectionString();
            // With no connection string the seats cannot be released, so the method reports
            // failure.
            if (string.IsNullOrWhiteSpace(cs))
                return false;

            var builder = new SqlConnectionStringBuilder(ConnectionManager.ApplyEncryptPolicy(cs))
            {
                ConnectTimeout = (int)Bound.TotalSeconds,
            };

            // One token covers the open and every delete, so Bound limits the whole sequence, not
            // each command.
            using var cts = new System.Threading.CancellationTokenSource(Bound);
            using var connection = new SqlConnection(builder.ConnectionString);
            connection.OpenAsync(cts.Token).GetAwaiter().GetResult();

            foreach (int ticket in tickets)
            {
                using var command = new SqlCommand(DeleteSql, connection)
                {
                    CommandTimeout = (int)Bound.TotalSeconds
                };
                command.Parameters.AddRange(BuildParameters(ticket, processId, _machineName));
                command.ExecuteNonQueryAsync(cts.Token).GetAwaiter().GetResult();
            }

            return true;
        }
        catch (Exception)
        {
            // Any error, including a timeout, returns false. Deletes already run stay applied
            // because no transaction is used.
            return false;
        }
    }
}
