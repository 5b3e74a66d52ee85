/*
 * Evaluates a relative date expression against the local clock, such as
 * "%CURRENTDATE%+DAY3-MONTH1" or "%CURRENTDATE%%TIME%08:00:00+CURRENT_WEEK_MO+1". The public
 * overload delegates to a private one. The private overload normalizes the text, applies an
 * optional fixed time of day, then walks the rest token by token, with each signed unit shifting a
 * running date. Exceptions during evaluation are swallowed. Input without the prefix therefore
 * yields DateTime.Now, and other input yields the date as far as evaluation got.
 */
using System;
using log4net;

namespace PririDex.Common.Helpers
{
    public class DateTimeHelper
    {
        /// <summary>
        /// Evaluates the expression and discards the time-truncation flag that the private overload
        /// reports.
        /// </summary>
        public static DateTime CalculateDateTime(string sInValue)
        {
            bool truncateTime = false;
            return CalculateDateTime(sInValue, ref truncateTime);
        }

        private static DateTime CalculateDateTime(string sInValue, ref bool truncateTime)
        {
            // Normalization runs before the try block, so a null input throws to the caller.
            // Removing spaces makes "+ DAY 3" equal to "+DAY3".
            sInValue = sInValue.ToUpper().Trim().Replace(" ", "");
            // Every offset starts from the current local date and time, and the time of day is
            // kept unless %TIME% replaces it.
            DateTime dtTerminvorschlag = DateTime.Now;
            try
            {
                // Without the leading %CURRENTDATE% token nothing is parsed and the current time
                // is returned.
                if (sInValue.StartsWith("%CURRENTDATE%"))
                {
                    // 13 is the length of "%CURRENTDATE%". What remains holds the optional time
                    // and the signed offsets.
                    sInValue = sInValue.Substring(13);
                    if (sInValue.IndexOf("%TIME%", StringComparison.Ordinal) > -1)
                    {
                        try
                        {
                            // The time is the 8 characters after the 6-character "%TIME%" token in
                            // HH:mm:ss form, e.g. "08:30:00". The token and its time are removed
                            // before the offsets are read.
                            string strTime = sInValue.Substring(sInValue.IndexOf("%TIME%", StringComparison.Ordinal) + 6, 8);
                            sInValue = sInValue.Replace("%TIME%" + strTime, "");

                            // The fixed date only lets ParseExact accept the text, and only hour,
                            // minute and second are copied onto today's date. A malformed time is
                            // absorbed by the inner catch, leaving the current time of day.
                            DateTime dtTemp = DateTime.ParseExact("01.01.2014 " + strTime, "dd.MM.yyyy HH:mm:ss", null);
                            dtTerminvorschlag = new DateTime(dtTerminvorschlag.Year, dtTerminvorschlag.Month, dtTerminvorschlag.Day, dtTemp.Hour, dtTemp.Minute, dtTemp.Second);

                            truncateTime = false;
                        }
                        catch
                        {
                            // do nothing!
                        }
                    }

                    // The iterator trims the padding added below and advances i. Each pass either
                    // reads a sign, cuts the text right after it and tries a unit there, or cuts
                    // the text at i and restarts i at 0, so leftover count digits are skipped one
                    // character per pass. Trace of "+DAY3-MONTH1": '+' leads to DAY with count 3;
                    // the next pass lands on "3" and cuts to "3-MONTH1"; a later pass finds '-'
                    // and applies MONTH 1.
                    for (int i = 0; i < sInValue.Length; sInValue = sInValue.Trim(), i++)
                    {
                        // A unit with no sign before it keeps multiplier 0, so its offset adds
                        // nothing.
                        int iMultiputator = 0;

                        if (sInValue.Substring(i, 1) == "+")
                        {
                            iMultiputator = 1;
                            sInValue = sInValue.Substring(i + 1);
                        }
                        else if (sInValue.Substring(i, 1) == "-")
                        {
                            iMultiputator = -1;
                            sInValue = sInValue.Substring(i + 1);
                        }
                        else
                        {
                            sInValue = sInValue.Substring(i);
                            i = 0;
                        }

                        // Five spaces of padding keep the Substring(n, 4) calls below in range
                        // when a unit name ends the text, e.g. "DAY3" becomes "DAY3     ".
                        sInValue += "     ";

                        string strCount;

                        if (sInValue.StartsWith("MONAT") || sInValue.StartsWith("MONTH"))
                        {
                            // i moves past the unit name in the current text, and the loop's
                            // increment then steps onto the following character.
                            i = i + 5 - 1;
                            // The count comes from the four characters after the unit name with
                            // non-digits removed, so at most four digits are read. For example,
                            // "MONTH1-DAY2" reads "1-DA" and gives 1.
                            strCount = sInValue.Substring(5, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            // An empty count leaves the date unchanged, and every unit branch
                            // below follows the same pattern.
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddMonths(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("TAG") || sInValue.StartsWith("DAY"))
                        {
                            i = i + 3 - 1;
                            strCount = sInValue.Substring(3, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddDays(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("YEAHR"))
                        {
                            // YEAHR is five letters long, so its count starts at offset 5, whereas
                            // YEAR and JAHR start at offset 4.
                            i = i + 5 - 1;
                            strCount = sInValue.Substring(5, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddYears(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("JAHR") || sInValue.StartsWith("YEAR"))
                        {
                            i = i + 4 - 1;
                            strCount = sInValue.Substring(4, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddYears(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("STUNDE"))
                        {
                            i = i + 6 - 1;
                            strCount = sInValue.Substring(6, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddHours(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("HOUR"))
                        {
                            i = i + 4 - 1;
                            strCount = sInValue.Substring(4, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddHours(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("MINUTE"))
                        {
                            i = i + 6 - 1;
                            strCount = sInValue.Substring(6, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddMinutes(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("SEKUNDE"))
                        {
                            i = i + 7 - 1;
                            strCount = sInValue.Substring(7, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddSeconds(Int32.Parse(strCount) * iMultiputator);
                        }
                        else if (sInValue.StartsWith("SECOND"))
                        {
                            i = i + 6 - 1;
                            strCount = sInValue.Substring(6, 4).Trim();
                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddSeconds(Int32.Parse(strCount) * iMultiputator);
                        }

                        else if (sInValue.StartsWith("CURRENT_MONTH_"))
                        {
                            i = i + 14 - 1;
                            // Everything after the 14-character "CURRENT_MONTH_" is the day
                            // reference. Its first two letters select FI, LA or a day number, and
                            // the text is cut at the first '-', which is checked before '+'.
                            strCount = sInValue.Substring(14).Trim();
                            string sTimeRef = strCount.Substring(0, 2);
                            if (strCount.IndexOf("-", StringComparison.Ordinal) > -1)
                                strCount = strCount.Substring(0, strCount.IndexOf("-", StringComparison.Ordinal));
                            else if (strCount.IndexOf("+", StringComparison.Ordinal) > -1)
                                strCount = strCount.Substring(0, strCount.IndexOf("+", StringComparison.Ordinal));

                            if (sTimeRef.Trim().ToUpper().StartsWith("FI"))
                            {
                                // Subtracting the day number gives the last day of the previous
                                // month, and one more day gives the 1st. For example, 17 March
                                // minus 17 days is 28 or 29 February, and plus one is 1 March.
                                DateTime dtTemp = dtTerminvorschlag.AddDays(dtTerminvorschlag.Day * -1);
                                dtTerminvorschlag = dtTemp.AddDays(1);
                            }
                            else if (sTimeRef.Trim().ToUpper().StartsWith("LA"))
                            {
                                // From the 1st, one month forward and one day back gives the
                                // month's last day, including in short months: 1 February becomes
                                // 1 March, then 28 or 29 February.
                                DateTime dtTemp = dtTerminvorschlag.AddDays(dtTerminvorschlag.Day * -1);
                                dtTemp = dtTemp.AddDays(1);
                                dtTemp = dtTemp.AddMonths(1);
                                dtTerminvorschlag = dtTemp.AddDays(-1);
                            }
                            else
                            {
                                // A number n counts n days on from the previous month's last day,
                                // so 10 gives the 10th. A non-numeric reference makes Int32.Parse
                                // throw, and the outer catch then returns the date as adjusted so
                                // far.
                                Int32 iTemp = Int32.Parse(strCount);
                                DateTime dtTemp = dtTerminvorschlag.AddDays(dtTerminvorschlag.Day * -1);
                                dtTerminvorschlag = dtTemp.AddDays(iTemp);
                            }

                            strCount = System.Text.RegularExpressions.Regex.Replace(strCount, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                                dtTerminvorschlag = dtTerminvorschlag.AddMonths(Int32.Parse(strCount) * iMultiputator);
                        }

                        else if (sInValue.StartsWith("CURRENT_WEEK_"))
                        {
                            // 13 is the length of "CURRENT_WEEK_". The text splits at the first
                            // '-' (checked before '+'): the part before names the weekday and the
                            // part after is a week count. This sign overrides the one read before
                            // the token.
                            i = i + 13 - 1;
                            strCount = sInValue.Substring(13).Trim();
                            string strTime = string.Empty;
                            if (strCount.IndexOf("-", StringComparison.Ordinal) > -1)
                            {
                                strTime = strCount.Substring(strCount.IndexOf("-", StringComparison.Ordinal) + 1);
                                strCount = strCount.Substring(0, strCount.IndexOf("-", StringComparison.Ordinal));
                                iMultiputator = -1;
                            }
                            else if (strCount.IndexOf("+", StringComparison.Ordinal) > -1)
                            {
                                strTime = strCount.Substring(strCount.IndexOf("+", StringComparison.Ordinal) + 1);
                                strCount = strCount.Substring(0, strCount.IndexOf("+", StringComparison.Ordinal));
                                iMultiputator = 1;
                            }
                            string sTimeRef = strCount.Substring(0, 2);

                            // Only the digits after the sign count. Without a sign, strTime stays
                            // empty and the date is left unchanged.
                            strCount = System.Text.RegularExpressions.Regex.Replace(strTime, @"[^\d]", "");
                            if (strCount.Trim().Length > 0)
                            {
                                int iMultiputatorWeek = Int32.Parse(strCount) * 7;
                                int iOffset = 0;

                                // MO through SO map to offsets 1 to 7, Monday to Sunday. Any other
                                // reference keeps 0, which lands on the Sunday before the current
                                // week.
                                if (sTimeRef.ToUpper() == "MO")
                                    iOffset = 1;
                                else if (sTimeRef.ToUpper() == "DI")
                                    iOffset = 2;
                                else if (sTimeRef.ToUpper() == "MI")
                                    iOffset = 3;
                                else if (sTimeRef.ToUpper() == "DO")
                                    iOffset = 4;
                                else if (sTimeRef.ToUpper() == "FR")
                                    iOffset = 5;
                                else if (sTimeRef.ToUpper() == "SA")
                                    iOffset = 6;
                                else if (sTimeRef.ToUpper() == "SO")
                                    iOffset = 7;

                                // These branches move back to Monday of the current week, treating
                                // Sunday as the week's last day, and the time of day is kept.
                                if (dtTerminvorschlag.DayOfWeek == DayOfWeek.Monday)
                                    dtTerminvorschlag = dtTerminvorschlag.AddDays(0);
                                else if (dtTerminvorschlag.DayOfWeek == DayOfWeek.Tuesday)
                                    dtTerminvorschlag = dtTerminvorschlag.AddDays(-1);
                                else if (dtTerminvorschlag.DayOfWeek == DayOfWeek.Wednesday)
                                    dtTerminvorschlag = dtTerminvorschlag.AddDays(-2);
                                else if (dtTerminvorschlag.DayOfWeek == DayOfWeek.Thursday)
                                    dtTerminvorschlag = dtTerminvorschlag.AddDays(-3);
                                else if (dtTerminvorschlag.DayOfWeek == DayOfWeek.Friday)
                                    dtTerminvorschlag = dtTerminvorschlag.AddDays(-4);
                                else if (dtTerminvorschlag.DayOfWeek == DayOfWeek.Saturday)
                                    dtTerminvorschlag = dtTerminvorschlag.AddDays(-5);
                                else if (dtTerminvorschlag.DayOfWeek == DayOfWeek.Sunday)
                                    dtTerminvorschlag = dtTerminvorschlag.AddDays(-6);

                                dtTerminvorschlag = dtTerminvorschlag.AddDays(iOffset - 1);

                                // Trace on a Wednesday with "CURRENT_WEEK_FR+1": back 2 days to
                                // Monday, forward 4 to Friday, then 7 days on gives Friday of the
                                // next week.
                                dtTerminvorschlag = dtTerminvorschlag.AddDays(iMultiputatorWeek * iMultiputator);
                            }
                        }
                    }
                }
            }
            catch
            {
                // do nothing!
            }
            return dtTerminvorschlag;
        }
    }
}
