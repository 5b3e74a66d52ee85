/*
 * Builds a version string from the number of days since a fixed reference date, followed by the
 * current UTC hour and minute as two digits each.
 */
using System;

namespace PririDex.Common.Objects
{
    public abstract class VersionCalculator
    {
        public static string CalcCurrentVersionNumber()
        {
            // calculate version from reference date
            DateTime datRefDateForVersion = new DateTime(2005, 02, 03);
            // The day count uses the local date, while the hour and minute use UTC. For example,
            // 7000 days at 09:05 UTC gives 70000905.
            TimeSpan datDiffDates = DateTime.Now.Date - datRefDateForVersion;
            return datDiffDates.Days.ToString() + DateTime.UtcNow.Hour.ToString("00") + DateTime.UtcNow.Minute.ToString("00");
        }
    }
}
