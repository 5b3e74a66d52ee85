/*
 * Ends a standby process and reports whether it is confirmed gone, treating a missing, exited or
 * reused process id as already ended.
 */
namespace PririDex.Server.WebApi.Services;

internal sealed class StandbyProcessTerminator : IStandbyProcessTerminator
{
    public bool EndAndConfirm(int processId, DateTime startTimeUtc,
        TimeSpan confirmWithin)
    {
        System.Diagnostics.Process process;
        try
        {
            process = System.Diagnostics.Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return true;
        }

        using (process)
        {
            try
            {
                // A different start time means the id was reused by another process, which must
                // not be killed.
                if (process.StartTime.ToUniversalTime().Ticks != startTimeUtc.Ticks)
                    return true;

                process.Kill(entireProcessTree: true);
                return process.WaitForExit(confirmWithin);
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (Exception)
            {
                // Any other failure reports the process as not confirmed ended.
                return false;
            }
        }
    }
}
